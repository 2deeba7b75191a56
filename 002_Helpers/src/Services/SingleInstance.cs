/*
 * Decides whether this process is the primary instance by creating a named mutex, and lets later
 * instances hand one line of text to the primary over a named pipe. TryAcquirePrimary sets
 * IsPrimaryInstance and leaves the created mutex in _mutex while this process is primary. The
 * primary then calls StartServer to receive payloads, and a secondary calls SendToPrimary to
 * deliver its payload.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VallaTix.Services;

public static class SingleInstance
{
    private const string MutexName = "VallaTix.SingleInstance";
    private const string PipeName = "VallaTix.Launch";
    private static Mutex? _mutex;
    
    // Yeniden açılışta önceki örnek mutex'i bırakana kadar kısa aralıklarla
    // yeniden denenir; süre dolarsa bu örnek birincil olmaz.
    private static readonly TimeSpan RelaunchAcquireTimeout = TimeSpan.FromSeconds(20);

    public static bool IsPrimaryInstance { get; private set; }

    /// <summary>
    /// When waitForPrevious is set, retries acquiring the mutex for up to
    /// RelaunchAcquireTimeout instead of failing on the first attempt, so a
    /// still-closing previous instance does not prevent this one from becoming
    /// the primary instance.
    /// </summary>
    public static bool TryAcquirePrimary(bool waitForPrevious = false)
    {
        DateTime deadline = DateTime.UtcNow + RelaunchAcquireTimeout;
        while (true)
        {
            try
            {
                // Requesting initial ownership; createdNew false means another process already
                // created the mutex, so this handle is disposed and the attempt counts as failed.
                _mutex = new Mutex(true, MutexName, out bool createdNew);
                if (createdNew)
                {
                    IsPrimaryInstance = true;
                    break;
                }

                _mutex.Dispose();
                _mutex = null;
            }
            catch (AbandonedMutexException)
            {
                IsPrimaryInstance = true;
                break;
            }
            catch
            {
            }

            // Without waitForPrevious the first failed attempt returns false; with it, attempts
            // repeat every 200 ms until the 20-second deadline passes.
            if (!waitForPrevious || DateTime.UtcNow >= deadline)
            {
                IsPrimaryInstance = false;
                return false;
            }

            Thread.Sleep(200);
        }

        return true;
    }

    public static void StartServer(Action<string> onLaunchReceived)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // At most one server instance, so clients are served one at a time; each
                    // iteration creates a fresh server, handles one client, disposes it and
                    // listens again, and any error only restarts the loop.
                    using var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync().ConfigureAwait(false);
                    using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true);
                    // Only the first line is read; a client that closes without writing yields
                    // null, which is passed on as an empty string.
                    string? payload = await reader.ReadLineAsync().ConfigureAwait(false);
                    onLaunchReceived?.Invoke(payload ?? string.Empty);
                }
                catch
                {
                }
            }
        });
    }

    public static void SendToPrimary(string payload)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 2000 ms for the primary's server; a timeout or any other failure is
            // swallowed, so the payload is dropped without notice.
            client.Connect(2000);
            using var writer = new StreamWriter(client, Encoding.UTF8, 1024, leaveOpen: true);
            writer.WriteLine(payload ?? string.Empty);
            writer.Flush();
        }
        catch
        {
        }
    }
}
