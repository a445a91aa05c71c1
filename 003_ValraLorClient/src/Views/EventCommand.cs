using System.Linq;
using System.Windows;
using System.Windows.Input;
using ValraLor.Client.Utils;

namespace ValraLor.Client.Views;

/// <summary>
/// Runs Command when the routed event named by Event is raised on the element. With a
/// CommandParameter set, the command gets a CompositeCommandParameter of the event args and that
/// parameter; without one, it gets the event args.
/// </summary>
public static class EventCommand
{
    public static readonly DependencyProperty EventProperty =
        DependencyProperty.RegisterAttached("Event", typeof(string), typeof(EventCommand), new PropertyMetadata(null, OnEventChanged));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(EventCommand), new PropertyMetadata(null));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.RegisterAttached("CommandParameter", typeof(object), typeof(EventCommand), new PropertyMetadata(null));

    public static string GetEvent(DependencyObject obj) => (string)obj.GetValue(EventProperty);

    public static void SetEvent(DependencyObject obj, string value) => obj.SetValue(EventProperty, value);

    public static ICommand GetCommand(DependencyObject obj) => (ICommand)obj.GetValue(CommandProperty);

    public static void SetCommand(DependencyObject obj, ICommand value) => obj.SetValue(CommandProperty, value);

    public static object GetCommandParameter(DependencyObject obj) => obj.GetValue(CommandParameterProperty);

    public static void SetCommandParameter(DependencyObject obj, object value) => obj.SetValue(CommandParameterProperty, value);

    private static void OnEventChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element || e.NewValue is not string name)
        {
            return;
        }

        RoutedEvent? routedEvent = null;
        for (var type = element.GetType(); routedEvent == null && type != null; type = type.BaseType)
        {
            routedEvent = EventManager.GetRoutedEventsForOwner(type)?.FirstOrDefault(x => x.Name == name);
        }
        if (routedEvent == null)
        {
            return;
        }
        element.AddHandler(routedEvent, new RoutedEventHandler((_, args) =>
        {
            var command = GetCommand(element);
            object parameter = element.ReadLocalValue(CommandParameterProperty) == DependencyProperty.UnsetValue
                ? args
                : new CompositeCommandParameter(args, GetCommandParameter(element));
            if (command?.CanExecute(parameter) == true)
            {
                command.Execute(parameter);
            }
        }));
    }
}
