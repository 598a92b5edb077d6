using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace ModernWakeup.App;

public sealed class ModernWakeupTrialInfo(bool started, bool active, int daysRemaining, DateTime expiresUtc) {
    public bool Started { get; } = started;
    public bool Active { get; } = active;
    /// <summary>Whole days left, a started day counting as one.</summary>
    public int DaysRemaining { get; } = daysRemaining;
    public DateTime ExpiresUtc { get; } = expiresUtc;
}

/// <summary>
/// Installs, starts and removes the driver, its root-enumerated device and its service; reads and
/// writes the installed allowlist, which also holds the license key; and keeps the trial record.
/// </summary>
public static class ModernWakeupSetup {
    private const string ServiceName = "ModernWakeup";
    private const string HardwareId = @"Root\ModernWakeup";
    private const string ServiceKeyPath = @"SYSTEM\CurrentControlSet\Services\ModernWakeup";
    private const string ProductKeyPath = @"SOFTWARE\Elrafen Interactive\Modern Wakeup";
    private const string TrialStartedValueName = "TrialStarted";
    private static readonly TimeSpan TrialLength = TimeSpan.FromDays(30);

    private const uint DigcfAllClasses = 0x4;
    private const uint SpdrpHardwareId = 0x1;
    private const uint SpdrpService = 0x4;
    private const uint DicdGenerateId = 0x1;
    private const uint DifRemove = 0x5;
    private const uint DifRegisterDevice = 0x19;
    private const uint InstallFlagForce = 0x1;
    private const uint SuoiForceDelete = 0x1;
    private const uint ScManagerConnect = 0x1;
    private const uint ServiceDelete = 0x10000;
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceMarkedForDelete = 1072;

    // The System device class; passed by reference to SetupAPI.
    private static Guid _systemClass = new("4d36e97d-e325-11ce-bfc1-08002be10318");

    /// <summary>The allowlist that the driver reads.</summary>
    public static string InstalledAllowlistPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ModernWakeup", "allowlist.txt");

    /// <summary>The allowlist shipped beside the exe: a comment and the License= placeholder.</summary>
    private static string ShippedAllowlistPath =>
        Path.Combine(AppContext.BaseDirectory, "allowlist.txt");

    /// <summary>
    /// The license key lives in the installed allowlist, or in the shipped one while none is
    /// installed; saving writes back to the same file.
    /// </summary>
    private static string LicenseConfigurationPath => File.Exists(InstalledAllowlistPath)
        ? InstalledAllowlistPath : ShippedAllowlistPath;

    public static string LoadInstalledAllowlist() => File.ReadAllText(InstalledAllowlistPath);

    public static void SaveInstalledAllowlist(string text) =>
        File.WriteAllText(InstalledAllowlistPath, text);

    public static string LoadLicenseConfiguration() => File.ReadAllText(LicenseConfigurationPath);

    public static void SaveLicenseConfiguration(string text) =>
        File.WriteAllText(LicenseConfigurationPath, text);

    /// <summary>The driver store's published name (oemNN.inf) of the driver's INF, or null.</summary>
    public static string? FindPublishedInf() {
        string infFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        return Directory.EnumerateFiles(infFolder, "oem*.inf")
            .Where(inf => File.ReadAllText(inf).IndexOf(HardwareId,
                StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(Path.GetFileName)
            .FirstOrDefault();
    }

    /// <summary>The service is marked for deletion, which only a restart of Windows finishes.</summary>
    public static bool IsDriverRemovalPending() {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(ServiceKeyPath);
        return key?.GetValue("DeleteFlag") is int deleteFlag && deleteFlag != 0;
    }

    public static bool IsPnpDeviceConfigured() => AnyDevice((devices, device) =>
        string.Equals(GetDeviceProperty(devices, ref device, SpdrpService), ServiceName,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>The status of the driver service, or null when there is no such service.</summary>
    public static ServiceControllerStatus? GetDriverStatus() {
        ServiceController[] drivers = ServiceController.GetDevices();
        try {
            return drivers.FirstOrDefault(driver => string.Equals(driver.ServiceName, ServiceName,
                StringComparison.OrdinalIgnoreCase))?.Status;
        } finally {
            foreach (ServiceController driver in drivers) {
                driver.Dispose();
            }
        }
    }

    /// <summary>
    /// Copies the shipped allowlist into place unless one is installed already (keeping its key),
    /// creates the root device when there is none, installs the INF from Driver\ beside the exe on
    /// it, which also publishes it to the driver store, and records the trial's start once.
    /// </summary>
    public static string InstallDriver() {
        if (!File.Exists(InstalledAllowlistPath)) {
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledAllowlistPath)!);
            File.Copy(ShippedAllowlistPath, InstalledAllowlistPath);
        }
        if (!AnyDevice((_, _) => true)) {
            CreateRootDevice();
        }
        string inf = Path.Combine(AppContext.BaseDirectory, "Driver", "ModernWakeup.inf");
        if (!UpdateDriverForPlugAndPlayDevicesW(IntPtr.Zero, HardwareId, inf, InstallFlagForce,
                out bool rebootRequired)) {
            throw new Win32Exception();
        }
        using (RegistryKey product = Registry.LocalMachine.CreateSubKey(ProductKeyPath)) {
            if (product.GetValue(TrialStartedValueName) is null) {
                product.SetValue(TrialStartedValueName, DateTime.UtcNow.ToFileTimeUtc(),
                    RegistryValueKind.QWord);
            }
        }
        return rebootRequired
            ? $"Installed {inf}. Restart Windows to finish the installation."
            : $"Installed {inf}.";
    }

    public static string StartDriver() {
        using var service = new ServiceController(ServiceName);
        service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        return "Started the driver service.";
    }

    /// <summary>
    /// Removes the devices, the service and the published package. The allowlist and the trial
    /// record stay, so a reinstall neither loses the key nor restarts the trial.
    /// </summary>
    public static string UninstallDriver() {
        AnyDevice((devices, device) => {
            if (!SetupDiCallClassInstaller(DifRemove, devices, ref device)) {
                throw new Win32Exception();
            }
            return false;
        });
        DeleteDriverService();
        string? publishedInf = FindPublishedInf();
        if (publishedInf is not null && !SetupUninstallOEMInfW(publishedInf, SuoiForceDelete, IntPtr.Zero)) {
            throw new Win32Exception();
        }
        return IsDriverRemovalPending()
            ? "Uninstalled the driver. Restart Windows to finish the removal."
            : "Uninstalled the driver.";
    }

    public static ModernWakeupTrialInfo GetTrialInfo() {
        using RegistryKey? product = Registry.LocalMachine.OpenSubKey(ProductKeyPath);
        return GetTrialInfo(product?.GetValue(TrialStartedValueName) is long started
            ? DateTime.FromFileTimeUtc(started) : null, DateTime.UtcNow);
    }

    /// <summary>The trial rule, given when the trial started (null: not yet) and the time now.</summary>
    internal static ModernWakeupTrialInfo GetTrialInfo(DateTime? startedUtc, DateTime nowUtc) {
        if (startedUtc is not { } started) {
            return new ModernWakeupTrialInfo(false, false, 0, DateTime.MinValue);
        }
        DateTime expires = started + TrialLength;
        TimeSpan left = expires - nowUtc;
        return left > TimeSpan.Zero
            ? new ModernWakeupTrialInfo(true, true, (int)Math.Ceiling(left.TotalDays), expires)
            : new ModernWakeupTrialInfo(true, false, 0, expires);
    }

    private static void CreateRootDevice() {
        IntPtr devices = SetupDiCreateDeviceInfoList(ref _systemClass, IntPtr.Zero);
        if (devices == new IntPtr(-1)) {
            throw new Win32Exception();
        }
        try {
            var device = new SpDevinfoData { Size = Marshal.SizeOf<SpDevinfoData>() };
            byte[] hardwareIds = Encoding.Unicode.GetBytes(HardwareId + "\0\0");
            if (!SetupDiCreateDeviceInfoW(devices, ServiceName, ref _systemClass, null, IntPtr.Zero,
                    DicdGenerateId, ref device) ||
                !SetupDiSetDeviceRegistryPropertyW(devices, ref device, SpdrpHardwareId,
                    hardwareIds, hardwareIds.Length) ||
                !SetupDiCallClassInstaller(DifRegisterDevice, devices, ref device)) {
                throw new Win32Exception();
            }
        } finally {
            SetupDiDestroyDeviceInfoList(devices);
        }
    }

    /// <summary>
    /// Calls match for each device whose hardware IDs hold ours, until one call returns true.
    /// </summary>
    private static bool AnyDevice(Func<IntPtr, SpDevinfoData, bool> match) {
        IntPtr devices = SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero, DigcfAllClasses);
        if (devices == new IntPtr(-1)) {
            throw new Win32Exception();
        }
        try {
            var device = new SpDevinfoData { Size = Marshal.SizeOf<SpDevinfoData>() };
            for (uint index = 0; SetupDiEnumDeviceInfo(devices, index, ref device); index++) {
                string? hardwareIds = GetDeviceProperty(devices, ref device, SpdrpHardwareId);
                if (hardwareIds is not null &&
                    hardwareIds.Split('\0').Contains(HardwareId, StringComparer.OrdinalIgnoreCase) &&
                    match(devices, device)) {
                    return true;
                }
            }
            return false;
        } finally {
            SetupDiDestroyDeviceInfoList(devices);
        }
    }

    /// <summary>A string or multi-string property, its entries apart by NUL; null when unset.</summary>
    private static string? GetDeviceProperty(IntPtr devices, ref SpDevinfoData device, uint property) {
        SetupDiGetDeviceRegistryPropertyW(devices, ref device, property, out _, null, 0, out int size);
        var buffer = new byte[size];
        return size > 0 && SetupDiGetDeviceRegistryPropertyW(devices, ref device, property, out _,
                buffer, size, out _)
            ? Encoding.Unicode.GetString(buffer).TrimEnd('\0') : null;
    }

    private static void DeleteDriverService() {
        IntPtr manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero) {
            throw new Win32Exception();
        }
        try {
            IntPtr service = OpenServiceW(manager, ServiceName, ServiceDelete);
            if (service == IntPtr.Zero) {
                // Removing the device may have deleted the service already.
                if (Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist) {
                    return;
                }
                throw new Win32Exception();
            }
            try {
                if (!DeleteService(service) &&
                    Marshal.GetLastWin32Error() != ErrorServiceMarkedForDelete) {
                    throw new Win32Exception();
                }
            } finally {
                CloseServiceHandle(service);
            }
        } finally {
            CloseServiceHandle(manager);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevinfoData {
        public int Size;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string? enumerator,
        IntPtr parent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr parent);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiCreateDeviceInfoW(IntPtr devices, string deviceName,
        ref Guid classGuid, string? description, IntPtr parent, uint flags, ref SpDevinfoData device);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr devices, uint index, ref SpDevinfoData device);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr devices,
        ref SpDevinfoData device, uint property, out uint valueType, byte[]? buffer, int bufferSize,
        out int requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiSetDeviceRegistryPropertyW(IntPtr devices,
        ref SpDevinfoData device, uint property, byte[] buffer, int bufferSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr devices,
        ref SpDevinfoData device);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr devices);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupUninstallOEMInfW(string infFileName, uint flags, IntPtr reserved);

    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UpdateDriverForPlugAndPlayDevicesW(IntPtr parent, string hardwareId,
        string infPath, uint installFlags, out bool rebootRequired);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenServiceW(IntPtr manager, string serviceName, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
