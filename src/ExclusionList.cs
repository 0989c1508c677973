using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace VpnClient;

/// <summary>
/// Единый список исключённых из VPN объектов — и
/// приложения, и домены. Домены — часть ТОГО ЖЕ списка.
/// </summary>
public sealed class ExclusionList
{
    /// <summary>
    /// JSON keys are the snake_case names given here, so renaming a property keeps the stored file
    /// readable.
    /// </summary>
    [JsonPropertyName("windows_apps")]
    public List<WindowsApp> WindowsApps { get; set; } = [];
    /// <summary>
    /// Created empty so a new list never holds a null domains section.
    /// </summary>
    [JsonPropertyName("domains_direct")]
    public DomainsDirect DomainsDirect { get; set; } = new();
}

public sealed class WindowsApp
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("exe")] public string Exe { get; set; } = "";
    [JsonPropertyName("verified")] public bool Verified { get; set; }
}

public sealed class DomainsDirect
{
    [JsonPropertyName("suffix")] public List<string> Suffix { get; set; } = [];
}
