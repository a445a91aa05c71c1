// Stand-in for the Prism 8 package (Prism.Core / Prism.Wpf, not served here): bindable base class and view-model wiring.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Markup;
using Prism.Ioc;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.DryIoc")]

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Sets a view's DataContext to its view model: a registered one, else Views.X -> ViewModels.XViewModel
    /// in the view's assembly, created by the container.
    /// </summary>
    public static class ViewModelLocator
    {
        private static readonly Dictionary<Type, Type> registered = new();

        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, (d, e) =>
            {
                if ((bool?)e.NewValue == true)
                {
                    Wire(d);
                }
            }));

        public static bool? GetAutoWireViewModel(DependencyObject obj) => (bool?)obj.GetValue(AutoWireViewModelProperty);

        public static void SetAutoWireViewModel(DependencyObject obj, bool? value) => obj.SetValue(AutoWireViewModelProperty, value);

        public static void Register(Type viewType, Type viewModelType)
        {
            lock (registered)
            {
                registered[viewType] = viewModelType;
            }
        }

        /// <summary>Wires a view that has no DataContext and no explicit AutoWireViewModel setting.</summary>
        public static void AutowireIfNeeded(object view)
        {
            if (view is FrameworkElement element && element.DataContext is null && GetAutoWireViewModel(element) is null)
            {
                SetAutoWireViewModel(element, true);
            }
        }

        private static void Wire(DependencyObject view)
        {
            if (view is not FrameworkElement element || DesignerProperties.GetIsInDesignMode(view))
            {
                return;
            }
            var viewModelType = FindViewModelType(view.GetType());
            if (viewModelType != null)
            {
                element.DataContext = ContainerLocator.Container.Resolve(viewModelType);
            }
        }

        private static Type? FindViewModelType(Type viewType)
        {
            lock (registered)
            {
                if (registered.TryGetValue(viewType, out var type))
                {
                    return type;
                }
            }
            var viewName = viewType.FullName!.Replace(".Views.", ".ViewModels.");
            var suffix = viewName.EndsWith("View") ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(viewName + suffix);
        }
    }
}
