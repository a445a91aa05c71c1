/*
 * Centers its window on load and notifies the view model once that window has first rendered its
 * content.
 */
using System.Windows;
using System.Windows.Controls;

using ValraLor.Client.Utils;
using ValraLor.Client.ViewModels;

namespace ValraLor.Client.Views
{
    /// <summary>
    /// MyDialog
    /// </summary>
    public partial class MyDialog : UserControl
    {
        public MyDialog()
        {
            InitializeComponent();
            this.Loaded += MyDialog_Loaded;
        }

        private void MyDialog_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window == null)
                return;

            // Remove-then-add keeps a single ContentRendered subscription if Loaded fires again
            // before rendering.
            window.ContentRendered -= MyDialog_ContentRendered;
            window.ContentRendered += MyDialog_ContentRendered;
            DialogWindowPositionHelper.CenterOnPlatform(window);
        }

        private void MyDialog_ContentRendered(object sender, System.EventArgs e)
        {
            if (sender is Window window)
            {
                // The handler unhooks itself, so OnDialogShown runs at most once per subscription;
                // any other DataContext type skips the call.
                window.ContentRendered -= MyDialog_ContentRendered;
            }

            if (this.DataContext is MyDialogViewModel viewModel)
            {
                viewModel.OnDialogShown();
            }
        }
    }
}
