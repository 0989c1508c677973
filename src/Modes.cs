namespace VpnClient;

/// <summary>Какой трафик идёт через туннель.</summary>
public enum TunnelMode { ExceptRussia, OnlySelected }

/// <summary>Вкладка протокола; All — вкладка «Все».</summary>
public enum VpnProtocol { Vless, AmneziaWg, Telegram, All }

/// <summary>Что делать с прокси Windows при подключении через Xray.</summary>
public enum SystemProxyMode { Unchanged, Set, Pac, Clear }
