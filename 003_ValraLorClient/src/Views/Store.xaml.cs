/*
 * Shows a one-line announcement strip that slides from one item to the next every ten seconds,
 * along with an expanded list of every item and a store list. The items are a fixed set of
 * notices, with an optional activity line from StoreViewModel placed first. RefreshAnnouncements
 * rebuilds that list when the control loads, when DataContext changes, or when Activity changes,
 * and it defers starting the timer. The timer calls SwitchAnnouncement. Hovering the host pauses
 * the rotation and leaving resumes it, and both share the item list, the current index and the
 * expanded flag. A change to a search or filter property scrolls the store list back to the top.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ValraLor.Client.ViewModels;

namespace ValraLor.Client.Views
{
    public partial class Store : UserControl
    {
        /// <summary>
        /// Time between two slides. Each slide takes one second of this ten-second cycle.
        /// </summary>
        private static readonly TimeSpan AnnouncementInterval = TimeSpan.FromSeconds(10);

        private static readonly TimeSpan AnnouncementAnimationDuration = TimeSpan.FromMilliseconds(1000);



        /// <summary>
        /// Drives SwitchAnnouncement. It is stopped on unload, on hover and at every refresh, and
        /// it is started only by the deferred refresh callback or by MouseLeave.
        /// </summary>
        private readonly DispatcherTimer timer;

        /// <summary>
        /// Items in display order. BuildAnnouncementItems always adds the four fixed notices, so
        /// there are four items, or five when Activity is set.
        /// </summary>
        private readonly List<AnnouncementItem> announcementItems = new();

        /// <summary>
        /// Kept so its PropertyChanged handler can be detached when DataContext moves to another
        /// object.
        /// </summary>
        private StoreViewModel? observedViewModel;

        /// <summary>
        /// True while the pointer is over the announcement host. It blocks slides and the deferred
        /// timer start.
        /// </summary>
        private bool isAnnouncementExpanded;

        /// <summary>
        /// Index of the item shown in CurrentAnnouncementText. It advances only when a slide
        /// completes.
        /// </summary>
        private int currentAnnouncementIndex;



        public Store()
        {
            InitializeComponent();

            timer = new DispatcherTimer

            {
                Interval = AnnouncementInterval

            };

            timer.Tick += (_, _) => SwitchAnnouncement();

            Loaded += Store_Loaded;

            DataContextChanged += Store_DataContextChanged;

            // Stops rotation while the control is out of the visual tree. Loaded restarts it
            // through a refresh.
            Unloaded += (_, _) => timer.Stop();
        }



        private void Store_Loaded(object sender, RoutedEventArgs e)
        {
            timer.Stop();

            // Each load starts again from the first item, so a reloaded view never resumes
            // mid-list.
            RefreshAnnouncements(resetToFirst: true);
        }



        private void SwitchAnnouncement()
        {
            // With zero height the slide distance would be zero, so the switch waits until the
            // viewport has been laid out.
            if (!IsLoaded || isAnnouncementExpanded || announcementItems.Count <= 1 || AnnouncementViewport.ActualHeight <= 0)
            {
                return;
            }

            // Wraps around, for example with five items index 4 gives (4 + 1) % 5 = 0.
            int nextIndex = (currentAnnouncementIndex + 1) % announcementItems.Count;

            // The current text slides up out of the viewport. FillBehavior.Stop returns Y to its
            // base value when the animation ends, which is why Completed sets both transforms
            // explicitly.
            DoubleAnimation currentMoveAnimation = new(
                fromValue: 0,
                toValue: -AnnouncementViewport.ActualHeight,
                duration: AnnouncementAnimationDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },

                FillBehavior = FillBehavior.Stop
            };

            // The next text rises from one viewport height below into the resting position over
            // the same duration, so the two texts move together.
            DoubleAnimation nextMoveAnimation = new(
                fromValue: AnnouncementViewport.ActualHeight,
                toValue: 0,
                duration: AnnouncementAnimationDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },

                FillBehavior = FillBehavior.Stop
            };



            ApplyAnnouncementStyle(NextAnnouncementText, announcementItems[nextIndex]);

            // Sets the base value below the viewport so the next text does not flash at Y = 0
            // before its animation takes hold.
            NextAnnouncementTransform.Y = AnnouncementViewport.ActualHeight;

            NextAnnouncementText.Visibility = Visibility.Visible;



            // Hands the next item's content to the current text at rest and hides the next text
            // again, so the strip ends up in the same layout it started from.
            currentMoveAnimation.Completed += (_, _) =>
            {
                CurrentAnnouncementTransform.BeginAnimation(TranslateTransform.YProperty, null);

                NextAnnouncementTransform.BeginAnimation(TranslateTransform.YProperty, null);

                CurrentAnnouncementTransform.Y = 0;

                NextAnnouncementTransform.Y = 0;

                NextAnnouncementText.Visibility = Visibility.Collapsed;

                ApplyAnnouncementStyle(CurrentAnnouncementText, announcementItems[nextIndex]);

                // Updated only here, so a refresh or MouseLeave shows the item that ended up
                // visible.
                currentAnnouncementIndex = nextIndex;
            };



            CurrentAnnouncementTransform.BeginAnimation(
                TranslateTransform.YProperty,
                currentMoveAnimation);

            NextAnnouncementTransform.BeginAnimation(
                TranslateTransform.YProperty,
                nextMoveAnimation);
        }



        private void BuildAnnouncementItems()
        {
            announcementItems.Clear();

            // The activity line is added in orange only when the view model's Activity is not
            // blank.
            if (DataContext is StoreViewModel viewModel && !string.IsNullOrWhiteSpace(viewModel.Activity))
            {
                announcementItems.Add(new AnnouncementItem(
                    $"活动广告：{viewModel.Activity}",
                    Brushes.Orange,
                    FontWeights.Normal));
            }

            announcementItems.Add(new AnnouncementItem(
                "【一】任何礼包都不包含数量道具。会员免费体验道具不定时更换，永久拥有的不受影响。",
                Brushes.WhiteSmoke,
                FontWeights.Normal));

            announcementItems.Add(new AnnouncementItem(
                "【二】游戏内充值消费奖励并非所有图都生效，买前看道具介绍写了没。",
                Brushes.WhiteSmoke,
                FontWeights.Normal));

            announcementItems.Add(new AnnouncementItem(
                "【三】某商品价保补差退款需≥30元，举办活动临时打折不算降价。",
                Brushes.WhiteSmoke,
                FontWeights.Normal));

            announcementItems.Add(new AnnouncementItem(
                "【四】商城退款不适用以下情况：1.地图版本不是最新版。2.个人喜好不舒服不爽。3.上述一二三。",
                Brushes.WhiteSmoke,
                FontWeights.Normal));
        }



        /// <summary>
        /// Stops the timer, rebuilds the items and the expanded panel, and snaps both texts to
        /// rest. All callers shown pass resetToFirst true. With false, the index is kept unless it
        /// falls out of range.
        /// </summary>
        private void RefreshAnnouncements(bool resetToFirst)
        {
            timer.Stop();

            BuildAnnouncementItems();

            RebuildAnnouncementListPanel();



            if (announcementItems.Count == 0)
            {
                CurrentAnnouncementText.Text = string.Empty;

                NextAnnouncementText.Text = string.Empty;

                NextAnnouncementText.Visibility = Visibility.Collapsed;

                return;
            }



            if (resetToFirst || currentAnnouncementIndex >= announcementItems.Count)
            {
                currentAnnouncementIndex = 0;
            }



            // Passing null removes running animations so the local Y values below take effect.
            CurrentAnnouncementTransform.BeginAnimation(TranslateTransform.YProperty, null);

            NextAnnouncementTransform.BeginAnimation(TranslateTransform.YProperty, null);

            CurrentAnnouncementTransform.Y = 0;

            NextAnnouncementTransform.Y = 0;

            NextAnnouncementText.Visibility = Visibility.Collapsed;



            // While hovered, the item is shown at once without starting the timer, and MouseLeave
            // resumes rotation later.
            if (isAnnouncementExpanded)
            {
                ApplyAnnouncementStyle(CurrentAnnouncementText, announcementItems[currentAnnouncementIndex]);
            }
            else
            {
                // Deferred to ContextIdle so it runs after layout. The conditions are checked
                // again because hover or unload may happen while the callback waits.
                Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded || isAnnouncementExpanded || announcementItems.Count == 0)
                    {
                        return;
                    }

                    ApplyAnnouncementStyle(CurrentAnnouncementText, announcementItems[currentAnnouncementIndex]);

                    timer.Start();
                }, DispatcherPriority.ContextIdle);
            }
        }



        /// <summary>
        /// Detaches from the old view model before attaching to the new one, so a model never
        /// carries two handlers. When not yet loaded, Store_Loaded does the refresh.
        /// </summary>
        private void Store_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (observedViewModel is not null)
            {
                observedViewModel.PropertyChanged -= StoreViewModel_PropertyChanged;
            }

            observedViewModel = e.NewValue as StoreViewModel;

            if (observedViewModel is not null)
            {
                observedViewModel.PropertyChanged += StoreViewModel_PropertyChanged;
            }

            if (IsLoaded)
            {
                RefreshAnnouncements(resetToFirst: true);
            }
        }

        private void StoreViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties changed, so it triggers both the
            // refresh and the scroll.
            if (e.PropertyName == nameof(StoreViewModel.Activity) || string.IsNullOrEmpty(e.PropertyName))
            {
                Dispatcher.InvokeAsync(() => RefreshAnnouncements(resetToFirst: true), DispatcherPriority.Background);
            }

            if (e.PropertyName == nameof(StoreViewModel.SelectedS) ||
                e.PropertyName == nameof(StoreViewModel.SelectedOwnership) ||
                e.PropertyName == nameof(StoreViewModel.SearchText) ||
                string.IsNullOrEmpty(e.PropertyName))
            {
                // Loaded priority runs after queued data binding and render work, so the list has
                // taken its new items before it is scrolled.
                Dispatcher.InvokeAsync(ScrollStoreListToTop, DispatcherPriority.Loaded);
            }
        }

        private void ScrollStoreListToTop()
        {
            if (!IsLoaded)
            {
                return;
            }

            FindScrollViewer(StoreListView)?.ScrollToTop();
        }

        /// <summary>
        /// Depth-first search that returns the element itself or the first ScrollViewer among its
        /// descendants, or null when there is none.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject element)
        {
            if (element is ScrollViewer scrollViewer)
            {
                return scrollViewer;
            }

            int childCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childCount; i++)
            {
                ScrollViewer? child = FindScrollViewer(VisualTreeHelper.GetChild(element, i));
                if (child is not null)
                {
                    return child;
                }
            }

            return null;
        }



        private static void ApplyAnnouncementStyle(TextBlock target, AnnouncementItem source)
        {
            ArgumentNullException.ThrowIfNull(target);

            ArgumentNullException.ThrowIfNull(source);



            // Removes any binding on Text so the assigned string is the one shown.
            BindingOperations.ClearBinding(target, TextBlock.TextProperty);

            target.Text = source.Text;

            target.Foreground = source.Foreground;

            target.FontWeight = source.FontWeight;
        }



        /// <summary>
        /// The expanded panel lists every item with its colour and weight, wrapped at 620 pixels.
        /// </summary>
        private void RebuildAnnouncementListPanel()
        {
            AnnouncementListPanel.Children.Clear();

            foreach (var item in announcementItems)
            {
                AnnouncementListPanel.Children.Add(new TextBlock
                {
                    Text = item.Text,
                    Foreground = item.Foreground,
                    FontWeight = item.FontWeight,
                    FontSize = 13,
                    MaxWidth = 620,
                    Margin = new Thickness(0, 0, 0, 4),
                    TextWrapping = TextWrapping.Wrap
                });
            }
        }



        /// <summary>
        /// Stops rotation and snaps any slide in progress back to rest, so the hovered strip holds
        /// still.
        /// </summary>
        private void AnnouncementHost_MouseEnter(object sender, MouseEventArgs e)
        {
            isAnnouncementExpanded = true;

            timer.Stop();



            CurrentAnnouncementTransform.BeginAnimation(TranslateTransform.YProperty, null);

            NextAnnouncementTransform.BeginAnimation(TranslateTransform.YProperty, null);

            CurrentAnnouncementTransform.Y = 0;

            NextAnnouncementTransform.Y = 0;

            NextAnnouncementText.Visibility = Visibility.Collapsed;

        }



        /// <summary>
        /// Shows the current item again and resumes the timer only when there is something to
        /// rotate to.
        /// </summary>
        private void AnnouncementHost_MouseLeave(object sender, MouseEventArgs e)
        {
            isAnnouncementExpanded = false;

            if (!IsLoaded || announcementItems.Count == 0)
            {
                return;
            }

            ApplyAnnouncementStyle(CurrentAnnouncementText, announcementItems[currentAnnouncementIndex]);

            if (announcementItems.Count > 1)
            {
                timer.Start();
            }
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // The key is marked handled only when the search actually runs. Otherwise Enter passes
            // on to other handlers.
            if (DataContext is StoreViewModel viewModel &&
                viewModel.SearchStoreCommand.CanExecute())
            {
                viewModel.SearchStoreCommand.Execute();
                e.Handled = true;
            }
        }

        private sealed record AnnouncementItem(string Text, Brush Foreground, FontWeight FontWeight);

    }

}
