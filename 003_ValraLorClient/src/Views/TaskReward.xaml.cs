/*
 * Loads rewards for a map into a TaskRewardViewModel once the control is loaded, visible and
 * active, has a positive MapId, and has that view model as its DataContext. A change to MapId,
 * IsActive, visibility, load state or DataContext calls QueueLoad. QueueLoad merges a burst of
 * such calls into one dispatcher callback at Loaded priority, and TryLoadAsync then checks every
 * condition again before asking the view model to load.
 */
using System.Windows;
using System.Windows.Controls;
using ValraLor.Client.Controls;
using ValraLor.Client.ViewModels;

namespace ValraLor.Client.Views;

public partial class TaskReward : UserControl
{
    public static readonly DependencyProperty MapIdProperty =
        DependencyProperty.Register(
            nameof(MapId),
            typeof(int),
            typeof(TaskReward),
            new PropertyMetadata(0, OnStateChanged));

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(
            nameof(IsActive),
            typeof(bool),
            typeof(TaskReward),
            new PropertyMetadata(false, OnStateChanged));

    /// <summary>
    /// True while a load callback is waiting. It is cleared when the callback starts, so a trigger
    /// during the await can queue another load.
    /// </summary>
    private bool _loadQueued;

    public int MapId
    {
        get => (int)GetValue(MapIdProperty);
        set => SetValue(MapIdProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public TaskReward()
    {
        InitializeComponent();
        Loaded += (_, _) => QueueLoad();
        IsVisibleChanged += (_, _) => QueueLoad();
        DataContextChanged += (_, _) => QueueLoad();
    }

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TaskReward control)
        {
            control.QueueLoad();
        }
    }

    private void QueueLoad()
    {
        if (_loadQueued)
        {
            return;
        }

        _loadQueued = true;
        Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            _loadQueued = false;
            await TryLoadAsync();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private Task TryLoadAsync()
    {
        // With the default MapId of 0, or when inactive, hidden or bound to another context, this
        // returns a completed task and loads nothing.
        if (!IsLoaded || !IsVisible || !IsActive || MapId <= 0 ||
            DataContext is not TaskRewardViewModel vm)
        {
            return Task.CompletedTask;
        }

        return vm.LoadForMapAsync(MapId);
    }
}
