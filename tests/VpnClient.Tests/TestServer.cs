/*
 * Serves canned HTTP replies for tests. A background loop handles requests one at a time, passing
 * each body to the answer callback and writing back its status and body. Dispose stops the
 * listener, which ends the loop.
 */
using System.Net;
using System.Text;

namespace VpnClient.Tests;

/// <summary>An HTTP server on 127.0.0.1 that answers each request from its body.</summary>
sealed class TestServer : IDisposable
{
    readonly HttpListener _listener = new();
    /// <summary>
    /// The port is chosen before Start, and the constructor adds this URL as the listener prefix.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{SingBoxRunner.FreePort()}/";

    public TestServer(Func<string, (int Status, string Body)> answer, string? userinfo = null)
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // After Dispose, GetContextAsync throws one of these exceptions, and the loop
                // exits quietly.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                var (status, body) = answer(new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.StatusCode = status;
                // The header is set only when a userinfo value was given.
                if (userinfo != null) context.Response.Headers["subscription-userinfo"] = userinfo;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public static string Base64(string text, bool url = false)
    {
        var b = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        // The URL-safe form drops padding and swaps + and / for - and _. For example, "a" encodes
        // as "YQ==" and becomes "YQ".
        return url ? b.TrimEnd('=').Replace('+', '-').Replace('/', '_') : b;
    }

    public void Dispose() => _listener.Close();
}
