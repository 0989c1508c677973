/*
 * Passes one text message from a second copy of the app to the running one over a named pipe
 * limited to the current user. The running copy calls StartServer and handles Received, the second
 * copy calls Send, and Dispose cancels the server loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace VpnClient;

/// <summary>
/// Связь второй копии приложения с первой: именованный канал только для текущего пользователя,
/// одно короткое сообщение на соединение.
/// </summary>
public sealed class InstanceBridge : IDisposable
{
    const int MaxMessageBytes = 64 * 1024;
    /// <summary>
    /// The user name in the pipe name keeps each user's copies apart.
    /// </summary>
    static readonly string PipeName = "VelroVia.Bridge." + Environment.UserName;
    readonly CancellationTokenSource _cts = new();

    public event Action<string>? Received;

    /// <summary>False when no copy is listening.</summary>
    public static bool Send(string message)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            if (bytes.Length > MaxMessageBytes) return false;
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to one second for a listener, then throws TimeoutException, which reads as
            // false.
            pipe.Connect(1000);
            pipe.Write(bytes);
            pipe.Flush();
            return true;
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { return false; }
    }

    public void StartServer() => _ = Task.Run(async () =>
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // One server instance at a time: each loop pass serves one connection, then the
                // pipe is disposed and a new one is created.
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_cts.Token);
                using var buffer = new MemoryStream();
                var chunk = new byte[4096];
                int n;
                // Reads until the writer closes. Once more than 64 KiB has arrived the loop stops
                // and the message is dropped below. Received runs on a pool thread.
                while (buffer.Length <= MaxMessageBytes && (n = await pipe.ReadAsync(chunk, _cts.Token)) > 0)
                    buffer.Write(chunk, 0, n);
                if (buffer.Length is > 0 and <= MaxMessageBytes)
                    Received?.Invoke(Encoding.UTF8.GetString(buffer.ToArray()));
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { await Task.Delay(200); }
        }
    });

    public void Dispose() => _cts.Cancel();
}
