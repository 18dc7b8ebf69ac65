using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CleanRoom.Core.Models;
using CleanRoom.Core.Services;

namespace CleanRoom.Service;

/// <summary>settings.json 的读写：完整性校验、.bak 备份恢复与串行化的读改写。</summary>
public sealed class JsonSettingsStore
{
    internal static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CleanRoom", "settings.json");

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    // Reads take the gate too, so a load never sees a half-written file and "recovers" an older backup.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AuditLogger? _audit;

    public void RegisterRecoveryAudit(AuditLogger audit) => _audit = audit;

    public async Task<AppSettings> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await LoadCoreAsync(path, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(string path, AppSettings settings, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await SaveCoreAsync(path, settings, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AppSettings> UpdateAsync(string path, Action<AppSettings> change, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var settings = await LoadCoreAsync(path, cancellationToken);
            change(settings);
            await SaveCoreAsync(path, settings, cancellationToken);
            return settings;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<AppSettings> LoadCoreAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return new AppSettings();
        }

        var settings = await TryReadAsync(path, cancellationToken);
        if (settings is not null)
        {
            return settings;
        }

        var backup = await TryReadAsync(path + ".bak", cancellationToken)
            ?? throw new InvalidDataException("设置文件及其备份均已损坏");
        await SaveCoreAsync(path, backup, cancellationToken);
        if (_audit is not null)
        {
            await _audit.WriteAsync(new AuditEntry(DateTimeOffset.Now, "service", "settings_recovered", path, "已从 settings.json.bak 恢复"), cancellationToken);
        }

        return backup;
    }

    private static async Task<AppSettings?> TryReadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(await File.ReadAllTextAsync(path, cancellationToken), Options);
            if (settings is null)
            {
                return null;
            }

            var stored = settings.SettingsIntegrity;
            return string.Equals(ComputeIntegrity(settings), stored, StringComparison.OrdinalIgnoreCase) ? settings : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static async Task SaveCoreAsync(string path, AppSettings settings, CancellationToken cancellationToken)
    {
        settings.SettingsIntegrity = ComputeIntegrity(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(settings, Options), cancellationToken);
        File.Copy(path, path + ".bak", overwrite: true);
    }

    /// <summary>Hash of the JSON with the integrity field empty; the field is left empty afterwards.</summary>
    private static string ComputeIntegrity(AppSettings settings)
    {
        settings.SettingsIntegrity = string.Empty;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(settings, Options))));
    }
}
