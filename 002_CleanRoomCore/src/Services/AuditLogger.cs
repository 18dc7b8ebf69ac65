/*
 * Keeps an audit trail as JSON lines in one current file plus one rotated predecessor at path +
 * ".1". Writes and reads share a single-slot semaphore, so appends, rotation and reads never
 * overlap within one instance. A write creates the directory, rotates at 5 MiB, reapplies a
 * restrictive Windows ACL and appends one entry per line, and it swallows every failure. Reads
 * return the newest entries across both files, oldest first.
 */
using System.Text.Json;
using CleanRoom.Core.Models;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CleanRoom.Core.Services;

public sealed class AuditLogger
{
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes. The size is checked before each append, so the file can
    /// pass this limit by one entry.
    /// </summary>
    private const long MaxFileBytes = 5 * 1024 * 1024;
    private readonly string _path;
    private readonly string _previousPath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web);

    public AuditLogger(string path)
    {
        _path = path;
        _previousPath = path + ".1";
    }

    public async Task<IReadOnlyList<AuditEntry>> ReadRecentAsync(int maxEntries = 200, CancellationToken cancellationToken = default)
    {
        var entries = new List<AuditEntry>(maxEntries);
        // Reads take the write gate, so an append or a rotation cannot run between the existence
        // check and the read.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The rotated file is read first, so entries come out in chronological order and
            // TakeLast keeps the newest.
            foreach (var filePath in new[] { _previousPath, _path })
            {
                if (!File.Exists(filePath)) continue;
                var lines = await File.ReadAllLinesAsync(filePath, cancellationToken);
                foreach (var line in lines)
                {
                    var entry = JsonSerializer.Deserialize<AuditEntry>(line, _options);
                    if (entry is not null) entries.Add(entry);
                }
            }
        }
        finally
        {
            _gate.Release();
        }

        // The limit is clamped to 1..1000: a request for 0 yields the last single entry, and a
        // request for 5000 yields at most 1000.
        return entries.TakeLast(Math.Clamp(maxEntries, 1, 1000)).ToArray();
    }

    public async Task WriteAsync(AuditEntry entry, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            // Rotation runs before the append, so the entry written after the limit is reached
            // starts the new file.
            RotateIfNeeded();
            EnsureProtectedFile();

            var json = JsonSerializer.Serialize(entry, _options) + Environment.NewLine;
            await File.AppendAllTextAsync(_path, json, cancellationToken);
        }
        catch
        {
            // Logging must never be able to crash enforcement.
        }
        finally
        {
            _gate.Release();
        }
    }

    private void RotateIfNeeded()
    {
        try
        {
            if (!File.Exists(_path)) return;
            if (new FileInfo(_path).Length < MaxFileBytes) return;
            // Only one predecessor is kept: the older .1 file is deleted before the move, which
            // caps history at roughly two files.
            if (File.Exists(_previousPath)) File.Delete(_previousPath);
            File.Move(_path, _previousPath);
        }
        catch
        {
            // A locked log file must not break enforcement.
        }
    }

    private void EnsureProtectedFile()
    {
        // Returns without change on other platforms or when the file does not exist yet.
        if (!OperatingSystem.IsWindows() || !File.Exists(_path)) return;
        try
        {
            var security = new FileSecurity();
            // Inherited entries are dropped, so only the two rules added below grant any access.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(
                new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
            // ListDirectory shares its bit with ReadData, so Administrators can read and append
            // but have no WriteData, Delete or ChangePermissions right.
            security.AddAccessRule(
                new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.ListDirectory |
                    FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes |
                    FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes |
                    FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions,
                    AccessControlType.Allow));
            new FileInfo(_path).SetAccessControl(security);
        }
        catch
        {
            // Best-effort hardening; logging continues without it.
        }
    }
}
