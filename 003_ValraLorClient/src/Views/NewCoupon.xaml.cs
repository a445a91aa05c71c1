/*
 * Limits text typed into its text box to digits.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace ValraLor.Client.Views
{
    /// <summary>
    /// NewCoupon.xaml 的交互逻辑
    /// </summary>
    public partial class NewCoupon : UserControl
    {
        public NewCoupon()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting Handled discards the input, so one non-digit character blocks the whole
        /// composition; empty text also fails the match.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // 正则表达式匹配数字（0-9）
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^[0-9]+$");
        }
    }
}
