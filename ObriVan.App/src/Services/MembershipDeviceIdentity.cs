using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObriVan.App.Services;

/// <summary>
/// Who this computer is to the membership server: a stable id for the install, and a fingerprint
/// of the machine in which every identifier is sent only as a hash.
/// </summary>
public static partial class MembershipDeviceIdentity
{
    private const string FingerprintVersion = "1";

    /// <summary>
    /// The same id on every run of this computer: derived from the Windows machine GUID (the
    /// machine name where there is none), never the raw value.
    /// </summary>
    public static string GetStableId() => Hash("device:" + (MachineGuid() ?? Environment.MachineName))[..32];

    public static DeviceFingerprintPayload Capture(string deviceId) => new(
        FingerprintVersion,
        Hash(deviceId),
        Hash(MachineGuid()),
        Hash(ReadMachineValue(@"SYSTEM\HardwareConfig", "LastConfig")),
        Hash(string.Join("|", new[] { "BaseBoardManufacturer", "BaseBoardProduct", "BaseBoardVersion" }
            .Select(name => ReadMachineValue(@"HARDWARE\DESCRIPTION\System\BIOS", name)).Where(x => x is not null))),
        Hash(SystemVolumeSerial()));

    /// <summary>Lower-case SHA-256 hex of the trimmed value; an identifier that could not be read hashes to "".</summary>
    private static string Hash(string? value) => string.IsNullOrWhiteSpace(value)
        ? string.Empty
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim()))).ToLowerInvariant();

    private static string? MachineGuid() => ReadMachineValue(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");

    private static string? ReadMachineValue(string key, string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var subKey = hive.OpenSubKey(key);
            return subKey?.GetValue(name)?.ToString();
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? SystemVolumeSerial()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        return root is not null && GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0)
            ? serial.ToString("X8")
            : null;
    }

    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetVolumeInformation(string rootPathName, char[]? volumeName, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, char[]? fileSystemName, int fileSystemNameSize);
}

/// <summary>
/// The invite code a shared download link puts into the installer's name, e.g.
/// "ObriVan-Setup_K7Q2MX.exe" (a browser may add " (1)"), read from the newest such installer in
/// the Downloads folder.
/// </summary>
public static partial class InviteCodeFromDownload
{
    private static readonly TimeSpan NewestWithin = TimeSpan.FromDays(30);

    public static string? Find()
    {
        try
        {
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(downloads)) return null;
            return new DirectoryInfo(downloads).EnumerateFiles("*.exe")
                .Where(file => file.LastWriteTimeUtc >= DateTime.UtcNow - NewestWithin)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Select(file => InstallerName().Match(file.Name))
                .FirstOrDefault(match => match.Success)?.Groups[1].Value.ToUpperInvariant();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"setup[_-]([a-z0-9]{4,16})(?:\s*\(\d+\))?\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex InstallerName();
}
