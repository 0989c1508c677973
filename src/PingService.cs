/*
 * Measures latency to servers and keeps the latest results in a process-wide cache keyed by
 * lowercased host and port. MeasureAllAsync runs up to eight probes at once. It uses
 * CheckForListAsync for ServerProfile items and MeasureAsync for all other items, stores each
 * value, then calls onUpdated. MeasureAsync times TCP connects, and MeasureIcmpAsync pings instead
 * when the port is 0. Both probes are pinned to the adapter found by FindPhysicalAdapter, which
 * skips adapters that are named like tunnels or virtual adapters. Text and BrushFor turn a cached
 * value into a label and a colour: values of 0 or more are milliseconds, -1 means no answer, and
 * the two constants mark special states.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace VpnClient
{
  public static class PingService
  {
    /// <summary>
    /// These sentinels sit beside -1. NotMeasured means no probe could be made, for example because
    /// no suitable adapter or route was found; Failed is shown with a "not working" label.
    /// </summary>
    public const int NotMeasured = -2;
    public const int Failed = -3;
    /// <summary>
    /// At IP level, option 31 is the Windows IP_UNICAST_IF option, which takes an interface index
    /// in network byte order.
    /// </summary>
    private const SocketOptionName IpUnicastIf = (SocketOptionName)31;

    private static readonly ConcurrentDictionary<string, int> Results = new();
    private static readonly Brush Good = Frozen("#34D399");
    private static readonly Brush Medium = Frozen("#FBBF24");
    private static readonly Brush Bad = Frozen("#F87171");
    private static readonly Brush None = Frozen("#A1A1AA");

    [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface", ExactSpelling = true)]
    private static extern uint GetBestInterface(uint destination, out uint interfaceIndex);

    /// <summary>
    /// The host is lowercased, so hosts that differ only in case share one cache entry.
    /// </summary>
    private static string Key(string host, int port) => $"{host.ToLowerInvariant()}:{port}";

    public static void Set(string host, int port, int value)
    {
      Results[Key(host, port)] = value;
    }

    public static int? Cached(string host, int port)
    {
      if (!Results.TryGetValue(Key(host, port), out int value)) return null;
      return value;
    }

    public static string Text(string host, int port)
    {
      int? value = Cached(host, port);
      // -1 and any other negative value except the two constants fall through to "нет ответа"; a
      // host that has never been measured gives an empty string.
      return value switch
      {
        null => "",
        >= 0 => $"{value} мс",
        Failed => "не работает",
        NotMeasured => "—",
        _ => "нет ответа"
      };
    }

    public static Brush BrushFor(string host, int port)
    {
      int? value = Cached(host, port);
      // Under 120 ms is green, 120 to 299 is amber, and 300 or more is red. Every negative value
      // except NotMeasured is red, including Failed and -1. For example, 150 gives Medium.
      return value switch
      {
        null => None,
        NotMeasured => None,
        < 0 => Bad,
        < 120 => Good,
        < 300 => Medium,
        _ => Bad
      };
    }

    private static Brush Frozen(string hex)
    {
      SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(hex));
      // Frozen brushes are read-only and can be shared from static fields across threads.
      brush.Freeze();
      return brush;
    }

    public static async Task MeasureAllAsync(IEnumerable<IServerItem> items, Action<IServerItem> onUpdated, CancellationToken ct)
    {
      using SemaphoreSlim gate = new(8);
      // Items without a PingEndpoint are skipped, so whatever is cached for them stays unchanged.
      await Task.WhenAll(items.Where(i => i.PingEndpoint.HasValue).Select(async item =>
      {
        // A cancellation while waiting happens outside the try, so no Release runs for a slot that
        // was never taken, and the exception surfaces through WhenAll. A cancellation after the
        // slot is taken is swallowed for that item.
        await gate.WaitAsync(ct);
        try
        {
          (string host, int port) = item.PingEndpoint!.Value;
          string key = Key(host, port);
          int value;
          if (item is ServerProfile profile)
            value = (await CheckForListAsync(profile, ct)).Item2;
          else
            value = await MeasureAsync(host, port, ct);
          // For profiles, the cache stores the second value from CheckForListAsync, which is
          // either the TCP time or the real delay.
          Results[key] = value;
          onUpdated(item);
        }
        catch (OperationCanceledException) { }
        finally
        {
          gate.Release();
        }
      }).ToList());
    }

    /// <summary>
    /// Starts the TCP probe first so it runs alongside the real-delay check, then returns (real,
    /// display). A real value of 0 or less becomes both values, and the TCP task is not awaited.
    /// Otherwise a positive TCP time is preferred. For example, real 180 with TCP 42 gives (180,
    /// 42), while real 180 with TCP -1 or NotMeasured gives (180, 180).
    /// </summary>
    public static async Task<(int, int)> CheckForListAsync(ServerProfile sp, CancellationToken ct)
    {
      Task<int> tcp = MeasureAsync(sp.Host, sp.Port, ct);
      int real = await RealDelay.CheckAsync(sp, ct, 4000);
      if (real <= 0) return (real, real);
      int tcpValue;
      try
      {
        tcpValue = await tcp;
      }
      catch
      {
        // Any exception from the TCP probe, including cancellation, is treated as -1, so the real
        // delay is shown instead.
        tcpValue = -1;
      }
      return (real, tcpValue > 0 ? tcpValue : real);
    }

    public static (IPAddress, int)? FindPhysicalAdapter()
    {
      try
      {
        // Picks the first adapter that passes every check: it is up, is not PPP, loopback or
        // tunnel, is not named like a virtual adapter, and has a non-zero IPv4 gateway. It returns
        // that adapter's first IPv4 address and its IPv4 interface index. Any exception gives
        // null, the same result as finding no adapter.
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
          if (adapter.OperationalStatus != OperationalStatus.Up) continue;
          if (adapter.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
          if (IsVirtualName(adapter.Name) || IsVirtualName(adapter.Description)) continue;
          IPInterfaceProperties properties = adapter.GetIPProperties();
          if (!properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))) continue;
          IPAddress? address = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
          IPv4InterfaceProperties? ipv4 = properties.GetIPv4Properties();
          // An adapter that passes all the checks but has no IPv4 address is skipped, and the
          // search goes on.
          if (address != null && ipv4 != null) return (address, ipv4.Index);
        }
      }
      catch { }
      return null;
    }

    /// <summary>
    /// Matching is a case-insensitive substring test, so the broad "VPN" and "Virtual" entries
    /// already cover names such as "OpenVPN" or "Hyper-V Virtual Ethernet Adapter".
    /// </summary>
    private static bool IsVirtualName(string s) =>
      s.Contains("wintun", StringComparison.OrdinalIgnoreCase)
      || s.Contains("sing-tun", StringComparison.OrdinalIgnoreCase)
      || s.Contains("wireguard", StringComparison.OrdinalIgnoreCase)
      || s.Contains("amnezia", StringComparison.OrdinalIgnoreCase)
      || s.Contains("garvebex", StringComparison.OrdinalIgnoreCase)
      || s.Contains("TAP-Windows", StringComparison.OrdinalIgnoreCase)
      || s.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase)
      || s.Contains("VPN", StringComparison.OrdinalIgnoreCase)
      || s.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
      || s.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)
      || s.Contains("VMware", StringComparison.OrdinalIgnoreCase)
      || s.Contains("Loopback", StringComparison.OrdinalIgnoreCase);

    private static async Task<int> MeasureIcmpAsync(string host, CancellationToken ct)
    {
      (IPAddress, int)? nic = FindPhysicalAdapter();
      if (!nic.HasValue) return NotMeasured;
      try
      {
        IPAddress? target = IPAddress.TryParse(host, out IPAddress? parsed)
          ? parsed
          : (await Dns.GetHostAddressesAsync(host, ct)).FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork);
        if (target == null || target.AddressFamily != AddressFamily.InterNetwork) return NotMeasured;
        // Reinterprets the four network-order address bytes as the DWORD that GetBestInterface
        // takes.
        uint destination = BitConverter.ToUInt32(target.GetAddressBytes());
        // The route is checked before and after each ping. If Windows would send the packet
        // through any other interface, the probe gives NotMeasured instead of reporting another
        // path's latency.
        bool RoutedThroughAdapter() => GetBestInterface(destination, out uint index) == 0u && (int)index == nic.Value.Item2;
        int best = int.MaxValue;
        using Ping ping = new();
        for (int i = 0; i < 2; i++)
        {
          if (!RoutedThroughAdapter()) return NotMeasured;
          PingReply reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(2500), Array.Empty<byte>(), null, ct);
          if (!RoutedThroughAdapter()) return NotMeasured;
          if (reply.Status == IPStatus.Success)
            best = Math.Min(best, (int)Math.Max(1L, reply.RoundtripTime));
        }
        return best == int.MaxValue ? -1 : best;
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested)
      {
        throw;
      }
      catch (PingException)
      {
        return NotMeasured;
      }
      catch (SocketException)
      {
        return NotMeasured;
      }
    }

    public static async Task<int> MeasureAsync(string host, int port, CancellationToken ct)
    {
      // Port 0 selects an ICMP ping instead of a TCP connect.
      if (port == 0) return await MeasureIcmpAsync(host, ct);
      (IPAddress, int)? nic = FindPhysicalAdapter();
      if (!nic.HasValue) return NotMeasured;
      IPAddress? target;
      try
      {
        target = IPAddress.TryParse(host, out IPAddress? parsed)
          ? parsed
          : (await Dns.GetHostAddressesAsync(host, ct)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch
      {
        // A DNS failure is reported as -1 (no answer), unlike a missing adapter, which gives
        // NotMeasured.
        return -1;
      }
      if (target == null || target.AddressFamily != AddressFamily.InterNetwork) return -1;
      int best = -1;
      // Makes two connect attempts, each with a 2500 ms timeout linked to ct. The smaller time
      // wins, so 35 and 28 give 28, and the result stays -1 if both attempts fail.
      for (int attempt = 0; attempt < 2; attempt++)
      {
        ct.ThrowIfCancellationRequested();
        try
        {
          using Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
          // The socket is pinned to the adapter twice: by IP_UNICAST_IF with its index, and by
          // binding to its address on an ephemeral port.
          socket.SetSocketOption(SocketOptionLevel.IP, IpUnicastIf, IPAddress.HostToNetworkOrder(nic.Value.Item2));
          socket.Bind(new IPEndPoint(nic.Value.Item1, 0));
          Stopwatch sw = Stopwatch.StartNew();
          using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
          timeout.CancelAfter(2500);
          await socket.ConnectAsync(new IPEndPoint(target, port), timeout.Token);
          sw.Stop();
          int elapsed = (int)Math.Max(1L, sw.ElapsedMilliseconds);
          if (best < 0 || elapsed < best) best = elapsed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
          throw;
        }
        catch { }
      }
      return best;
    }
  }
}
