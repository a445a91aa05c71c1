/*
 * Builds its own MembershipPanelViewModel with the IDialogService from Prism's global container,
 * so that container must be ready before the control is created.
 */
using ValraLor.Client.ViewModels;
using Prism.Ioc;
using Prism.Services.Dialogs;
using System.Windows.Controls;

namespace ValraLor.Client.Views
{
    public partial class MembershipPanel : UserControl
    {
        public MembershipPanel()
        {
            InitializeComponent();
            var dialogService = ContainerLocator.Container.Resolve<IDialogService>();
            DataContext = new MembershipPanelViewModel(dialogService);
        }
    }
}
