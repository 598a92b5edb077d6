/*
 * Main window of a WPF tool that checks a kernel driver's control device, lets the user install,
 * start or uninstall that driver, edits the installed allowlist, arms a test wake timer and shows
 * license or trial status. RefreshStateAsync is the central path: it shows the loading panel,
 * drops any open connection, looks up the published INF on a worker thread, then tries to open the
 * device and picks the working or the setup panel. The _api connection is shared state: only
 * RefreshStateAsync assigns it, and DisconnectDriver disposes and clears it before each reconnect,
 * before uninstalling and on closing. Handlers for driver events queue their UI work through
 * Dispatcher.BeginInvoke. Error texts are stored together with their source object so that a
 * language switch can render them again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace ModernWakeup.App;

public partial class MainWindow : Window {
    /// <summary>
    /// Maps each error TextBlock to the raw error object last shown in it, an exception or a
    /// LocalizedMessage, so ApplyLanguage can describe it again after a language switch. SetError
    /// keeps this map in step with the visible text.
    /// </summary>
    private readonly Dictionary<TextBlock, object> _errors = [];
    /// <summary>
    /// Non-null only while a connection to the control device is open.
    /// </summary>
    private ModernWakeupApi? _api;
    /// <summary>
    /// Result of the INF lookup from the latest refresh. The driver-open catch uses it to tell a
    /// machine with nothing installed from a broken installation.
    /// </summary>
    private string? _publishedInf;
    /// <summary>
    /// Reentrancy guard: a refresh requested while another is still awaiting returns at once
    /// instead of running a second pass over the same panels and handle.
    /// </summary>
    private bool _refreshing;

    public MainWindow() {
        InitializeComponent();
        // The date picker formats dates in the current culture, which is also the culture
        // TryGetWakeTime uses to parse the time text.
        WakeDatePicker.Language = XmlLanguage.GetLanguage(
            CultureInfo.CurrentCulture.IetfLanguageTag);
        LanguageDropDown.ItemsSource = Text.GetLanguages();
        LanguageDropDown.SelectedItem = Text.Current;
        // Subscribed after SelectedItem is set, so choosing the current language at startup does
        // not call ApplyLanguage.
        LanguageDropDown.SelectionChanged += LanguageDropDown_SelectionChanged;

        // Opened at 21:58:30, the default is today's date with 22:03:30; at 23:57 the picker moves
        // to the next day.
        DateTime defaultWake = DateTime.Now.AddMinutes(5);
        WakeDatePicker.SelectedDate = defaultWake.Date;
        WakeTimeTextBox.Text = defaultWake.ToString("HH:mm:ss",
            CultureInfo.CurrentCulture);
        AllowlistPathText.Text = ModernWakeupSetup.InstalledAllowlistPath;
        // Fills the license label before the window loads; RefreshStateAsync refreshes it again.
        RefreshLicenseStatus();
    }

    /// <summary>
    /// Centres the template's calendar button vertically and removes its minimum height. A template
    /// with no Button named PART_Button is left unchanged.
    /// </summary>
    private void WakeDatePicker_Loaded(object sender, RoutedEventArgs e) {
        var datePicker = (DatePicker)sender;
        if (datePicker.Template.FindName("PART_Button", datePicker) is not Button button) {
            return;
        }
        button.VerticalAlignment = VerticalAlignment.Center;
        button.MinHeight = 0;
    }

    private void LanguageDropDown_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // Ignores a cleared selection and a re-selection of the active language.
        if (LanguageDropDown.SelectedItem is not Language language ||
            language == Text.Current) {
            return;
        }
        ApplyLanguage(language, remember: true);
    }

    /// <summary>
    /// Switches the language, passes remember on to Text.SelectLanguage, then rebuilds texts that
    /// are set in code rather than through resource references: the license label and every stored
    /// error.
    /// </summary>
    private void ApplyLanguage(Language language, bool remember) {
        Text.SelectLanguage(language, remember);
        RefreshLicenseStatus();
        foreach (KeyValuePair<TextBlock, object> error in _errors) {
            error.Key.Text = DescribeError(error.Value);
        }
    }

    /// <summary>
    /// Exceptions show their Message and other objects their ToString. ApplyLanguage calls this
    /// again after a switch. Null yields an empty string.
    /// </summary>
    private static string DescribeError(object? error) => error is Exception exception
        ? exception.Message : error?.ToString() ?? string.Empty;

    /// <summary>
    /// Null clears both the text and the stored entry, so a cleared error is not written back on
    /// the next language change.
    /// </summary>
    private void SetError(TextBlock target, object? error) {
        if (error is null) {
            _errors.Remove(target);
        } else {
            _errors[target] = error;
        }
        target.Text = DescribeError(error);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e) {
        await RefreshStateAsync();
    }

    /// <summary>
    /// Outcomes: a pending removal, an outdated installation or a failed open ends on the setup
    /// panel. Only a driver that opens and passes the version check reaches the working panel.
    /// </summary>
    private async Task RefreshStateAsync() {
        if (_refreshing) {
            return;
        }

        _refreshing = true;
        RefreshLicenseStatus();
        ShowOnly(LoadingPanel);
        SetError(DriverSetupErrorText, null);
        SetDriverStopped(false);
        // Closes any earlier connection before checking, so a failed open always leaves _api null.
        DisconnectDriver();

        try {
            // Runs on a worker thread so the UI stays responsive. An exception here skips the
            // inner block and shows its raw message.
            _publishedInf = await Task.Run(ModernWakeupSetup.FindPublishedInf);
            // A pending removal takes precedence, and no open is attempted.
            if (ModernWakeupSetup.IsDriverRemovalPending()) {
                SetDriverRemovalPending();
                ShowOnly(DriverSetupPanel);
                return;
            }

            try {
                _api = ModernWakeupApi.Open();
                ModernWakeupVersion version = _api.GetVersion();
                // Accepts only driver 0.x with minor 13 or above. For example, 0.13 and 0.20 pass,
                // while 0.12 and 1.0 fail. A missing installed allowlist or an unconfigured PnP
                // device also counts as an older installation.
                if (version.DriverMajor != 0u ||
                    version.DriverMinor < 13u ||
                    !File.Exists(ModernWakeupSetup.InstalledAllowlistPath) ||
                    !ModernWakeupSetup.IsPnpDeviceConfigured()) {
                    // The device was opened only for the version query. It is closed so _api is
                    // null while the setup panel shows.
                    DisconnectDriver();
                    SetError(DriverSetupErrorText,
                        new LocalizedMessage(RS.PHRASE_OlderInstallation));
                    ShowOnly(DriverSetupPanel);
                    return;
                }
                InitializeDriverView(version);
                ShowOnly(WorkingPanel);
            } catch (Exception driverException) {
                DisconnectDriver();
                // After a failed open, the service status chooses the wording. A stopped service
                // with a configured PnP device gets the start layout; anything else gets the
                // install layout.
                ServiceControllerStatus? status = await Task.Run(
                    ModernWakeupSetup.GetDriverStatus);
                bool stopped = status == ServiceControllerStatus.Stopped &&
                    ModernWakeupSetup.IsPnpDeviceConfigured();
                SetDriverStopped(stopped);
                // As in the first check, a pending removal replaces the stopped or not-installed
                // layout just set.
                if (ModernWakeupSetup.IsDriverRemovalPending()) {
                    SetDriverRemovalPending();
                    ShowOnly(DriverSetupPanel);
                    return;
                }
                // No error text when the driver is only stopped, or when there is no service
                // status and no published INF. Otherwise the open failure is wrapped in a
                // localized message.
                SetError(DriverSetupErrorText,
                    stopped || (!status.HasValue && string.IsNullOrWhiteSpace(_publishedInf))
                        ? null : new LocalizedMessage(
                            RS.PHRASE_ControlDeviceUnavailable, driverException));
                ShowOnly(DriverSetupPanel);
            }
        } catch (Exception publishedException) {
            // Catches failures the inner block doesn't handle, such as from FindPublishedInf or
            // from calls made inside the inner catch, and shows their raw message.
            SetError(DriverSetupErrorText, publishedException);
            ShowOnly(DriverSetupPanel);
        } finally {
            // Cleared in finally so an exception or an early return never blocks later refreshes.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Requires an open _api. Logs the version, then prints the last event and the mirrored timer,
    /// and loads the allowlist into the editor.
    /// </summary>
    private void InitializeDriverView(ModernWakeupVersion version) {
        AppendDiagnostic("Opened \\\\.\\ModernWakeup.");
        AppendDiagnostic(string.Format(CultureInfo.InvariantCulture,
            "Driver version {0}.{1}; ABI {2}; structure size {3}.",
            version.DriverMajor, version.DriverMinor, version.AbiVersion, version.Size));

        ModernWakeupEvent lastEvent = _api!.GetLastEvent();
        AppendEvent("Last event", lastEvent);
        AppendTimerInfo("Mirrored allowed wake timer", _api.GetWakeTimerInfo());
        ReloadAllowlist();

        _api.EventReceived += Api_EventReceived;
        _api.MonitoringError += Api_MonitoringError;
        _api.TraditionalTimerFired += Api_TraditionalTimerFired;
        // Handlers are attached before monitoring starts, and monitoring starts from the sequence
        // of the event printed above.
        _api.StartMonitoring(lastEvent.Sequence);
        AppendDiagnostic("Waiting for console-display state changes...");
    }

    /// <summary>
    /// Exactly one of the three panels is visible, and the driver OK label follows the working
    /// panel.
    /// </summary>
    private void ShowOnly(FrameworkElement panel) {
        LoadingPanel.Visibility = panel == LoadingPanel ? Visibility.Visible : Visibility.Collapsed;
        DriverSetupPanel.Visibility = panel == DriverSetupPanel ? Visibility.Visible : Visibility.Collapsed;
        WorkingPanel.Visibility = panel == WorkingPanel ? Visibility.Visible : Visibility.Collapsed;
        DriverOKLabel.Visibility = panel == WorkingPanel ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Resource references are used here rather than fixed text, so these strings are not among the
    /// ones ApplyLanguage rewrites.
    /// </summary>
    private void SetDriverStopped(bool stopped) {
        DriverSetupTitleText.SetResourceReference(TextBlock.TextProperty,
            (stopped ? RS.LABEL_DriverNotStarted : RS.PHRASE_InstallDriver).ToString());
        DriverSetupDescriptionText.SetResourceReference(TextBlock.TextProperty,
            (stopped ? RS.PHRASE_DriverStopped : RS.PHRASE_DriverNotInstalled).ToString());
        StartDriverButton.Visibility = stopped ? Visibility.Visible : Visibility.Collapsed;
        InstallDriverButton.Visibility = Visibility.Visible;
        UninstallSetupButton.Visibility = stopped ? Visibility.Visible : Visibility.Collapsed;
        // When the driver is stopped, Install takes the secondary style so Start is the main
        // action. Otherwise it gets the default Button style, which is keyed by the type.
        InstallDriverButton.SetResourceReference(StyleProperty,
            stopped ? "SecondaryButtonStyle" : typeof(Button));
    }

    /// <summary>
    /// While a removal is pending, Install is the only setup action left.
    /// </summary>
    private void SetDriverRemovalPending() {
        DriverSetupTitleText.SetResourceReference(TextBlock.TextProperty,
            RS.LABEL_DriverRemovalPending.ToString());
        DriverSetupDescriptionText.SetResourceReference(TextBlock.TextProperty,
            RS.PHRASE_DriverRemovalPending.ToString());
        StartDriverButton.Visibility = Visibility.Collapsed;
        InstallDriverButton.Visibility = Visibility.Visible;
        UninstallSetupButton.Visibility = Visibility.Collapsed;
    }

    private async void StartDriverButton_Click(object sender, RoutedEventArgs e) {
        SetError(DriverSetupErrorText, null);
        ShowOnly(LoadingPanel);
        try {
            string message = await Task.Run(ModernWakeupSetup.StartDriver);
            AppendDiagnostic(message);
        } catch (Exception exception) {
            // On failure the state is refreshed first. The handle from that refresh is then
            // dropped, and the start error replaces any error the refresh set, keeping the setup
            // panel shown.
            await RefreshStateAsync();
            DisconnectDriver();
            SetError(DriverSetupErrorText, exception);
            ShowOnly(DriverSetupPanel);
            return;
        }
        await RefreshStateAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) {
        await RefreshStateAsync();
    }

    /// <summary>
    /// Unlike starting, a failed install shows its error without refreshing the state.
    /// </summary>
    private async void InstallDriverButton_Click(object sender, RoutedEventArgs e) {
        SetError(DriverSetupErrorText, null);
        ShowOnly(LoadingPanel);
        try {
            string message = await Task.Run(ModernWakeupSetup.InstallDriver);
            AppendDiagnostic(message);
        } catch (Exception exception) {
            SetError(DriverSetupErrorText, exception);
            ShowOnly(DriverSetupPanel);
            return;
        }
        await RefreshStateAsync();
    }

    private async void UninstallDriverButton_Click(object sender, RoutedEventArgs e) {
        if (MessageBox.Show(this, Text.Get(RS.PHRASE_ConfirmUninstall),
            Text.Get(RS.LABEL_UninstallDriver), MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes) {
            return;
        }

        // Releases the handle before uninstalling. The state is refreshed whether or not
        // uninstalling failed.
        DisconnectDriver();
        ShowOnly(LoadingPanel);
        try {
            string message = await Task.Run(ModernWakeupSetup.UninstallDriver);
            AppendDiagnostic(message);
        } catch (Exception exception) {
            MessageBox.Show(this, exception.Message, "Modern Wakeup",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        await RefreshStateAsync();
    }

    private void SaveAllowlistButton_Click(object sender, RoutedEventArgs e) {
        try {
            ModernWakeupSetup.SaveInstalledAllowlist(AllowlistTextBox.Text);
            // The license status is refreshed too: EnterLicenseButton_Click shows that the license
            // configuration can be the same text as this editor.
            RefreshLicenseStatus();
            AppendDiagnostic($"Saved allowlist to {ModernWakeupSetup.InstalledAllowlistPath}.");
        } catch (Exception exception) {
            MessageBox.Show(this, exception.Message, Text.Get(RS.ERROR_SaveAllowlist),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ReloadAllowlistButton_Click(object sender, RoutedEventArgs e) {
        try {
            ReloadAllowlist();
            AppendDiagnostic("Reloaded the installed allowlist.");
        } catch (Exception exception) {
            MessageBox.Show(this, exception.Message, Text.Get(RS.ERROR_LoadAllowlist),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Exceptions reach the caller: the reload button shows them in a message box, and
    /// InitializeDriverView lets them fall into the refresh's driver-open catch.
    /// </summary>
    private void ReloadAllowlist() {
        AllowlistTextBox.Text = ModernWakeupSetup.LoadInstalledAllowlist();
        RefreshLicenseStatus();
    }

    private void SetTraditionalWakeupButton_Click(object sender, RoutedEventArgs e) {
        // TryGetWakeTime logs its own reason when it returns false.
        if (!TryGetWakeTime(out DateTime wakeTime)) {
            return;
        }

        try {
            _api!.SetTraditionalWakeup(wakeTime,
                "ModernWakeup traditional SetWaitableTimerEx test");
            AppendDiagnostic($"Traditional SetWaitableTimerEx armed for " +
                $"{wakeTime:O}. It will be checked against the allowlist when the console display turns off.");
        } catch (Exception exception) {
            // Arming errors are logged rather than shown in a dialog.
            AppendDiagnostic($"TRADITIONAL TIMER ERROR: {exception.Message}");
        }
    }

    private void CancelTraditionalWakeupButton_Click(object sender, RoutedEventArgs e) {
        // Does nothing when no driver connection is open.
        if (_api is null) {
            return;
        }
        _api.CancelTraditionalWakeup();
        AppendDiagnostic("Traditional SetWaitableTimerEx cancelled.");
    }

    /// <summary>
    /// UI work is queued to the dispatcher. A monitor-status event also refreshes the license
    /// label.
    /// </summary>
    private void Api_EventReceived(object? sender, ModernWakeupEventArgs e) {
        Dispatcher.BeginInvoke(() => {
            AppendEvent("Driver event", e.Event);
            if (e.Event.Source == (uint)ModernWakeupEventSource.MonitorStatus) {
                RefreshLicenseStatus();
            }
        });
        // When the console display turns off, the mirrored wake timer is queried on a worker
        // thread and the result or error is posted back to the UI.
        if (e.Event.Source == (uint)ModernWakeupEventSource.ConsoleDisplay &&
            e.Event.Value == (uint)ModernWakeupConsoleDisplayState.Off) {
            Task.Run(() => {
                try {
                    ModernWakeupTimerInfo timerInfo = _api!.GetWakeTimerInfo();
                    Dispatcher.BeginInvoke(() =>
                        AppendTimerInfo("Mirrored allowed wake timer after display-off scan",
                            timerInfo));
                } catch (Exception exception) {
                    Dispatcher.BeginInvoke(() =>
                        AppendDiagnostic($"TIMER QUERY ERROR: {exception.Message}"));
                }
            });
        }
    }

    /// <summary>
    /// Only logs the signal; arming and cancelling happen in the button handlers.
    /// </summary>
    private void Api_TraditionalTimerFired(object? sender, EventArgs e) {
        Dispatcher.BeginInvoke(() =>
            AppendDiagnostic("Traditional SetWaitableTimerEx object is signaled."));
    }

    /// <summary>
    /// Monitoring errors are logged, and the connection stays as it is.
    /// </summary>
    private void Api_MonitoringError(object? sender, ModernWakeupErrorEventArgs e) {
        Dispatcher.BeginInvoke(() =>
            AppendDiagnostic($"MONITOR ERROR: {e.Exception.Message}"));
    }

    /// <summary>
    /// Monitor-status events print only their status text. Other events print one line. A zero
    /// timestamp means not yet reported; any other value is read as UTC FILETIME ticks and shown in
    /// local round-trip format.
    /// </summary>
    private void AppendEvent(string label, ModernWakeupEvent wakeEvent) {
        if (wakeEvent.Source == (uint)ModernWakeupEventSource.MonitorStatus) {
            AppendDiagnostic(ModernWakeupApi.DescribeStatusMessage(wakeEvent.Value));
            return;
        }
        string eventTime = wakeEvent.Timestamp100nsUtc == 0
            ? "not yet reported"
            : DateTime.FromFileTimeUtc(wakeEvent.Timestamp100nsUtc).ToLocalTime().ToString("O");
        AppendDiagnostic(string.Format(CultureInfo.InvariantCulture,
            "{0}: sequence={1}, source={2}, value={3}, time={4}",
            label,
            wakeEvent.Sequence,
            ModernWakeupApi.DescribeSource(wakeEvent.Source),
            ModernWakeupApi.DescribeEventValue(wakeEvent.Source, wakeEvent.Value),
            eventTime));
    }

    /// <summary>
    /// A zero due time means no timer. The requester, process and device details are printed only
    /// when a due time is set.
    /// </summary>
    private void AppendTimerInfo(string label, ModernWakeupTimerInfo timerInfo) {
        string due = timerInfo.DueTime100nsUtc == 0
            ? "none"
            : DateTime.FromFileTimeUtc(timerInfo.DueTime100nsUtc).ToLocalTime().ToString("O");
        AppendDiagnostic($"{label}: armed={timerInfo.Armed != 0}, due={due}");
        if (timerInfo.DueTime100nsUtc == 0) {
            return;
        }

        AppendDiagnostic($"  period={timerInfo.PeriodMilliseconds}ms, requester=" +
            $"{DescribeCallerType(timerInfo.CallerType)}, pid={timerInfo.ProcessId}, " +
            $"serviceTag={timerInfo.ServiceTag}");
        AppendIfPresent("  process image", timerInfo.ProcessImageName);
        AppendIfPresent("  device description", timerInfo.DeviceDescription);
        AppendIfPresent("  device path", timerInfo.DevicePath);
        AppendIfPresent("  reason", timerInfo.Reason);
    }

    /// <summary>
    /// Maps the raw requester kind 0 to 2 to a name. Any other value prints as Unknown(n), for
    /// example Unknown(7).
    /// </summary>
    private static string DescribeCallerType(uint callerType) => callerType switch {
        0 => "Kernel",
        1 => "UserProcess",
        2 => "UserSharedService",
        _ => $"Unknown({callerType})",
    };

    /// <summary>
    /// Skips null, empty and whitespace-only values so absent fields add no lines.
    /// </summary>
    private void AppendIfPresent(string label, string value) {
        if (!string.IsNullOrWhiteSpace(value)) {
            AppendDiagnostic($"{label}: {value}");
        }
    }

    /// <summary>
    /// Builds the wake time from the picked date and the time text, parsed in the current culture.
    /// It rejects a missing date, unparsable text, a negative time or one of a day or more, such as
    /// "1.02:00:00", and any time not in the future. For example, the picked date with text "07:30"
    /// becomes that date at 07:30:00.
    /// </summary>
    private bool TryGetWakeTime(out DateTime wakeTime) {
        wakeTime = DateTime.MinValue;
        if (WakeDatePicker.SelectedDate is not { } wakeDate) {
            AppendDiagnostic(Text.Get(RS.ERROR_SelectDate));
            return false;
        }
        if (!TimeSpan.TryParse(WakeTimeTextBox.Text, CultureInfo.CurrentCulture,
            out TimeSpan wakeTimeOfDay) || wakeTimeOfDay < TimeSpan.Zero ||
            wakeTimeOfDay >= TimeSpan.FromDays(1)) {
            AppendDiagnostic(Text.Get(RS.ERROR_EnterTime));
            return false;
        }

        // Both the picked date and DateTime.Now are local times, so the future check compares like
        // with like.
        wakeTime = wakeDate.Date.Add(wakeTimeOfDay);
        if (wakeTime <= DateTime.Now) {
            AppendDiagnostic(Text.Get(RS.ERROR_FutureTime));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Each line gets a local-time prefix with milliseconds, and the box scrolls to show it.
    /// </summary>
    private void AppendDiagnostic(string message) {
        DiagnosticsTextBox.AppendText(DateTime.Now.ToString("HH:mm:ss.fff",
            CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine);
        DiagnosticsTextBox.ScrollToEnd();
    }

    /// <summary>
    /// Safe to call repeatedly; a second call finds _api null and does nothing.
    /// </summary>
    private void DisconnectDriver() {
        if (_api is not null) {
            _api.Dispose();
            _api = null;
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e) {
        // Releases the device connection before the window closes.
        DisconnectDriver();
    }

    private void ElrafenInteractive_Click(object sender, RoutedEventArgs e) {
        Process.Start("https://vendor.example");
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e) {
        Close();
    }

    /// <summary>
    /// Loads the license configuration, pre-fills the dialog with its current key, and loops until
    /// a valid key is saved or the dialog is cancelled.
    /// </summary>
    private void EnterLicenseButton_Click(object sender, RoutedEventArgs e) {
        string configuration;
        try {
            configuration = ModernWakeupSetup.LoadLicenseConfiguration();
        } catch (Exception exception) {
            MessageBox.Show(this, exception.Message, Text.Get(RS.ERROR_LoadLicense),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        string? currentKey = ModernWakeupLicense.FindLicenseKey(configuration);
        // A replaceable placeholder is not a key; start empty rather than saving it back.
        if (currentKey is not null && currentKey.StartsWith("<", StringComparison.Ordinal)) {
            currentKey = string.Empty;
        }
        // Each pass opens a new dialog seeded with the last entry, so an invalid key can be
        // corrected instead of retyped.
        while (true) {
            var entry = new LicenseEntryWindow(currentKey) { Owner = this };
            if (entry.ShowDialog() != true) {
                return;
            }
            // Only a validated key is written. The configuration text is updated in memory, saved,
            // and copied into the allowlist editor when the installed allowlist exists.
            if (ModernWakeupLicense.TryValidate(entry.LicenseKey, out ModernWakeupLicenseInfo licenseInfo)) {
                try {
                    configuration = ModernWakeupLicense.SetLicenseKey(
                        configuration, entry.LicenseKey);
                    ModernWakeupSetup.SaveLicenseConfiguration(configuration);
                    if (File.Exists(ModernWakeupSetup.InstalledAllowlistPath)) {
                        AllowlistTextBox.Text = configuration;
                    }
                    RefreshLicenseStatus();
                    AppendDiagnostic($"License saved for {licenseInfo.Customer} " +
                        $"({licenseInfo.Product}).");
                } catch (Exception exception) {
                    MessageBox.Show(this, exception.Message, Text.Get(RS.ERROR_SaveLicense),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Returns after the save attempt even if it failed; the loop resumes only for
                // invalid keys.
                return;
            }
            MessageBox.Show(this, Text.Get(RS.PHRASE_InvalidLicense), Text.Get(RS.ERROR_InvalidLicense),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            currentKey = entry.LicenseKey;
        }
    }

    /// <summary>
    /// Checks in order: a valid stored key, then a supporter entry, then trial state. Any exception
    /// shows the unavailable label, puts the message in the tooltip and keeps the Enter button
    /// visible.
    /// </summary>
    private void RefreshLicenseStatus() {
        try {
            if (ModernWakeupLicense.TryValidate(ModernWakeupLicense.FindLicenseKey(
                    ModernWakeupSetup.LoadLicenseConfiguration()),
                    out ModernWakeupLicenseInfo info)) {
                LicenseStatusLabel.Text = $"{info.Customer} / {info.Product}";
                LicenseStatusLabel.ToolTip = Text.Format(RS.PHRASE_LicensedTo, info.Customer);
                EnterLicenseButton.Visibility = Visibility.Collapsed;
            } else if (ModernWakeupLicense.TryLoadSupporter(out string supporter)) {
                LicenseStatusLabel.Text = Text.Format(RS.PHRASE_LicensedViaElrafenPVR, supporter);
                LicenseStatusLabel.ToolTip = LicenseStatusLabel.Text;
                EnterLicenseButton.Visibility = Visibility.Collapsed;
            } else {
                // Only the trial branches leave the Enter button visible; both licensed branches
                // hide it.
                ModernWakeupTrialInfo trial = ModernWakeupSetup.GetTrialInfo();
                if (!trial.Started) {
                    LicenseStatusLabel.Text = Text.Get(RS.LABEL_TrialAvailable);
                    LicenseStatusLabel.ToolTip = Text.Get(RS.PHRASE_TrialBeginsOnInstall);
                } else if (trial.Active) {
                    // An active trial shows its days remaining, with the local expiry time in the
                    // tooltip.
                    LicenseStatusLabel.Text = Text.Format(RS.PHRASE_TrialRemaining, trial.DaysRemaining);
                    LicenseStatusLabel.ToolTip = Text.Format(RS.PHRASE_TrialExpiresOn,
                        trial.ExpiresUtc.ToLocalTime().ToString("f", CultureInfo.CurrentCulture));
                } else {
                    LicenseStatusLabel.Text = Text.Get(RS.LABEL_TrialExpired);
                    LicenseStatusLabel.ToolTip = Text.Get(RS.PHRASE_EnterLicenseToContinue);
                }
                EnterLicenseButton.Visibility = Visibility.Visible;
            }
        } catch (Exception exception) {
            LicenseStatusLabel.Text = Text.Get(RS.LABEL_LicenseUnavailable);
            LicenseStatusLabel.ToolTip = exception.Message;
            EnterLicenseButton.Visibility = Visibility.Visible;
        }
    }
}
