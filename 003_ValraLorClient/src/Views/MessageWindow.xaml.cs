/*
 * Lets Enter send a chat message and sizes the hosting window. Each load hooks PreviewKeyDown on
 * the current window, moving the hook if the control now sits in another window. Each unload
 * removes it, so one window at a time feeds keys here.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ValraLor.Client.Utils;
using ValraLor.Client.ViewModels;

namespace ValraLor.Client.Views
{
    public partial class MessageWindow : UserControl
    {
        /// <summary>
        /// The window whose PreviewKeyDown is hooked; null while the control is unloaded.
        /// </summary>
        private System.Windows.Window? currentWindow;

        public MessageWindow()
        {
            InitializeComponent();
            this.Loaded += (s, e) =>
            {
                var window = System.Windows.Window.GetWindow(this);
                if (window != null)
                {
                    if (currentWindow != window)
                    {
                        if (currentWindow != null)
                            currentWindow.PreviewKeyDown -= CurrentWindow_PreviewKeyDown;
                        currentWindow = window;
                        currentWindow.PreviewKeyDown += CurrentWindow_PreviewKeyDown;
                    }

                    DialogWindowPositionHelper.ApplyResponsiveDialogBounds(
                        window,
                        this,
                        900,
                        700,
                        720,
                        480);
                }
            };
            this.Unloaded += (s, e) =>
            {
                if (currentWindow != null)
                {
                    currentWindow.PreviewKeyDown -= CurrentWindow_PreviewKeyDown;
                    currentWindow = null;
                }
            };
        }

        private void CurrentWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Any Enter press counts, with or without modifier keys. With no selected chat, or
            // when SendMessage refuses the text, the key stays unhandled and reaches the text box
            // as usual.
            if (e.Key != Key.Enter) return;

            // 阻止 TextBox.AcceptsReturn 将换行写入文本
            var vm = this.DataContext as MessageWindowViewModel;
            if (vm?.SelectedChat == null) return;

            if (vm.SendMessage.CanExecute(SendTextBox.Text))
            {
                vm.SendMessage.Execute(SendTextBox.Text);
                e.Handled = true;
            }
        }
    }
}
