namespace ModernWakeup.App;

/// <summary>
/// The keys of every localized string. A key's name is also its resource key in the dictionaries
/// under Strings/, so SetResourceReference can be handed RS.X.ToString().
/// </summary>
public enum RS {
    ERROR_EnterTime,
    ERROR_FutureTime,
    ERROR_InvalidLicense,
    ERROR_LoadAllowlist,
    ERROR_LoadLicense,
    ERROR_SaveAllowlist,
    ERROR_SaveLicense,
    ERROR_SelectDate,
    LABEL_DriverNotStarted,
    LABEL_DriverRemovalPending,
    LABEL_LicenseUnavailable,
    LABEL_TrialAvailable,
    LABEL_TrialExpired,
    LABEL_UninstallDriver,
    PHRASE_ConfirmUninstall,
    PHRASE_ControlDeviceUnavailable,
    PHRASE_DriverNotInstalled,
    PHRASE_DriverRemovalPending,
    PHRASE_DriverStopped,
    PHRASE_EnterLicenseToContinue,
    PHRASE_InstallDriver,
    PHRASE_InvalidLicense,
    PHRASE_LicensedTo,
    PHRASE_LicensedViaElrafenPVR,
    PHRASE_OlderInstallation,
    PHRASE_TrialBeginsOnInstall,
    PHRASE_TrialExpiresOn,
    PHRASE_TrialRemaining,
}
