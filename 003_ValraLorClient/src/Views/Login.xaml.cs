/*
 * Drives the login view's code-behind: a looping background video with a fallback, a horizontally
 * scrolling ticker, immersive and maintenance panel visibility, and input checks that feed errors
 * back to the LoginViewModel. The view model is taken from DataContext and subscribed to on load
 * or context change, then unsubscribed on unload, so its focus requests and property changes reach
 * the view only while it is shown. Paste handlers reject invalid clipboard text before it lands,
 * and field blur triggers per-field validation. After the first render, the view asks the view
 * model to check required components.
 */
using ValraLor.Client.ViewModels;
using ValraLor.ServerCommon;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValraLor.Client.Views;

public partial class Login
{
    /// <summary>
    /// Ticks every 40 ms; it runs between Loaded and Unloaded and moves the ticker text.
    /// </summary>
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Shared by the tick handler and ResetTickerPosition; X is the ticker's left offset inside
    /// scrollViewer.
    /// </summary>
    private readonly TranslateTransform tickerTransform = new();
    /// <summary>
    /// Holds the view model that event handlers are currently attached to, so they can be detached
    /// from that same instance later.
    /// </summary>
    private LoginViewModel? loginViewModel;

    public static string dN = string.Empty;

    public Login()
    {
        InitializeComponent();
        // Lets the view itself take keyboard focus without joining the Tab order;
        // OnPreviewMouseDown uses this to pull focus off an input.
        Focusable = true;
        IsTabStop = false;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += OnDataContextChanged;
        loginVideo.MediaOpened += OnLoginVideoMediaOpened;
        loginVideo.MediaEnded += OnLoginVideoMediaEnded;
        loginVideo.MediaFailed += OnLoginVideoMediaFailed;
        scrollViewer.SizeChanged += OnTickerSizeChanged;
        zz.SizeChanged += OnTickerSizeChanged;
        zz.RenderTransform = tickerTransform;
        // The toggles are found by name and may be absent, so handlers are wired only when they
        // exist.
        var videoMuteToggle = GetVideoMuteToggle();
        if (videoMuteToggle is not null)
        {
            videoMuteToggle.Checked += OnVideoMuteToggleChanged;
            videoMuteToggle.Unchecked += OnVideoMuteToggleChanged;
        }
        var immersiveToggle = GetImmersiveToggle();
        if (immersiveToggle is not null)
        {
            immersiveToggle.Checked += OnImmersiveToggleChanged;
            immersiveToggle.Unchecked += OnImmersiveToggleChanged;
        }
        timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        // Moves the ticker 1.2 px per tick, about 30 px per second. With a 800 px viewer and 500
        // px text, it starts at X = 800 and wraps after passing -500, which is 1300 px, roughly
        // 1084 ticks or 43 s.
        timer.Tick += (_, _) =>
        {
            // Before layout the widths are zero; moving then would compare against -0 and reset on
            // every tick.
            if (scrollViewer.ActualWidth <= 0 || zz.ActualWidth <= 0) return;

            tickerTransform.X -= 1.2;
            if (tickerTransform.X <= -zz.ActualWidth)
                ResetTickerPosition();
        };
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseDown(e);

        // Clicking anywhere outside a focused text or password box in this view moves focus to the
        // view. The box then loses keyboard focus, which starts its blur validation.
        if (Keyboard.FocusedElement is Control control &&
            control is TextBox or PasswordBox &&
            IsAncestorOf(control) &&
            !control.IsMouseOver)
            Focus();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The view model is attached before the mode and video state are applied, so
        // ApplyImmersiveMode can read its values.
        AttachLoginViewModel();
        ApplyVideoMuteState();
        ApplyImmersiveMode();
        InitializeLoginBackground();
        ResetTickerPosition();
        timer.Start();
        // ContextIdle priority delays the component check until layout and rendering have
        // finished, so the view is already visible when it runs.
        _ = Dispatcher.BeginInvoke(new Action(CheckRequiredComponentsAfterShown), DispatcherPriority.ContextIdle);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        timer.Stop();
        StopLoginVideo();
        // Detaching on unload drops the subscriptions; a later Loaded attaches them again.
        DetachLoginViewModel();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        AttachLoginViewModel();
        ApplyImmersiveMode();
    }

    private void AttachLoginViewModel()
    {
        // Loaded and DataContextChanged can both call this for the same instance; the guard keeps
        // handlers from being subscribed twice.
        if (ReferenceEquals(loginViewModel, DataContext))
            return;

        DetachLoginViewModel();
        // A DataContext of another type leaves loginViewModel null, and every call on it below is
        // then skipped.
        loginViewModel = DataContext as LoginViewModel;
        if (loginViewModel is not null)
        {
            loginViewModel.PropertyChanged += OnLoginViewModelPropertyChanged;
            loginViewModel.FocusRegisterFieldRequested += OnFocusRegisterFieldRequested;
            loginViewModel.FocusResetFieldRequested += OnFocusResetFieldRequested;
        }
    }

    private void DetachLoginViewModel()
    {
        if (loginViewModel is not null)
        {
            loginViewModel.PropertyChanged -= OnLoginViewModelPropertyChanged;
            loginViewModel.FocusRegisterFieldRequested -= OnFocusRegisterFieldRequested;
            loginViewModel.FocusResetFieldRequested -= OnFocusResetFieldRequested;
            loginViewModel = null;
        }
    }

    private void OnNewPasswordPasting(object sender, DataObjectPastingEventArgs e)
    {
        // Only pasted Unicode text is checked; other formats pass through untouched.
        if (sender is not Control control ||
            e.DataObject.GetData(DataFormats.UnicodeText) is not string pastedText)
            return;

        var error = AccountFormRules.ValidatePassword(pastedText);
        if (error is null)
            return;

        e.CancelCommand();
        // A Tag equal to "reset" marks the reset form's box; any other tag reports the error
        // against the register form.
        loginViewModel?.ReportNewPasswordInputError(
            Equals(control.Tag, "reset"),
            error);
    }

    private void OnRegisterNickNamePasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox ||
            e.DataObject.GetData(DataFormats.UnicodeText) is not string pastedText)
            return;

        const int maxNickNameLength = 32;
        string? error;
        // The first test catches an oversized paste on its own. The second counts the text kept
        // after the selection is replaced: 30 chars with 5 selected plus an 8-char paste gives 33
        // > 32, so the paste is rejected.
        if (pastedText.Length > maxNickNameLength ||
            textBox.Text.Length - textBox.SelectionLength +
            pastedText.Length >
            maxNickNameLength)
        {
            error = "粘贴内容过长，请缩短玩家名";
        }
        else
        {
            // Builds the text as it would look after the paste replaces the selection, so
            // ValidateNickName judges the real result.
            var proposedText = textBox.Text.Remove(
                textBox.SelectionStart,
                textBox.SelectionLength).Insert(
                    textBox.SelectionStart,
                    pastedText);
            error = AccountFormRules.ValidateNickName(proposedText);
        }

        if (error is null)
            return;

        e.CancelCommand();
        loginViewModel?.ReportRegisterNickNameInputError(error);
    }

    private void OnAccountFieldLostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        if (sender is not FrameworkElement field ||
            field.Tag is not string fieldKey)
            return;

        // Deferred at Input priority so focus has settled. If focus only moved within the same
        // field, or the field was hidden, no validation runs.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!field.IsVisible ||
                field.IsKeyboardFocusWithin)
                return;

            if (fieldKey.StartsWith(
                    "register:",
                    StringComparison.Ordinal))
            {
                loginViewModel?.ValidateRegisterField(
                    fieldKey[9..]);
                return;
            }

            if (fieldKey.StartsWith(
                    "reset:",
                    StringComparison.Ordinal))
                loginViewModel?.ValidateResetField(
                    fieldKey[6..]);
        }), DispatcherPriority.Input);
    }

    private void OnFocusRegisterFieldRequested(string field)
    {
        // For the password field, the input to focus depends on whether the plain-text or masked
        // box is shown. Unknown names map to nulls, which FocusAccountField ignores.
        var (input, container) = field switch
        {
            "phone" => ((Control?)RegisterPhoneInput,
                RegisterPhoneField),
            "validationCode" => ((Control?)RegisterCodeInput,
                RegisterCodeField),
            "password" => (
                loginViewModel?.ShowRegisterPassword == true
                ? RegisterPasswordTextInput
                : (Control?)RegisterPasswordInput,
                RegisterPasswordField),
            "nickName" => ((Control?)RegisterNickNameInput,
                RegisterNickNameField),
            "inviteUid" => ((Control?)RegisterInviteInput,
                RegisterInviteField),
            _ => ((Control?)null, (StackPanel?)null)
        };
        FocusAccountField(input, container);
    }

    private void OnFocusResetFieldRequested(string field)
    {
        var (input, container) = field switch
        {
            "phone" => ((Control?)ResetPhoneInput,
                ResetPhoneField),
            "validationCode" => ((Control?)ResetCodeInput,
                ResetCodeField),
            "password" => (
                loginViewModel?.ShowResetPassword == true
                ? ResetPasswordTextInput
                : (Control?)ResetPasswordInput,
                ResetPasswordField),
            _ => ((Control?)null, (StackPanel?)null)
        };
        FocusAccountField(input, container);
    }

    /// <summary>
    /// Deferred at Loaded priority so a field made visible by the same change is laid out before it
    /// is focused and scrolled into view.
    /// </summary>
    private void FocusAccountField(
        Control? input,
        FrameworkElement? container) =>
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (input is null ||
                !input.IsVisible ||
                container is null)
                return;

            input.Focus();
            container.BringIntoView();
        }), DispatcherPriority.Loaded);

    private void OnLoginViewModelPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LoginViewModel.IsImmersiveMode) ||
            e.PropertyName == nameof(LoginViewModel.IsMaintenanceMode))
        {
            // Invoke runs the update on the UI thread whichever thread raised the event, and
            // finishes it before returning.
            Dispatcher.Invoke(ApplyImmersiveMode);
            return;
        }

        if (e.PropertyName == nameof(
                LoginViewModel.RegisterFormError))
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (RegisterFormErrorText.IsVisible &&
                    !string.IsNullOrWhiteSpace(
                        RegisterFormErrorText.Text))
                    RegisterFormErrorText.BringIntoView();
            }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Any size change of the viewer or the text restarts the ticker from the right edge.
    /// </summary>
    private void OnTickerSizeChanged(object sender, SizeChangedEventArgs e) => ResetTickerPosition();

    private void ResetTickerPosition()
    {
        if (scrollViewer.ActualWidth <= 0)
            return;

        // Places the text just beyond the right edge, so it scrolls in from off-screen.
        tickerTransform.X = scrollViewer.ActualWidth;
    }

    private void InitializeLoginBackground()
    {
        var videoPath = Utils.ClientResourceHelper.GetLoginVideoPath();

        // A missing file or a failure while setting the source leaves the video collapsed instead
        // of showing an empty player.
        if (!File.Exists(videoPath))
        {
            ShowDefaultBackground();
            return;
        }

        try
        {
            loginVideo.Source = new Uri(videoPath, UriKind.Absolute);
            loginVideo.Position = TimeSpan.Zero;
            ApplyVideoMuteState();
            loginVideo.Visibility = Visibility.Visible;
            loginVideo.Play();
        }
        catch
        {
            ShowDefaultBackground();
        }
    }

    private void OnLoginVideoMediaOpened(object sender, RoutedEventArgs e)
    {
        ApplyVideoMuteState();
        loginVideo.Visibility = Visibility.Visible;
    }

    private void OnLoginVideoMediaEnded(object sender, RoutedEventArgs e)
    {
        // Rewinds and plays again, so the video loops for as long as the view is shown.
        loginVideo.Position = TimeSpan.Zero;
        loginVideo.Play();
    }

    private void OnLoginVideoMediaFailed(object sender, ExceptionRoutedEventArgs e) => ShowDefaultBackground();

    private void OnVideoMuteToggleChanged(object sender, RoutedEventArgs e) => ApplyVideoMuteState();

    private void OnImmersiveToggleChanged(object sender, RoutedEventArgs e) => ApplyImmersiveMode();

    private void ShowDefaultBackground() => StopLoginVideo();

    private void StopLoginVideo()
    {
        try
        {
            loginVideo.Stop();
            loginVideo.Source = null;
        }
        catch
        {
            // 忽略媒体资源释放失败，避免影响登录主流程。
        }

        // Runs after the try block, so the player is hidden even if stopping or clearing the
        // source fails.
        loginVideo.Visibility = Visibility.Collapsed;
    }

    private void ApplyVideoMuteState()
    {
        var videoMuteToggle = GetVideoMuteToggle();
        // Mutes when the toggle is missing, checked, or indeterminate; only an explicit unchecked
        // state plays sound. Volume is set to match.
        loginVideo.IsMuted = videoMuteToggle is null || videoMuteToggle.IsChecked != false;
        loginVideo.Volume = loginVideo.IsMuted ? 0 : 1;
    }

    private void ApplyImmersiveMode()
    {
        var immersiveToggle = GetImmersiveToggle();
        // The view model's flag takes precedence; the toggle is used only when no view model is
        // attached.
        var isImmersiveMode = loginViewModel?.IsImmersiveMode ?? immersiveToggle?.IsChecked == true;
        var isMaintenanceMode = loginViewModel?.IsMaintenanceMode ?? false;
        var immersiveContentPanel = GetImmersiveContentPanel();
        var immersiveTickerPanel = GetImmersiveTickerPanel();
        var customerServicePanel = GetCustomerServicePanel();

        if (immersiveContentPanel is not null)
        {
            immersiveContentPanel.Visibility = isImmersiveMode ? Visibility.Collapsed : Visibility.Visible;
        }
        if (immersiveTickerPanel is not null)
        {
            immersiveTickerPanel.Visibility = isImmersiveMode ? Visibility.Collapsed : Visibility.Visible;
        }
        if (customerServicePanel is not null)
        {
            // The customer service panel is hidden only in immersive mode, and maintenance mode
            // shows it even then.
            customerServicePanel.Visibility = (!isImmersiveMode) || isMaintenanceMode ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void AccountHistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox listBox || listBox.SelectedItem is not string account)
            return;

        if (loginViewModel is not null)
            loginViewModel.Account = account;

        // Unchecking the history button closes the list. Clearing the selection lets the same
        // account be picked again; the SelectionChanged this raises returns early because
        // SelectedItem is no longer a string.
        accountHistoryButton.IsChecked = false;
        listBox.SelectedItem = null;
    }

    private void DeleteAccountHistory_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The event is marked handled before the tag check, so the press does not continue to the
        // row underneath even when no account is deleted.
        e.Handled = true;
        if (sender is not Button button || button.Tag is not string account)
            return;

        loginViewModel?.DeleteRememberedAccount(account);
    }

    /// <summary>
    /// FindName returns null when no element has that name, and every caller checks for this.
    /// </summary>
    private ToggleButton? GetVideoMuteToggle() => FindName("videoMuteToggle") as ToggleButton;

    private ToggleButton? GetImmersiveToggle() => FindName("immersiveToggle") as ToggleButton;

    private UIElement? GetImmersiveContentPanel() => FindName("immersiveContentPanel") as UIElement;

    private UIElement? GetImmersiveTickerPanel() => FindName("immersiveTickerPanel") as UIElement;

    private UIElement? GetCustomerServicePanel() => FindName("customerServicePanel") as UIElement;

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // The absolute URI string is handed to the shared OpenUrl command.
        Utils.StaticCommand.OpenUrl.Execute(e.Uri.AbsoluteUri);
    }

    private void CheckRequiredComponentsAfterShown()
    {
        // Falls back to DataContext in case the view model was not attached when this deferred
        // call runs.
        if ((loginViewModel ?? DataContext as LoginViewModel) is { } viewModel)
            viewModel.CheckRequiredComponentsAfterLoginShown();
    }
}
