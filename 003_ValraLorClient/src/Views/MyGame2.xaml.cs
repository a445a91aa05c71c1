/*
 * Code-behind for the MyGame2 view with one mouse handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValraLor.Client.Views
{
    /// <summary>
    /// MyGame2
    /// </summary>
    public partial class MyGame2 : UserControl
    {
        public MyGame2()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Checks the RadioButton that raised the left mouse-down; senders of any other type are
        /// ignored.
        /// </summary>
        private void RadioContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                radioButton.IsChecked = true;
            }
        }
    }
}
