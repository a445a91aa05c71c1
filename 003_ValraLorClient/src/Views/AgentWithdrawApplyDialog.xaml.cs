/*
 * Code-behind that loads its XAML and filters typed input on the amount box, cancelling any input
 * containing a non-digit character.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValraLor.Client.Views
{
    public partial class AgentWithdrawApplyDialog : UserControl
    {
        private static readonly Regex NonDigitRegex = new("[^0-9]+", RegexOptions.Compiled);

        public AgentWithdrawApplyDialog()
        {
            InitializeComponent();
        }

        private void AmountTextBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled cancels the input: "12" passes, while "1." or "-" is blocked.
            e.Handled = NonDigitRegex.IsMatch(e.Text);
        }
    }
}
