using System.Text.Json;

namespace CleanRoom.Service;

/// <summary>限时应用当天的本地使用秒数，持久化到 limited-usage.json。</summary>
public sealed class LimitedUsageStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CleanRoom", "limited-usage.json");
    private readonly object _gate = new();
    private UsageDay? _day;

    public void Add(string packageName, long seconds)
    {
        lock (_gate)
        {
            var day = Today();
            day.Seconds[packageName] = day.Seconds.GetValueOrDefault(packageName) + seconds;
            Save(day);
        }
    }

    public long GetSeconds(string packageName)
    {
        lock (_gate)
        {
            return Today().Seconds.GetValueOrDefault(packageName);
        }
    }

    public void Reset(string packageName)
    {
        lock (_gate)
        {
            var day = Today();
            if (day.Seconds.Remove(packageName))
            {
                Save(day);
            }
        }
    }

    private UsageDay Today()
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (_day is null)
        {
            try
            {
                var stored = JsonSerializer.Deserialize<UsageDay>(File.ReadAllText(_path));
                _day = stored is null ? null : new UsageDay { Date = stored.Date, Seconds = new(stored.Seconds, StringComparer.OrdinalIgnoreCase) };
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
            }
        }

        if (_day?.Date != today)
        {
            _day = new UsageDay { Date = today };
        }

        return _day;
    }

    private void Save(UsageDay day)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(day));
    }

    private sealed class UsageDay
    {
        public string Date { get; set; } = string.Empty;
        public Dictionary<string, long> Seconds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
