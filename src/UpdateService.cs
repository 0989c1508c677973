/*
 * Checks a JSON manifest for a newer Windows installer, downloads it into a freshly created
 * access-restricted directory, and checks its size, MZ header, SHA-256 and Authenticode signature
 * before it may run. CheckAsync fetches the manifest from each source in turn and hands it to
 * ParseLatest, which yields an UpdateInfo only for a strictly newer version with a well-formed URL
 * and hash. DownloadAsync then streams the file, reopens it read-only and, once it passes the
 * checks, keeps that open stream with its path and hash under Gate. StartInstall needs a prior
 * successful DownloadAsync for the same path: it repeats the checks on the kept stream and
 * launches the installer through cmd, which restarts this program afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VpnClient;

public static class UpdateService
{
    /// <summary>
    /// Manifest sources in the order CheckAsync tries them; the second is used only when the first
    /// fails to deliver a readable manifest.
    /// </summary>
    public static readonly string[] LatestUrls =
        { "https://updates.example/app/latest.json", "https://mirror.example/app/latest.json" };
    public const string LatestUrl = "https://updates.example/app/latest.json";
    /// <summary>
    /// Raw text of the last manifest read, stored even when ParseLatest rejects it; volatile so
    /// other threads see the latest reference.
    /// </summary>
    public static volatile string? LastManifest;
    /// <summary>
    /// 300 MiB, that is 314,572,800 bytes; caps the manifest size field, the download and the file
    /// checked before install.
    /// </summary>
    private const long MaxInstallerBytes = 300L * 1024 * 1024;
    private static readonly string[] AllowedHosts = { "mirror.example", "updates.example", "www.updates.example", "www.mirror.example" };
    /// <summary>
    /// Accepts only a bare file name with three dot-separated numbers before .exe; a fourth number
    /// or any directory part fails.
    /// </summary>
    private static readonly Regex InstallerName = new(@"^VelroVia-Setup-\d+\.\d+\.\d+\.exe$", RegexOptions.Compiled);
    private static readonly Regex Hex64 = new(@"^[0-9a-fA-F]{64}$", RegexOptions.Compiled);
    // SHA-256 сертификата издателя кода, по одному в строке. Пока пусто — издатель
    // не закреплён.
    private static readonly string[] TrustedSignerSha256 = Array.Empty<string>();
    /// <summary>
    /// Shared by CreatePrivateDirectory for new directories and by CleanupOldDownloads as its
    /// search pattern.
    /// </summary>
    private const string DirPrefix = "VelroVia-upd-";
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    /// <summary>
    /// Guards the three fields below, which are always set together and cleared together.
    /// </summary>
    private static readonly object Gate = new();
    private static FileStream? _verifiedHandle;
    private static string? _verifiedPath;
    private static string? _verifiedSha;

    /// <summary>
    /// Redirects are off, so a 3xx answer counts as a failure: the manifest source is skipped and
    /// the installer download throws.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(15)
    };

    static UpdateService()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("VelroVia-Updater/1.0");
    }

    public static Version CurrentVersion
    {
        get
        {
            var v = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
            // Build is -1 when the assembly version has only two parts, so 2.3 becomes 2.3.0 for
            // comparison with the manifest.
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    public static UpdateInfo? ParseLatest(string json, Version current)
    {
        try
        {
            // 64 KiB bound matches the read limit in CheckAsync; empty input yields null rather
            // than a parse exception.
            if (string.IsNullOrWhiteSpace(json) || json.Length > 64 * 1024)
                return null;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("windows", out var win)) return null;
            // Missing or non-string properties become "", which then fails the version, hash or
            // URL checks below.
            string S(string name) => win.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
            var version = S("version");
            var url = S("url");
            var sha = S("sha256");
            var notes = S("notes");
            // Only a literal JSON true sets mandatory; "true" as a string or 1 leaves it false.
            bool mandatory = win.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True;
            // Size stays 0 when absent, meaning unknown; a present size that is not a positive
            // whole number up to the cap rejects the whole manifest.
            long size = 0;
            if (win.TryGetProperty("size", out var sz) &&
                (sz.ValueKind != JsonValueKind.Number ||
                 !sz.TryGetInt64(out size) || size <= 0 || size > MaxInstallerBytes))
                return null;
            // Only strictly newer versions pass: with current 1.4.0, "1.4.0" gives null and
            // "1.5.0" continues.
            if (!Version.TryParse(version, out var latest) || latest <= current)
                return null;
            if (!Hex64.IsMatch(sha)) return null;
            if (!IsAllowedInstallerUrl(url, out _)) return null;
            // Notes are cut to their first 600 characters rather than rejected.
            if (notes.Length > 600) notes = notes[..600];
            // The hash is lowercased here so later comparisons and VerifyFile see one form.
            return new UpdateInfo(version, url, sha.ToLowerInvariant(), notes, mandatory, size);
        }
        catch
        {
            // Any malformed JSON or unexpected value kind ends as null, the same result as "no
            // update".
            return null;
        }
    }

    private static bool IsAllowedInstallerUrl(string url, out Uri? uri)
    {
        uri = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        // Default port means 443 for https, so an explicit other port is refused.
        if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort) return false;
        if (!AllowedHosts.Contains(u.Host.ToLowerInvariant())) return false;
        if (!string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query) ||
            !string.IsNullOrEmpty(u.Fragment)) return false;
        var name = Path.GetFileName(u.AbsolutePath);
        // The path must be exactly /app/ plus the file name: /app/sub/name.exe or /other/name.exe
        // fail even when the name matches.
        if (!InstallerName.IsMatch(name) || u.AbsolutePath != "/app/" + name) return false;
        // Uri is handed out only after every check passed, so callers can rely on src being set
        // when true is returned.
        uri = u;
        return true;
    }

    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        foreach (var url in LatestUrls)
        {
            try
            {
                using var response = await Http.GetAsync(url,
                    HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode) continue;
                // A declared length above 64 KiB skips this source before any body is read; an
                // absent length is bounded by the read below instead.
                if (response.Content.Headers.ContentLength is > 64 * 1024) continue;
                if (response.Content.Headers.ContentType?.MediaType
                    is { } mime && !mime.Contains("json", StringComparison.OrdinalIgnoreCase)) continue;
                await using var src = await response.Content.ReadAsStreamAsync(ct);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // With ResponseHeadersRead the client timeout covers only the headers, so this
                // linked token bounds the body read as well.
                cts.CancelAfter(Http.Timeout);
                // One byte more than 64 KiB: filling the whole buffer proves the body is too
                // large, and the source is skipped.
                var buf = new byte[65537];
                var n = await src.ReadAtLeastAsync(buf, buf.Length, throwOnEndOfStream: false, cts.Token);
                if (n == buf.Length) continue;
                // A leading byte order mark is removed so JsonDocument.Parse accepts the text.
                var json = System.Text.Encoding.UTF8.GetString(buf, 0, n).TrimStart('\uFEFF');
                LastManifest = json;
                // The first manifest read decides the result; a null from ParseLatest does not
                // fall through to the next source.
                return ParseLatest(json, CurrentVersion);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested by the caller propagates; timeouts and other errors
                // move on to the next source.
                throw;
            }
            catch
            {
                // следующий источник манифеста (резервный домен)
            }
        }
        return null;
    }

    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress,
        CancellationToken ct = default)
    {
        // The info is checked again here because an UpdateInfo need not have come from
        // ParseLatest.
        if (!IsAllowedInstallerUrl(info.Url, out var src) || !Hex64.IsMatch(info.Sha256) ||
            info.Size < 0 || info.Size > MaxInstallerBytes)
            throw new InvalidOperationException("Адрес или контрольная сумма обновления не прошли проверку");

        // Closing the previously kept stream first lets cleanup delete its directory and makes
        // StartInstall refuse until this download passes.
        ReleaseVerified();
        CleanupOldDownloads();
        var dir = CreatePrivateDirectory();
        // The file name comes from the URL path, already restricted to the installer pattern, so
        // it cannot leave dir.
        var target = Path.Combine(dir, Path.GetFileName(src!.AbsolutePath));
        try
        {
            using (var response = await Http.GetAsync(src, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                // Only 200 is accepted; partial or redirected responses throw.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new InvalidOperationException($"Сервер обновлений ответил {(int)response.StatusCode}");
                var total = response.Content.Headers.ContentLength ?? 0;
                // A declared length must equal the manifest size when both are known; a size of 0
                // means unknown and skips this test.
                if (total > MaxInstallerBytes || (info.Size > 0 && total > 0 && total != info.Size))
                    throw new InvalidOperationException("Размер файла обновления не совпадает с ожидаемым");
                // The byte limit is the expected size when known, otherwise the global cap.
                long max = info.Size > 0 ? info.Size : MaxInstallerBytes;
                // With no declared length the manifest size drives progress; with neither, no
                // progress is reported until the final 1.0.
                if (total <= 0 && info.Size > 0) total = info.Size;

                await using var body = await response.Content.ReadAsStreamAsync(ct);
                // CreateNew fails if the file exists, and FileShare.None keeps others from opening
                // it while it is written.
                await using (var fs = new FileStream(target, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 80 * 1024, FileOptions.Asynchronous))
                {
                    var buf = new byte[80 * 1024];
                    long got = 0;
                    int read;
                    while ((read = await body.ReadAsync(buf, ct)) > 0)
                    {
                        got += read;
                        if (got > max)
                            throw new InvalidOperationException("Файл обновления больше ожидаемого");
                        await fs.WriteAsync(buf.AsMemory(0, read), ct);
                        // Example: 40 MiB received of 80 MiB gives 0.5; Math.Min keeps the value
                        // at or below 1.
                        if (total > 0) progress?.Report(Math.Min(1.0, (double)got / total));
                    }
                    if (info.Size > 0 && got != info.Size)
                        throw new InvalidOperationException("Файл обновления скачан не полностью");
                    if (got == 0)
                        throw new InvalidOperationException("Файл обновления пуст");
                }
            }
            // Reopened read-only with read sharing so the file can be read by others but not
            // changed while this handle lives.
            var installer = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // Hashing and signature checks run on the thread pool; cancellation only prevents
                // the start, not a check already running.
                await Task.Run(() => VerifyInstaller(installer, target, info.Sha256), ct);
                lock (Gate)
                {
                    // The open stream is handed over to the shared state, which now owns it;
                    // ReleaseVerified disposes it later.
                    _verifiedHandle = installer;
                    _verifiedPath = target;
                    _verifiedSha = info.Sha256;
                }
            }
            catch
            {
                // On a failed check the stream is closed before the directory delete, which could
                // not remove an open file.
                installer.Dispose();
                throw;
            }
            progress?.Report(1.0);
            return target;
        }
        catch
        {
            // Any failure, including cancellation, removes the whole new directory so no unchecked
            // file remains.
            TryDeleteDirectory(dir);
            throw;
        }
    }

    public static void StartInstall(string installerPath)
    {
        // Запускается та же проверенная копия: её дескриптор с FileShare.Read
        // остаётся открытым, поэтому файл нельзя подменить.
        lock (Gate)
        {
            // Requires a prior successful DownloadAsync and compares full paths
            // case-insensitively, so a relative path to the same file is accepted.
            if (_verifiedHandle is null || _verifiedPath is null || _verifiedSha is null ||
                !string.Equals(Path.GetFullPath(installerPath), _verifiedPath,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Обновление не проверено: скачайте его заново");
            // The kept stream is checked again right before launch; the lock keeps ReleaseVerified
            // from closing it meanwhile.
            VerifyInstaller(_verifiedHandle, _verifiedPath, _verifiedSha);
            var exe = Environment.ProcessPath ?? "";
            // Quotes are refused because both paths are embedded in quotes inside the cmd command
            // line.
            if (exe.Contains('"') || _verifiedPath.Contains('"'))
                throw new InvalidOperationException("Недопустимый путь");
            // cmd /c runs the installer silently and then, after it exits, starts this program
            // again; /d skips cmd AutoRun commands.
            var args = $"/d /c \"\"{_verifiedPath}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART & start \"\" \"{exe}\"\"";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(_verifiedPath)!
            });
        }
    }

    private static void VerifyInstaller(FileStream fs, string path, string expectedSha)
    {
        // More than 2 bytes are needed for the MZ header read; the cap matches the download limit.
        if (fs.Length <= 2 || fs.Length > MaxInstallerBytes)
            throw new InvalidOperationException("Недопустимый размер файла обновления");
        // Each step rewinds the stream because it is shared with the signature check and later
        // launches.
        fs.Position = 0;
        var mz = new byte[2];
        fs.ReadExactly(mz);
        if (mz[0] != (byte)'M' || mz[1] != (byte)'Z')
            throw new InvalidOperationException("Файл обновления не является программой Windows");
        fs.Position = 0;
        var actual = SHA256.HashData(fs);
        fs.Position = 0;
        // Constant-time comparison of raw bytes; the expected hex is decoded here, so either
        // letter case matches.
        if (!CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(expectedSha)))
            throw new InvalidOperationException("Контрольная сумма не совпала: обновление не установлено");
        // The signature is checked last, only for files whose hash already matched.
        VerifySignature(fs, path);
    }

    internal static void VerifyFile(string path, string sha256)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Opens its own stream, closed on return, and normalizes the path and hash the same way
        // DownloadAsync stores them.
        VerifyInstaller(fs, Path.GetFullPath(path), sha256.ToLowerInvariant());
    }

    /// <summary>Проверка Authenticode-подписи по дескриптору проверенной копии;
    /// при закреплённых издателях дополнительно сверяется SHA-256 сертификата.</summary>
    private static void VerifySignature(FileStream fs, string path)
    {
        var result = Authenticode.Verify(fs.SafeFileHandle, path);
        if (TrustedSignerSha256.Length == 0)
        {
            // Издатель не закреплён: неподписанный установщик допускается,
            // недействительная подпись — отказ.
            if (result == 0 || result == TRUST_E_NOSIGNATURE) return;
            throw new InvalidOperationException(
                $"Подпись установщика недействительна (0x{result:X8}): обновление не установлено");
        }
        // With pinned signers, any non-zero WinVerifyTrust result, unsigned included, is a
        // refusal.
        if (result != 0)
            throw new InvalidOperationException(
                $"Установщик не подписан или подпись недействительна (0x{result:X8}): обновление не установлено");
        string thumb;
        try
        {
            // The signer certificate is read from the file by path, after the signature on the
            // open handle was accepted.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            thumb = Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256));
        }
        catch
        {
            throw new InvalidOperationException("Не удалось прочитать сертификат подписи установщика");
        }
        // Pinned entries may contain colons and surrounding spaces; these are removed before a
        // case-insensitive match with the certificate hash.
        if (!TrustedSignerSha256.Any(t => string.Equals(t.Replace(":", "").Trim(), thumb,
                StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Установщик подписан неизвестным издателем: обновление не установлено");
    }

    /// <summary>
    /// Calls WinVerifyTrust on an already open file handle so the check applies to the same file
    /// content that was hashed.
    /// </summary>
    private static class Authenticode
    {
        /// <summary>
        /// Field order and sizes must mirror the native structure; nint keeps pointer fields right
        /// on both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public nint pcwszFilePath;
            public nint hFile;
            public nint pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public nint pPolicyCallbackData;
            public nint pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public nint pFile;
            public uint dwStateAction;
            public nint hWVTStateData;
            public nint pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public nint pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WinTrustData data);

        private static readonly Guid GenericVerifyV2 =
            new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        public static int Verify(Microsoft.Win32.SafeHandles.SafeFileHandle handle, string path)
        {
            var pathPtr = Marshal.StringToHGlobalUni(path);
            nint filePtr = 0;
            var addRef = false;
            try
            {
                // The added reference keeps the handle from being closed while native code uses
                // its raw value.
                handle.DangerousAddRef(ref addRef);
                var fileInfo = new WinTrustFileInfo
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                    pcwszFilePath = pathPtr,
                    hFile = handle.DangerousGetHandle()
                };
                // The native call needs the file info in unmanaged memory, so the struct is copied
                // there and freed in finally.
                filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
                Marshal.StructureToPtr(fileInfo, filePtr, false);
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = 2, // без UI
                    // Отзыв не проверяется: возможна работа офлайн.
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = filePtr,
                    dwStateAction = 1 // WTD_STATEACTION_VERIFY
                };
                var action = GenericVerifyV2;
                // The first result is the one returned; the second call with the close action only
                // releases state kept by the first.
                var result = WinVerifyTrust(new nint(-1), ref action, ref data);
                data.dwStateAction = 2; // WTD_STATEACTION_CLOSE
                WinVerifyTrust(new nint(-1), ref action, ref data);
                return result;
            }
            finally
            {
                // Frees the unmanaged memory and releases the handle reference even when a call
                // throws.
                if (filePtr != 0) Marshal.FreeHGlobal(filePtr);
                Marshal.FreeHGlobal(pathPtr);
                if (addRef) handle.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Called before a new download so the shared state never points at an earlier file.
    /// </summary>
    private static void ReleaseVerified()
    {
        lock (Gate)
        {
            _verifiedHandle?.Dispose();
            _verifiedHandle = null;
            _verifiedPath = null;
            _verifiedSha = null;
        }
    }

    /// <summary>Корень загрузки: для повышенного процесса — ProgramData,
    /// иначе TEMP текущего пользователя.</summary>
    private static string DownloadRoot => SingBoxRunner.IsElevated
        ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
        : Path.GetTempPath();

    /// <summary>
    /// Creates a uniquely named directory that only SYSTEM, Administrators and, for a non-elevated
    /// process, the current user can access.
    /// </summary>
    private static string CreatePrivateDirectory()
    {
        var elevated = SingBoxRunner.IsElevated;
        DirectorySecurity MakeSecurity(bool withOwner)
        {
            var sec = new DirectorySecurity();
            // Protection drops all inherited entries, so only the rules added below apply.
            sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var principals = new List<SecurityIdentifier>
            {
                new(WellKnownSidType.LocalSystemSid, null),
                admins
            };
            if (!elevated)
            {
                var user = WindowsIdentity.GetCurrent().User;
                if (user != null) principals.Add(user);
            }
            foreach (var principal in principals)
                sec.AddAccessRule(new FileSystemAccessRule(principal, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            // Для повышенного процесса владельцем становятся администраторы.
            if (withOwner && elevated)
                sec.SetOwner(admins);
            return sec;
        }
        // The GUID in "N" form is 32 hex digits, making a name clash with an existing entry
        // unlikely.
        var dir = Path.Combine(DownloadRoot, DirPrefix + Guid.NewGuid().ToString("N"));
        if (Directory.Exists(dir) || File.Exists(dir))
            throw new IOException("Каталог обновления уже существует");
        var info = new DirectoryInfo(dir);
        try
        {
            // Каталог создаётся сразу с защищённым DACL, без окна с унаследованными правами.
            info.Create(MakeSecurity(withOwner: true));
        }
        catch (Exception) when (!Directory.Exists(dir))
        {
            info.Create(MakeSecurity(withOwner: false));
        }
        // A reparse point at this path means a link replaced the new directory, so it is refused.
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Недопустимый каталог обновления");
        return dir;
    }

    private static void CleanupOldDownloads()
    {
        try
        {
            // Collects every earlier prefixed directory under the current root, plus a fixed older
            // folder name in TEMP.
            var roots = Directory.GetDirectories(DownloadRoot, DirPrefix + "*").ToList();
            // Также каталог загрузки прежних сборок в TEMP.
            roots.Add(Path.Combine(Path.GetTempPath(), "VelroVia-update"));
            foreach (var d in roots)
                TryDeleteDirectory(d);
        }
        catch
        {
        }
    }

    /// <summary>Без следования reparse-точкам: Delete(recursive) на каталоге-ссылке
    /// удалил бы файлы по цели ссылки.</summary>
    private static void TryDeleteDirectory(string dir)
    {
        try
        {
            if (!Directory.Exists(dir) ||
                (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                return;
            Directory.Delete(dir, recursive: true);
        }
        catch
        {
        }
    }
}
