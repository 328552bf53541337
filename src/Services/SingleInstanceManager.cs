using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace GarteDex.Windows.Services;

/// <summary>
/// One app per user session: the first process holds a named mutex and listens on a named pipe;
/// a later one hands its arguments over through the pipe and exits.
/// </summary>
public static class SingleInstanceManager
{
    private static readonly string Name = $"GarteDex.SingleInstance.{Environment.UserName}";
    private static readonly string MutexName = @"Local\" + Name;

    /// <summary>
    /// The arguments of a later launch, raised on a background thread of the first process.
    /// </summary>
    public static event Action<string[]>? ArgumentsReceived;

    /// <summary>
    /// True for the first process, which keeps singleInstance until its XAML loop ends; false for
    /// a later one, whose arguments went to the first.
    /// </summary>
    public static bool TryAcquireSingleInstance(string[] args, out IDisposable singleInstance)
    {
        // The mutex is held open, not owned, so any thread may release it.
        var mutex = new Mutex(false, MutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            SendToFirstInstance(args);
            singleInstance = new Listener(null, null, Task.CompletedTask);
            return false;
        }

        var stop = new CancellationTokenSource();
        var listening = Task.Run(() => ListenAsync(stop.Token));
        singleInstance = new Listener(mutex, stop, listening);
        return true;
    }

    private static void SendToFirstInstance(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // The first process may still be starting its listener, so the connect waits a while.
            pipe.Connect(3000);
            JsonSerializer.Serialize(pipe, args);
        }
        catch (Exception ex)
        {
            ErrorLogService.WriteException("SingleInstanceManager.SendToFirstInstance", ex);
        }
    }

    private static async Task ListenAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false);
                var args = await JsonSerializer.DeserializeAsync<string[]>(pipe, cancellationToken: stop)
                    .ConfigureAwait(false);
                if (args is not null)
                    ArgumentsReceived?.Invoke(args);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // A malformed message or a broken pipe loses that one launch, not the listener.
                ErrorLogService.WriteException("SingleInstanceManager.Listen", ex);
            }
        }
    }

    private sealed class Listener : IDisposable
    {
        private Mutex? _mutex;
        private CancellationTokenSource? _stop;
        private readonly Task _listening;

        public Listener(Mutex? mutex, CancellationTokenSource? stop, Task listening)
        {
            _mutex = mutex;
            _stop = stop;
            _listening = listening;
        }

        public void Dispose()
        {
            _stop?.Cancel();
            _stop = null;
            // The pipe is closed before the mutex goes, so a next first instance can listen.
            _listening.Wait(TimeSpan.FromSeconds(2));
            _mutex?.Dispose();
            _mutex = null;
        }
    }
}
