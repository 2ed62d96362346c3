using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace VelroRo.Launcher.Core;

/// <summary>
/// One launcher per data folder. The first process holds a lock file in the data folder and
/// listens on a local pipe named after that folder; a later one hands its request over the pipe.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string Taken = "ok";

    private readonly string _pipeName;
    private readonly FileStream? _lock;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(string pipeName, FileStream? lockFile)
    {
        _pipeName = pipeName;
        _lock = lockFile;
    }

    public bool IsFirst => _lock is not null;

    public static SingleInstance Acquire(LauncherPaths paths)
    {
        Directory.CreateDirectory(paths.DataDirectory);
        string pipeName = "velroro-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(paths.DataDirectory)))[..16];
        try
        {
            return new SingleInstance(pipeName, new FileStream(Path.Combine(paths.DataDirectory, "launcher.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException)
        {
            // Another launcher holds the lock.
            return new SingleInstance(pipeName, null);
        }
    }

    /// <summary>Hands the request to the first launcher; false when nobody takes it within <paramref name="timeout"/>.</summary>
    public async Task<bool> ForwardAsync(LauncherRequest request, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token);
            using var writer = new StreamWriter(pipe, leaveOpen: true);
            await writer.WriteLineAsync(request.ToUrl().AsMemory(), cts.Token);
            await writer.FlushAsync(cts.Token);
            using var reader = new StreamReader(pipe, leaveOpen: true);
            return await reader.ReadLineAsync(cts.Token) == Taken;
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or TimeoutException)
        {
            return false;
        }
    }

    /// <summary>Hands each forwarded request to <paramref name="onRequest"/>, on a background thread.</summary>
    public void Listen(Action<LauncherRequest> onRequest) => _ = Task.Run(() => ListenAsync(onRequest, _stop.Token));

    private async Task ListenAsync(Action<LauncherRequest> onRequest, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(pipe, leaveOpen: true);
                string? url = await reader.ReadLineAsync(ct);
                if (url is null)
                {
                    continue;
                }

                onRequest(LauncherRequest.Parse([url]));
                using var writer = new StreamWriter(pipe, leaveOpen: true);
                await writer.WriteLineAsync(Taken.AsMemory(), ct);
                await writer.FlushAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A client that went away mid-request; wait for the next one.
                await Task.Delay(100, CancellationToken.None);
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _lock?.Dispose();
    }
}
