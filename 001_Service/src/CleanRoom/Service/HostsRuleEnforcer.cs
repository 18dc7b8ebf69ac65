using CleanRoom.Core.Models;

namespace CleanRoom.Service;

/// <summary>把非信任域名规则写入系统 hosts 文件中 CleanRoom 专属的一段。</summary>
public sealed class HostsRuleEnforcer
{
    private const string BeginMarker = "# CleanRoom begin";
    private const string EndMarker = "# CleanRoom end";
    private string? _lastDomains;

    public void Apply(IReadOnlyList<NetworkRule> rules)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // As in the browser policy, any trust domain selects allowlist mode, which hosts lines cannot express.
        var trust = rules.Any(rule => rule.IsTrust && rule.IsDomain && BrowserPolicyEnforcer.NormalizeDomain(rule.Url) is not null);
        var domains = trust
            ? []
            : rules.Where(rule => !rule.IsTrust && rule.IsDomain)
                .Select(rule => BrowserPolicyEnforcer.NormalizeDomain(rule.Url))
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        Write(domains);
    }

    public void Clear()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        _lastDomains = null;
        Write([]);
    }

    internal static string ReplaceBlock(string hosts, IReadOnlyCollection<string> domains)
    {
        var newline = hosts.Contains("\r\n") || hosts.Length == 0 ? "\r\n" : "\n";
        var kept = new List<string>();
        var inside = false;
        foreach (var line in hosts.Split(newline))
        {
            if (line.Trim() == BeginMarker || line.Trim() == EndMarker)
            {
                inside = line.Trim() == BeginMarker;
                continue;
            }

            if (!inside)
            {
                kept.Add(line);
            }
        }

        var text = string.Join(newline, kept);
        if (domains.Count == 0)
        {
            return text;
        }

        if (text.Length > 0 && !text.EndsWith(newline, StringComparison.Ordinal))
        {
            text += newline;
        }

        return text + string.Join(newline, [BeginMarker, .. domains.Select(domain => "0.0.0.0 " + domain), EndMarker]) + newline;
    }

    private void Write(IReadOnlyCollection<string> domains)
    {
        var key = string.Join(",", domains);
        if (key == _lastDomains)
        {
            return;
        }

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "drivers", "etc", "hosts");
        try
        {
            var current = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            var updated = ReplaceBlock(current, domains);
            if (updated != current)
            {
                File.WriteAllText(path, updated);
            }

            _lastDomains = key;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Retried on the next pass, as the key stays unchanged.
        }
    }
}
