// Stand-in for the Prism 8 package (Prism.Wpf / Prism.DryIoc, not served here): the application base that builds the container and the shell.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism
{
    public abstract class PrismApplicationBase : Application
    {
        private IContainerExtension? containerExtension;

        public IContainerProvider Container => containerExtension!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Initialize();
        }

        /// <summary>Container, required services, the app's registrations, then the shell, wired and shown.</summary>
        protected virtual void Initialize()
        {
            ContainerLocator.SetContainerExtension(CreateContainerExtension);
            containerExtension = ContainerLocator.Current;
            RegisterRequiredTypes(containerExtension);
            RegisterTypes(containerExtension);
            var shell = CreateShell();
            if (shell != null)
            {
                ViewModelLocator.AutowireIfNeeded(shell);
                MainWindow = shell;
                shell.Show();
            }
        }

        protected abstract IContainerExtension CreateContainerExtension();

        protected virtual void RegisterRequiredTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<IEventAggregator, EventAggregator>();
            containerRegistry.RegisterSingleton<IRegionManager, RegionManager>();
            containerRegistry.RegisterSingleton<IDialogService, DialogService>();
            containerRegistry.Register<IDialogWindow, DialogWindow>();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract Window CreateShell();
    }
}

namespace Prism.DryIoc
{
    public abstract class PrismApplication : PrismApplicationBase
    {
        protected override IContainerExtension CreateContainerExtension() => new ContainerExtension();
    }
}
