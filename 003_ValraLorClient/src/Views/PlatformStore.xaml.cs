/*
 * Code-behind for the store, recharge, records, filter and rename views, which wires view lifetime
 * and layout details that XAML alone does not cover. PlatformStore hooks its view model on the
 * first Loaded and releases it on Unloaded, creating the membership panel once it becomes visible.
 * The two dialogs reposition their host window and move keyboard focus through deferred dispatcher
 * calls, so the work runs after layout. OrderFilterPanel adjusts the wrap layout so a last item on
 * the top row sits against the right edge.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ValraLor.Client.ViewModels;

namespace ValraLor.Client.Views
{
    public partial class PlatformStore : UserControl
    {
        /// <summary>
        /// Set on activation and cleared on deactivation, so repeated Loaded or Unloaded events do
        /// not subscribe twice or deactivate a view model that was never activated.
        /// </summary>
        private bool viewActive;

        public PlatformStore()
        {
            InitializeComponent();
            Loaded += async (_, _) =>
            {
                if (viewActive || DataContext is not PlatformStoreViewModel viewModel)
                {
                    return;
                }

                viewActive = true;
                viewModel.PropertyChanged += StorePropertyChanged;
                // Runs before activation in case the membership section is already visible; later
                // changes arrive through StorePropertyChanged.
                EnsureMembership(viewModel);
                await viewModel.ActivateAsync();
            };
            Unloaded += (_, _) =>
            {
                if (!viewActive || DataContext is not PlatformStoreViewModel viewModel)
                {
                    return;
                }

                viewActive = false;
                viewModel.PropertyChanged -= StorePropertyChanged;
                viewModel.Deactivate();
            };
        }

        private void StorePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is PlatformStoreViewModel viewModel && e.PropertyName == nameof(PlatformStoreViewModel.IsMemberVisible))
            {
                EnsureMembership(viewModel);
            }
        }

        private void EnsureMembership(PlatformStoreViewModel viewModel)
        {
            // The panel is built at most once, so later visibility changes reuse the existing
            // panel and the existing refresh delegate.
            if (!viewModel.IsMemberVisible || MembershipHost.Content is not null)
            {
                return;
            }

            var panel = new MembershipPanel();
            // The delegate reaches into the new panel's own view model, letting the store view
            // model ask the panel to reload without holding a reference to the view.
            viewModel.RefreshMembership = () => ((MembershipPanelViewModel)panel.DataContext).InitializeAsync();
            MembershipHost.Content = panel;
        }
    }

    public partial class RechargeDialog : UserControl
    {
        public RechargeDialog()
        {
            InitializeComponent();
        }

        private void RechargeDialog_Loaded(object sender, RoutedEventArgs e)
        {
            RecenterDialogWindow();
        }

        private void RechargeDialog_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RecenterDialogWindow();
        }

        private void CustomAmountEditor_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Removing the handler before adding it keeps a single subscription when Loaded fires
            // more than once.
            textBox.IsVisibleChanged -= CustomAmountEditor_IsVisibleChanged;
            textBox.IsVisibleChanged += CustomAmountEditor_IsVisibleChanged;
            FocusCustomAmountEditor(textBox);
        }

        private void CustomAmountEditor_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox textBox && e.NewValue is true)
            {
                FocusCustomAmountEditor(textBox);
            }
        }

        private void FocusCustomAmountEditor(TextBox textBox)
        {
            // Queued at Input priority so focus is taken after the editor is shown, and the
            // visibility check skips it if the editor was hidden meanwhile.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!textBox.IsVisible)
                {
                    return;
                }

                textBox.Focus();
                // Moves the caret to the end so typing extends the existing amount.
                textBox.CaretIndex = textBox.Text.Length;
                System.Windows.Input.Keyboard.Focus(textBox);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void RecenterDialogWindow()
        {
            // Posted at Loaded priority so the host window exists and the control has been
            // measured when the helper applies its bounds.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var window = Window.GetWindow(this);
                if (window is null)
                {
                    return;
                }

                ValraLor.Client.Utils.DialogWindowPositionHelper.ApplyResponsiveDialogBounds(
                    window,
                    this,
                    592d,
                    682d,
                    552d,
                    512d);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    public partial class RechargeRecords : UserControl
    {
        public RechargeRecords()
        {
            InitializeComponent();
            Unloaded += (_, _) =>
            {
                (DataContext as RechargeRecordsViewModel)?.Deactivate();
            };
        }
    }

    public sealed class OrderFilterPanel : WrapPanel
    {
        protected override Size ArrangeOverride(Size finalSize)
        {
            var arrangedSize = base.ArrangeOverride(finalSize);

            if (InternalChildren.Count == 0
                || InternalChildren[^1] is not FrameworkElement lastChild)
            {
                return arrangedSize;
            }

            var lastSlot = System.Windows.Controls.Primitives.LayoutInformation.GetLayoutSlot(lastChild);
            // A Y of 0 means the last child wrapped onto no new row. For example, with a final
            // width of 800 and a slot at X 300 and width 120, X becomes 680. A slot already
            // further right keeps its X.
            if (lastSlot.Y == 0)
            {
                lastSlot.X = Math.Max(lastSlot.X, finalSize.Width - lastSlot.Width);
                lastChild.Arrange(lastSlot);
            }

            return arrangedSize;
        }
    }

    public partial class RenameDialog : UserControl
    {
        public RenameDialog()
        {
            InitializeComponent();
        }

        private void RenameDialog_Loaded(object sender, RoutedEventArgs e)
        {
            RecenterDialogWindow();
            Dispatcher.BeginInvoke(new Func<bool>(() => NickNameTextBox.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void RenameDialog_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RecenterDialogWindow();
        }

        private void RecenterDialogWindow()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var window = Window.GetWindow(this);
                var owner = window?.Owner;
                if (window is null || owner is null)
                {
                    return;
                }

                // Forces a layout pass so ActualWidth and ActualHeight reflect the current content
                // before centring.
                window.UpdateLayout();
                // Math.Max keeps a window wider than its owner aligned to the owner's left edge.
                // For example, an owner at Left 100 and width 1000 with a 400-wide window gives
                // 100 + 300 = 400, while a 1200-wide window gives 100.
                window.Left = owner.Left + Math.Max(0, (owner.ActualWidth - window.ActualWidth) / 2d);
                window.Top = owner.Top + Math.Max(0, (owner.ActualHeight - window.ActualHeight) / 2d);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
