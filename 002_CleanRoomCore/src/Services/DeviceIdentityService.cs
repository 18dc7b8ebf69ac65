/*
 * Gives the machine a persistent identity stored as device-identity.json in the data directory. A
 * stored record with a non-blank id and secret is returned as is after its ACL is reapplied.
 * Otherwise a hardware fingerprint is built and hashed into a stable id, a random secret is drawn,
 * and the record is saved and locked down. The fingerprint joins the registry machine GUID,
 * machine name, OS version, processor count, system drive details and active adapter MAC
 * addresses.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using CleanRoom.Core.Models;
using Microsoft.Win32;

namespace CleanRoom.Core.Services;

public sealed class DeviceIdentityService
{
    public const string PlatformDeviceSecret = "<PLATFORM_DEVICE_SECRET_PLACEHOLDER>";

    public DeviceIdentity LoadOrCreate(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        var identityPath = Path.Combine(dataDirectory, "device-identity.json");
        // A missing or incomplete record falls through to regeneration, which issues a new secret
        // and overwrites the file.
        if (File.Exists(identityPath))
        {
            var existing = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(identityPath));
            if (existing is not null && !string.IsNullOrWhiteSpace(existing.DeviceId)
                && !string.IsNullOrWhiteSpace(existing.DeviceSecret))
            {
                ProtectIdentityFile(identityPath);
                return existing;
            }
        }

        var fingerprint = BuildFingerprint();
        // The SHA-256 hex string is cut to its first 24 characters (96 bits) and lowercased. This
        // gives a 28-character id: "win-" followed by 24 hex digits.
        var deviceId = "win-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)))[..24].ToLowerInvariant();

        // The secret is 32 random bytes, which makes 64 lowercase hex characters, and it does not
        // depend on the fingerprint.
        var identity = new DeviceIdentity
        {
            DeviceId = deviceId,
            DeviceSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            HardwareFingerprint = fingerprint,
            MachineModel = Environment.MachineName,
            SerialNumber = ReadMachineGuid(),
            MacAddress = ReadMacAddress()
        };

        // The file is written first and protected afterwards, because SetAccessControl needs an
        // existing file.
        File.WriteAllText(identityPath, JsonSerializer.Serialize(identity));
        ProtectIdentityFile(identityPath);
        return identity;
    }

    private static string BuildFingerprint()
    {
        var parts = new List<string>
        {
            ReadMachineGuid(),
            Environment.MachineName,
            Environment.OSVersion.VersionString,
            Environment.ProcessorCount.ToString(),
            ReadSystemDriveIdentity()
        };

        // MACs are sorted ordinally, so the order in which adapters are enumerated does not change
        // the fingerprint or the id.
        parts.AddRange(NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(adapter => Convert.ToHexString(adapter.GetPhysicalAddress().GetAddressBytes()))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .OrderBy(value => value, StringComparer.Ordinal));

        // Blank parts, such as an unreadable machine GUID or drive, are dropped rather than
        // leaving empty fields between separators.
        return string.Join("|", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private static void ProtectIdentityFile(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var security = new FileSecurity();
            // With inheritance removed, only SYSTEM (full control) and Administrators (read) keep
            // access to the stored secret.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(
                new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
            security.AddAccessRule(
                new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.Read,
                    AccessControlType.Allow));
            new FileInfo(path).SetAccessControl(security);
        }
        catch
        {
            // Preserve enrollment flow even if ACL hardening fails.
        }
    }

    private static string ReadMachineGuid()
    {
        try
        {
            // Registry.GetValue yields null when the key or value is absent. Both that case and
            // any exception become an empty string.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString() ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static string ReadMacAddress()
    {
        // Unlike the fingerprint, this takes the first usable adapter in enumeration order,
        // without sorting.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(adapter => Convert.ToHexString(adapter.GetPhysicalAddress().GetAddressBytes()))
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    private static string ReadSystemDriveIdentity()
    {
        try
        {
            // Falls back to C:\ only when the system directory yields no root.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\");
            // Combines format, total size and volume label, for example NTFS|512000000000|System.
            return $"{drive.DriveFormat}|{drive.TotalSize}|{drive.VolumeLabel}";
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
