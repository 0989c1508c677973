/*
 * Picks the fastest server by running a caller-supplied check against all candidates at once
 * within a time budget. Candidates narrows the list to one protocol family and, where possible, to
 * non-special servers. RunAsync times the checks, and Choose turns the results, keyed by Key, into
 * a Pick, falling back to remembered choices when nothing answered. Keys are also how stored
 * manual and previous auto choices are matched back to list items.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace VpnClient;

// Выбор лучшего сервера: параллельная проверка кандидатов в пределах бюджета времени.
public static class AutoPicker
{
    public const string AutoKey = "auto";
    public const int BudgetMs = 5000;
    public const int GraceMs = 800;

    static readonly Regex Special = new(@"(\bLTE\b|мост|bridge|через\s)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public sealed record Pick(IServerItem? Item, int? Ms, bool Fallback);

    // особые серверы (LTE, мосты) в авто-выбор попадают, только если выбраны вручную или других нет
    public static bool IsSpecial(IServerItem item) => Special.IsMatch(item.Title);

    /// <summary>
    /// This is the identity string used in the results dictionary and for stored selections. The
    /// server form is lowercased, so case differences in host or SNI give the same key.
    /// </summary>
    public static string Key(IServerItem item) => item switch
    {
        AutoServerItem => AutoKey,
        ServerProfile s => $"v:{s.Uuid}@{s.Host}:{s.Port}/{s.Transport}/{s.Sni}".ToLowerInvariant(),
        AwgProfile a => "a:" + a.TunnelName,
        TgProxy t => "t:" + t.Link,
        _ => "x:" + item.Title,
    };

    // ключ старого формата (без SNI)
    public static string LegacyKey(IServerItem item)
    {
        // Non-server items have no older key format, so their key is unchanged.
        if (item is not ServerProfile s) return Key(item);
        return $"v:{s.Uuid}@{s.Host}:{s.Port}/{s.Transport}".ToLowerInvariant();
    }

    public static bool Matches(IServerItem item, string? key) =>
        key != null && (Key(item) == key || LegacyKey(item) == key);

    /// <summary>
    /// Unsupported server profiles and other item kinds never take part in auto-selection.
    /// </summary>
    static bool Usable(IServerItem i) => i is ServerProfile { Supported: true } || i is AwgProfile;

    public static List<IServerItem> Candidates(IEnumerable<IServerItem> list, bool awg, IServerItem? manual)
    {
        // The awg flag restricts candidates to one family: only AwgProfile items or only
        // ServerProfile items.
        var all = list.Where(Usable).Where(i => awg ? i is AwgProfile : i is ServerProfile).ToList();
        if (manual != null && IsSpecial(manual)) return all;
        var plain = all.Where(i => !IsSpecial(i)).ToList();
        return plain.Count > 0 ? plain : all;
    }

    public static Pick? Choose(IReadOnlyList<IServerItem> candidates, IReadOnlyDictionary<string, int> results, string? manualKey, string? lastAutoKey)
    {
        if (candidates.Count == 0) return null;
        IServerItem? best = null;
        int bestMs = int.MaxValue;
        foreach (var c in candidates)
            if (results.TryGetValue(Key(c), out var ms) && ms > 0 && ms < bestMs) { best = c; bestMs = ms; }
        if (best != null) return new Pick(best, bestMs, false);

        // никто не ответил: прежний авто-выбор, затем ручной, затем первый
        var fallback = candidates.FirstOrDefault(c => Matches(c, lastAutoKey))
                       ?? candidates.FirstOrDefault(c => Matches(c, manualKey))
                       ?? candidates[0];
        // Ms is null and Fallback is true, so the caller can tell that no check succeeded.
        return new Pick(fallback, null, true);
    }

    public static async Task<(Pick? Pick, long ElapsedMs, IReadOnlyDictionary<string, int> Results)> RunAsync(
        IReadOnlyList<IServerItem> candidates, Func<IServerItem, CancellationToken, Task<int>> check,
        string? manualKey, string? lastAutoKey, Action<IServerItem, int>? onResult = null,
        int budgetMs = BudgetMs, int graceMs = GraceMs)
    {
        var sw = Stopwatch.StartNew();
        var results = new ConcurrentDictionary<string, int>();
        using var cts = new CancellationTokenSource();
        var firstOk = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var tasks = candidates.Select(async c =>
        {
            int ms;
            // All checks share one token, which is cancelled once waiting ends. Cancelled checks
            // record nothing, and any other exception is recorded as PingService.Failed.
            try { ms = await check(c, cts.Token); }
            catch (OperationCanceledException) { return; }
            catch { ms = PingService.Failed; }
            results[Key(c)] = ms;
            onResult?.Invoke(c, ms);
            // The first positive timing ends the main wait below.
            if (ms > 0) firstOk.TrySetResult();
        }).ToList();

        var all = Task.WhenAll(tasks);
        var budget = Task.Delay(budgetMs);
        // The budget delay starts only once, so the grace wait cannot run past it. Example: a
        // first success at 300 ms waits at most until 1100 ms, while a first success at 4700 ms
        // still stops at 5000 ms.
        if (await Task.WhenAny(all, firstOk.Task, budget) == firstOk.Task)
            await Task.WhenAny(all, Task.Delay(graceMs), budget);   // после первого ответа ждём ещё немного — вдруг найдётся быстрее
        cts.Cancel();

        var elapsed = sw.ElapsedMilliseconds;
        // The copy is taken after cancelling, so checks that finish later do not change the
        // returned results.
        var snapshot = new Dictionary<string, int>(results);
        return (Choose(candidates, snapshot, manualKey, lastAutoKey), elapsed, snapshot);
    }

    public static string Label(IServerItem? pick, int? ms, bool checking)
    {
        if (checking) return "Проверяю серверы…";
        if (pick == null) return "Выберет сервер с лучшей проверкой";
        return ms is int v ? $"Авто → {pick.Title}, {v} мс" : "Авто → " + pick.Title;
    }
}
