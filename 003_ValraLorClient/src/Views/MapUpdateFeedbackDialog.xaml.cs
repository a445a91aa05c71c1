/*
 * Code-behind for the map update feedback dialog. Once loaded, it sizes its host window to a
 * preferred 740×540 (at least 640×440), activates that window, and puts keyboard focus in the
 * first editable text box with the caret at the end. Both steps are queued on the dispatcher, so
 * they run after layout and input setup.
 */
using ValraLor.Client.Controls;
using ValraLor.Client.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValraLor.Client.Views
{
    public partial class MapUpdateFeedbackDialog : UserControl
    {
        public MapUpdateFeedbackDialog()
        {
            InitializeComponent();
        }

        private void MapUpdateFeedbackDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded priority defers this until the visual tree is built and the host window
            // exists, so Window.GetWindow and the tree walk can see the dialog's content.
            Dispatcher.BeginInvoke(() =>
            {
                var ownerWindow = Window.GetWindow(this);
                if (ownerWindow is not null)
                {
                    DialogWindowPositionHelper.ApplyResponsiveDialogBounds(
                        ownerWindow,
                        this,
                        preferredWidth: 740,
                        preferredHeight: 540,
                        minWidth: 640,
                        minHeight: 440);
                    ownerWindow.Activate();
                }

                var firstEditableTextBox = FindFirstEditableTextBox(this);
                if (firstEditableTextBox is not null)
                {
                    FocusTextBox(firstEditableTextBox);
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// The check is repeated inside the Input-priority callback because the box may have been
        /// hidden, disabled or made read-only after it was queued. A caret point maps to the
        /// nearest character; an index of −1, or no point at all, puts the caret after the last
        /// character.
        /// </summary>
        private void FocusTextBox(TextBox textBox, Point? caretPoint = null)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (!textBox.IsVisible || !textBox.IsEnabled || textBox.IsReadOnly)
                {
                    return;
                }

                textBox.Focus();
                Keyboard.Focus(textBox);
                if (caretPoint is { } point)
                {
                    var index = textBox.GetCharacterIndexFromPoint(point, true);
                    textBox.CaretIndex = index < 0 ? textBox.Text?.Length ?? 0 : index;
                }
                else
                {
                    textBox.CaretIndex = textBox.Text?.Length ?? 0;
                }
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Depth-first, pre-order walk of the visual tree. A TextBox that fails the checks is still
        /// searched inside, so an editable box within it can be returned. Returns null if nothing
        /// qualifies.
        /// </summary>
        private static TextBox FindFirstEditableTextBox(DependencyObject parent)
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                var child = VisualTreeHelper.GetChild(parent, index);
                if (child is TextBox textBox && textBox.IsVisible && textBox.IsEnabled && !textBox.IsReadOnly)
                {
                    return textBox;
                }

                var descendantTextBox = FindFirstEditableTextBox(child);
                if (descendantTextBox is not null)
                {
                    return descendantTextBox;
                }
            }

            return null;
        }
    }
}
