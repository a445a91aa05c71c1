// Stand-in for the Prism 8 package (Prism.Wpf, not served here): the dialog service, its parameters, results and host windows.
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
    }

    public interface IDialogParameters
    {
        void Add(string key, object? value);

        bool ContainsKey(string key);

        T GetValue<T>(string key);

        bool TryGetValue<T>(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out T value);
    }

    public class DialogParameters : ParametersBase, IDialogParameters
    {
    }

    public interface IDialogResult
    {
        IDialogParameters Parameters { get; }

        ButtonResult Result { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult()
        {
        }

        public DialogResult(ButtonResult result)
        {
            Result = result;
        }

        public DialogResult(ButtonResult result, IDialogParameters parameters)
        {
            Result = result;
            Parameters = parameters;
        }

        public IDialogParameters Parameters { get; private set; } = new DialogParameters();

        public ButtonResult Result { get; private set; } = ButtonResult.None;
    }

    public interface IDialogAware
    {
        string Title { get; }

        event Action<IDialogResult> RequestClose;

        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogWindow
    {
        object Content { get; set; }

        Window Owner { get; set; }

        object DataContext { get; set; }

        IDialogResult Result { get; set; }

        Style Style { get; set; }

        event RoutedEventHandler Loaded;

        event EventHandler Closed;

        event CancelEventHandler Closing;

        void Close();

        void Show();

        bool? ShowDialog();
    }

    /// <summary>The default host window of a dialog.</summary>
    public class DialogWindow : Window, IDialogWindow
    {
        public DialogWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        public IDialogResult Result { get; set; } = null!;
    }

    public interface IDialogService
    {
        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback);

        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName);

        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);

        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName);
    }

    public static class IDialogServiceExtensions
    {
        public static void ShowDialog(this IDialogService dialogService, string name, IDialogParameters parameters) => dialogService.ShowDialog(name, parameters, null!);
    }

    /// <summary>
    /// Builds the named dialog view, wires its view model, puts it in a host window (the named
    /// one, else the registered default) and shows it, modal or not. The view model closes the
    /// window through RequestClose and may veto closing; the callback gets the result.
    /// </summary>
    public class DialogService : IDialogService
    {
        private readonly IContainerExtension containerExtension;

        public DialogService(IContainerExtension containerExtension)
        {
            this.containerExtension = containerExtension;
        }

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) => ShowDialogInternal(name, parameters, callback, false, null);

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName) => ShowDialogInternal(name, parameters, callback, false, windowName);

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) => ShowDialogInternal(name, parameters, callback, true, null);

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName) => ShowDialogInternal(name, parameters, callback, true, windowName);

        private void ShowDialogInternal(string name, IDialogParameters? parameters, Action<IDialogResult>? callback, bool isModal, string? windowName)
        {
            parameters ??= new DialogParameters();
            var window = string.IsNullOrEmpty(windowName)
                ? containerExtension.Resolve<IDialogWindow>()
                : containerExtension.Resolve<IDialogWindow>(windowName);
            ConfigureEvents(window, callback);
            ConfigureContent(name, window, parameters);
            if (isModal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }
        }

        private void ConfigureContent(string name, IDialogWindow window, IDialogParameters parameters)
        {
            if (containerExtension.Resolve(typeof(object), name) is not FrameworkElement content)
            {
                throw new InvalidOperationException($"The dialog '{name}' must be a FrameworkElement.");
            }
            ViewModelLocator.AutowireIfNeeded(content);
            if (content.DataContext is not IDialogAware viewModel)
            {
                throw new InvalidOperationException($"The view model of dialog '{name}' must implement IDialogAware.");
            }
            window.Content = content;
            window.DataContext = viewModel;
            if (window is Window hostWindow)
            {
                hostWindow.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)));
            }
            if (window.Owner == null)
            {
                var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
                if (owner != null && !ReferenceEquals(owner, window) && owner.IsLoaded)
                {
                    window.Owner = owner;
                }
            }
            Invoke<IDialogAware>(content, x => x.OnDialogOpened(parameters));
        }

        private static void ConfigureEvents(IDialogWindow window, Action<IDialogResult>? callback)
        {
            Action<IDialogResult> requestClose = result =>
            {
                window.Result = result;
                window.Close();
            };
            RoutedEventHandler? loaded = null;
            loaded = (_, _) =>
            {
                window.Loaded -= loaded;
                if (window.DataContext is IDialogAware aware)
                {
                    aware.RequestClose += requestClose;
                }
            };
            window.Loaded += loaded;

            CancelEventHandler? closing = null;
            closing = (_, e) =>
            {
                if (window.DataContext is IDialogAware aware && !aware.CanCloseDialog())
                {
                    e.Cancel = true;
                }
            };
            window.Closing += closing;

            EventHandler? closed = null;
            closed = (_, _) =>
            {
                window.Closed -= closed;
                window.Closing -= closing;
                if (window.DataContext is IDialogAware aware)
                {
                    aware.RequestClose -= requestClose;
                }
                if (window.Content is FrameworkElement content)
                {
                    Invoke<IDialogAware>(content, x => x.OnDialogClosed());
                }
                window.Result ??= new DialogResult();
                callback?.Invoke(window.Result);
                window.DataContext = null!;
                window.Content = null!;
            };
            window.Closed += closed;
        }

        private static void Invoke<T>(FrameworkElement view, Action<T> action)
        {
            if (view is T viewTarget)
            {
                action(viewTarget);
            }
            if (view.DataContext is T modelTarget && !ReferenceEquals(view, view.DataContext))
            {
                action(modelTarget);
            }
        }
    }
}
