namespace VpnClient;

/// <summary>
/// Бесплатные узлы, выведенные из работы: общий список на сервере может ещё содержать их ссылки,
/// а клиент их больше не показывает.
/// </summary>
public static class RetiredNodes
{
    static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "free-1.vpn-site.example",
        "free-2.vpn-site.example",
        "free-nl.vpn-site.example",
    };

    public static bool IsRetired(ServerProfile server) => Hosts.Contains(server.Host.Trim().TrimEnd('.'));
}
