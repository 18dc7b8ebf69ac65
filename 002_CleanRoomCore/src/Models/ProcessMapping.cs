/*
 * Links one Android package name to Windows process names and executable paths; both lists start
 * empty.
 */
using System.Collections.Generic;

namespace CleanRoom.Core.Models;

public sealed class ProcessMapping
{
    public string AndroidPackageName { get; set; } = string.Empty;
    public List<string> WindowsProcessNames { get; set; } = new();
    public List<string> WindowsExecutablePaths { get; set; } = new();
}
