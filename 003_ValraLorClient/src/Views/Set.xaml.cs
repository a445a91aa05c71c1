/*
 * Drives a settings dialog: on load it sizes the host window against the main window's workspace,
 * and afterwards Enter closes the window. A click outside the focused text box moves focus away
 * from it. Quick-chat text is checked against the length cap and QuickChatRules before any insert,
 * paste or space command is applied. The window-size boxes accept only digits and are clamped to
 * their range, the maximum while typing and the full range when focus leaves.
 */
using System;
using System.Text.RegularExpressions;
using ValraLor.Client.Utils;
using ValraLor.ServerCommon;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ValraLor.Client.Views;

/// <summary>
/// Interaction logic for Set.xaml
/// </summary>
public partial class Set : UserControl
{
    /// <summary>
    /// Matches any run of non-digits, so IsMatch true means reject; an empty string never matches.
    /// </summary>
    private static readonly Regex IntegerInputRegex = new("[^0-9]+", RegexOptions.Compiled);

    public Set()
    {
        InitializeComponent();
        // The control must be focusable to take focus from a text box in OnPreviewMouseDown; it
        // stays out of the tab order.
        this.Focusable = true;
        this.IsTabStop = false;
        this.Loaded += this.Set_Loaded;
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseDown(e);
        // Moving focus to the control ends the edit and fires the text box's LostFocus, where
        // window-size values are clamped.
        if (Keyboard.FocusedElement is TextBox focusedTextBox
            && this.IsAncestorOf(focusedTextBox)
            && !focusedTextBox.IsMouseOver)
        {
            this.Focus();
        }
    }

    private void Set_Loaded(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is { } window)
        {
            // Removing first keeps a repeated Loaded from adding a second Closed handler.
            window.Closed -= this.Window_Closed;
            window.Closed += this.Window_Closed;
            window.PreviewKeyDown += this.Window_PreviewKeyDown;
            var owner = Application.Current.MainWindow;
            var mainContentWorkspace = owner?.FindName("MainContentWorkspace") as FrameworkElement;
            var mainWorkspace = owner?.FindName("MainWorkspace") as FrameworkElement;
            // Picks the content workspace if at least 910 wide, else the main workspace if at
            // least 720, else none; e.g. content 800 and main 1000 selects the main workspace.
            var boundsElement = mainContentWorkspace is { ActualWidth: >= 910 }
                ? mainContentWorkspace
                : mainWorkspace is { ActualWidth: >= 720 }
                    ? mainWorkspace
                    : null;
            DialogWindowPositionHelper.ApplyResponsiveDialogBounds(
                window,
                this,
                preferredWidth: 910,
                preferredHeight: 650,
                minWidth: 720,
                minHeight: 480,
                screenMargin: 8,
                positioningElement: boundsElement);
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        if (sender is Window dialogWindow)
        {
            dialogWindow.Closed -= this.Window_Closed;
            dialogWindow.PreviewKeyDown -= this.Window_PreviewKeyDown;
        }

        DialogWindowPositionHelper.BringMainWindowToFront();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter anywhere in the host window, text boxes included, closes it.
        if (e.Key == Key.Enter)
        {
            if (Window.GetWindow(this) is { } window)
                window.Close();
            e.Handled = true;
        }
    }

    private void Anchor_Keys_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Forwards the wheel to the settings scroll viewer; at the top scrolling up or at the
        // bottom scrolling down, the event is left unhandled so it bubbles. The 0.5 tolerance
        // absorbs fractional offsets.
        var currentOffset = this.SettingsContentScrollViewer.VerticalOffset;
        var scrollableHeight = this.SettingsContentScrollViewer.ScrollableHeight;
        if (e.Delta > 0 && currentOffset <= 0.5d
            || e.Delta < 0 && currentOffset >= scrollableHeight - 0.5d)
        {
            return;
        }

        // Scrolls a third of the delta: a notch of 120 moves up by 40.
        this.SettingsContentScrollViewer.ScrollToVerticalOffset(currentOffset - (e.Delta / 3d));
        e.Handled = true;
    }


    // --------------------------TabItem: QuickChat--------------------------
    // Filters direct text and IME commits against QuickChatRules; the text is
    // capped at 84 characters.
    private void QuickChatContent_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Normally the typed text replaces the selection; for an IME commit the composition's
        // result range is the span being replaced.
        var start = textBox.SelectionStart;
        var length = textBox.SelectionLength;
        if (e.TextComposition is FrameworkTextComposition composition
            && composition.ResultOffset >= 0)
        {
            start = composition.ResultOffset;
            length = composition.ResultLength;
        }

        e.Handled = !IsValidQuickChatReplacement(
            textBox,
            e.Text,
            start,
            length);
    }

    // Pasted text goes through the same replacement validation as direct
    // text input.
    private void QuickChatContent_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Prefers Unicode text and falls back to plain text; a paste with neither is cancelled.
        var format = e.DataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText)
            ? System.Windows.DataFormats.UnicodeText
            : System.Windows.DataFormats.Text;
        if (!e.DataObject.GetDataPresent(format))
        {
            e.CancelCommand();
            return;
        }

        var input = e.DataObject.GetData(format) as string;
        if (input == null
            || !IsValidQuickChatReplacement(
                textBox,
                input,
                textBox.SelectionStart,
                textBox.SelectionLength))
        {
            e.CancelCommand();
            return;
        }

        // Pastes in the same format that was validated.
        e.FormatToApply = format;
    }

    // The Space editing commands bypass PreviewTextInput, so they are checked
    // before the TextBox handles them.
    private void QuickChatContent_PreviewExecuted(
        object sender,
        ExecutedRoutedEventArgs e)
    {
        // Only the Space and ShiftSpace commands of EditingCommands are checked; other commands
        // pass through.
        if (e.Command is not RoutedCommand command
            || command.Name is not ("Space" or "ShiftSpace")
            || command.OwnerType != typeof(EditingCommands)
            || sender is not TextBox textBox)
        {
            return;
        }

        e.Handled = !IsValidQuickChatReplacement(
            textBox,
            " ",
            textBox.SelectionStart,
            textBox.SelectionLength);
    }

    private static bool IsValidQuickChatReplacement(
        TextBox textBox,
        string input,
        int start,
        int length)
    {
        var current = textBox.Text;
        // Rejects ranges outside the text, then checks current − replaced + inserted ≤ 84 without
        // building the string. Example: 80 chars with 2 selected allows 6 inserted (78 > 78 is
        // false, total 84) but rejects 7 (78 > 77).
        if (start < 0 || length < 0 || start > current.Length
            || length > current.Length - start
            || input.Length > 84
            || current.Length - length
                > 84 - input.Length)
        {
            return false;
        }

        // Only if the length fits are the rules applied to the exact text after the replacement.
        return QuickChatRules.IsValidContent(
            current
                .Remove(start, length)
                .Insert(start, input));
    }

    // --------------------------TabItem: Platform--------------------------
    // Blocks any input that contains characters other than ASCII 0-9.
    private void PlatformWindowSizeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Handled true discards the typed text before the TextBox sees it.
        e.Handled = Set.IntegerInputRegex.IsMatch(e.Text);
    }

    // Paste never reaches PreviewTextInput, so it needs its own digit-only
    // gate. Blank text and non-digits are cancelled.
    private void PlatformWindowSizeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(System.Windows.DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var pastedText = e.DataObject.GetData(System.Windows.DataFormats.Text) as string;
        // Null, empty or whitespace-only text is cancelled as well as text with non-digits.
        if (string.IsNullOrWhiteSpace(pastedText) || Set.IntegerInputRegex.IsMatch(pastedText))
        {
            e.CancelCommand();
        }
    }

    // Caps the width box at 1920 and the height box at 1080 while typing.
    private void PlatformWindowSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            // The minimum isn't enforced while typing, so a value can be built digit by digit,
            // e.g. "1" on the way to "1280".
            ClampPlatformWindowSizeTextBox(textBox, clampMinimum: false);
        }
    }

    // Clamps the value to the dimension's full range when the box loses
    // focus; a value that cannot be parsed becomes the minimum.
    private void PlatformWindowSizeTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            ClampPlatformWindowSizeTextBox(textBox, clampMinimum: true);
        }
    }

    private static void ClampPlatformWindowSizeTextBox(
        TextBox textBox,
        bool clampMinimum)
    {
        var (minimum, maximum) = GetPlatformWindowSizeLimit(textBox);
        // Fails for empty text or a number too large for an int; while typing the text is left as
        // is.
        if (!int.TryParse(textBox.Text, out var value))
        {
            if (clampMinimum)
            {
                SetTextBoxValue(textBox, minimum);
            }
            return;
        }

        // Width "2500" becomes 1920 at once; width "900" becomes 1280 only when focus leaves.
        var clamped = Math.Min(value, maximum);
        if (clampMinimum)
        {
            clamped = Math.Max(clamped, minimum);
        }

        if (clamped != value)
        {
            SetTextBoxValue(textBox, clamped);
        }
    }

    private static (int Minimum, int Maximum) GetPlatformWindowSizeLimit(TextBox textBox)
    {
        // A Tag of "Height" (any case) selects 720–1080; any other Tag, or none, gets the width
        // range 1280–1920.
        return string.Equals(textBox.Tag as string, "Height", StringComparison.OrdinalIgnoreCase)
            ? (720, 1080)
            : (1280, 1920);
    }

    private static void SetTextBoxValue(TextBox textBox, int value)
    {
        textBox.Text = value.ToString();
        // Moves the caret to the end; setting Text raises TextChanged again, which changes nothing
        // as the value is already in range.
        textBox.SelectionStart = textBox.Text.Length;
    }
}
