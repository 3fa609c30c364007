using System.IO.Pipes;
using System.Text.Json;
using Avalonia.Threading;
using Brarivo.Core.Auth;
using VelneTia.ViewModels;

namespace VelneTia;

/// <summary>
/// One launcher per user. A second start (the browser opening <c>brarivo://auth?…</c>, or the player starting the
/// launcher again) hands its arguments to the running launcher over a per-user named pipe and exits; the running
/// launcher comes to the front and passes a sign-in callback to the sign-in waiting for it.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance()
    {
    }

    public static string DefaultPipeName => "VelneTia-" + Environment.UserName;

    /// <summary>Gives <paramref name="args"/> to a running launcher; false when none is listening.</summary>
    public static bool TryHandOff(string[] args, string? pipeName = null)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName ?? DefaultPipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(300);
            JsonSerializer.Serialize(pipe, args);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Takes the arguments of later starts for <paramref name="main"/> until disposed.</summary>
    public static SingleInstance Listen(MainViewModel main, string? pipeName = null)
    {
        var instance = new SingleInstance();
        _ = instance.ListenAsync(main, pipeName ?? DefaultPipeName);
        return instance;
    }

    private async Task ListenAsync(MainViewModel main, string pipeName)
    {
        while (!_stop.IsCancellationRequested)
        {
            string[]? args;
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (IOException)
            {
                return; // another launcher holds the pipe: this one runs on its own
            }

            try
            {
                await using var _ = pipe;
                await pipe.WaitForConnectionAsync(_stop.Token);
                args = await JsonSerializer.DeserializeAsync<string[]>(pipe, cancellationToken: _stop.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                continue; // a start that hung up half-way; the next one is heard
            }

            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                main.ActivateWindow?.Invoke();
                if (args?.FirstOrDefault(AuthSession.IsSignInCallback) is { } callback)
                    await main.HandleSignInCallbackAsync(callback);
            });
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
