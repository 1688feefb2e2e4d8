/*
 * Runs a newline-delimited JSON protocol over a pair of inherited anonymous pipe handles, with all
 * state held in static fields. StartPipeServer opens the pipes and starts one background reader
 * thread, which announces readiness, answers peer commands and completes the tasks that
 * SendRequestAsync is awaiting, matched by sequence number. Writes from any thread go through
 * writeLock so lines never interleave. Shutdown tears everything down. Generation numbers let a
 * reader thread that ends on its own call Shutdown and the host callback only if no newer
 * connection or explicit shutdown has superseded it.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// SDS2-side end of the MCP bridge: owns the anonymous pipes, handles the <c>ready</c>
/// handshake, JSON health checks, and request/reply traffic for MCP tools.
/// </summary>
internal sealed class SDS2Connection
{
    /// <summary>
    /// Used when a caller passes no timeout to SendRequestAsync.
    /// </summary>
    private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>High range avoids collisions with small incoming-command sequence numbers.</summary>
    private const int RequestSeqStart = 1_000_000;

    private static readonly object syncRoot = new();
    private static readonly object writeLock = new();
    /// <summary>
    /// Keyed by outgoing sequence number; an entry is removed by the reader when a reply arrives,
    /// by SendRequestAsync's finally block, or by Shutdown, which faults it.
    /// </summary>
    private static readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pendingRequests = new();
    /// <summary>
    /// The counter is incremented before use, so the first request sends seq 1,000,001.
    /// </summary>
    private static int requestSeqCounter = RequestSeqStart;

    private static AnonymousPipeClientStream? pipeIn;
    private static AnonymousPipeClientStream? pipeOut;
    private static Thread? pipeThread;
    /// <summary>
    /// Volatile because the reader thread polls it while Shutdown clears it from another thread.
    /// </summary>
    private static volatile bool running;
    private static int generationCounter;
    /// <summary>
    /// The generation of the current reader thread; Shutdown sets it to 0 so a reader that ends
    /// afterwards does not run shutdown again.
    /// </summary>
    private static int activeGeneration;
    private static Action? requestHostShutdown;

    /// <summary>
    /// Registers a simple callback that terminates the execution of the MCP server when the bridge has to be cut off.
    /// </summary>
    public static void SetHostShutdownCallback(Action? callback)
    {
        // Each call replaces the previous callback, and null clears it; PipeLoop invokes it only
        // when the loop ends on its own while still the active generation.
        requestHostShutdown = callback;
    }

    /// <summary>Sends a sequenced request on the pipe and awaits the peer's reply.</summary>
    /// <remarks>
    /// The peer must echo <c>seq</c> on the response
    /// </remarks>
    public static async Task<JsonElement> SendRequestAsync(
        string type,
        JsonObject? fields = null,
        TimeSpan? timeout = null)
    {
        // An early check so no pending entry is registered on a closed pipe; it is repeated under
        // writeLock because Shutdown can clear pipeOut in between.
        AnonymousPipeClientStream? localPipeOut = pipeOut;
        if (localPipeOut == null || !localPipeOut.CanWrite)
        {
            throw new InvalidOperationException("SDS2 pipe is not connected.");
        }

        int seq = Interlocked.Increment(ref requestSeqCounter);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!pendingRequests.TryAdd(seq, tcs))
        {
            throw new InvalidOperationException("Duplicate MCP request sequence number.");
        }

        try
        {
            // A caller-supplied object is mutated: seq and type are set on it, overwriting any
            // keys with those names.
            JsonObject message = fields ?? new JsonObject();
            message["seq"] = seq;
            message["type"] = type;
            lock (writeLock)
            {
                localPipeOut = pipeOut;
                if (localPipeOut == null || !localPipeOut.CanWrite)
                {
                    throw new InvalidOperationException("SDS2 pipe is not connected.");
                }

                // leaveOpen keeps the pipe open when the writer is disposed, and the BOM-less
                // encoding keeps each line pure JSON.
                using var writer = new StreamWriter(localPipeOut, new UTF8Encoding(false), leaveOpen: true)
                {
                    AutoFlush = true
                };
                writer.WriteLine(message.ToJsonString());
            }

            // The timeout counts from after the write; if a reply has already completed the task,
            // the later TrySetException has no effect.
            using var cts = new CancellationTokenSource(timeout ?? DefaultRequestTimeout);
            using CancellationTokenRegistration ctr = cts.Token.Register(() =>
                tcs.TrySetException(new TimeoutException(
                    $"Timed out waiting for SDS2 reply to \"{type}\" (seq {seq}).")));
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, timeout or write failure; if the reader or Shutdown already removed
            // the entry, this is a no-op.
            pendingRequests.TryRemove(seq, out _);
        }
    }

    /// <summary>
    /// Connects to the anonymous pipes that the SDS2 client passed down from the command prompt.
    /// The notable thing here is to load the pipe handles and start a thread with the core loop.
    /// </summary>
    public static bool StartPipeServer(int http_port, string read_handle, string write_handle)
    {
        lock (syncRoot)
        {
            // Drop a dead or already-shutting-down thread reference, so it cannot wedge retry handshakes
            if (pipeThread is { IsAlive: false })
            {
                pipeThread = null;
            }

            if (pipeThread != null && pipeThread.IsAlive)
            {
                return false;
            }

            // Non-null pipes mean an earlier connection was never shut down, so a second set of
            // handles is refused.
            if (pipeIn != null || pipeOut != null)
            {
                return false;
            }

            // Parsing fails before any state changes, so a bad handle leaves the class ready for
            // another attempt.
            if (!ParseHandle(read_handle, out nint inAddr) || !ParseHandle(write_handle, out nint outAddr))
            {
                Console.Error.WriteLine("Invalid anonymous pipe handle.");
                return false;
            }

            // ownsHandle makes disposing these streams close the inherited OS handles.
            pipeIn = new AnonymousPipeClientStream(PipeDirection.In, new SafePipeHandle(inAddr, ownsHandle: true));
            pipeOut = new AnonymousPipeClientStream(PipeDirection.Out, new SafePipeHandle(outAddr, ownsHandle: true));
            running = true;
            // The generation is captured by the thread closure so the loop can later check whether
            // it is still the active one.
            int generation = ++generationCounter;
            activeGeneration = generation;
            pipeThread = new Thread(() => PipeLoop(http_port, generation))
            {
                IsBackground = true,
                Name = "SDS2-MCP-Pipe"
            };
            pipeThread.Start();
            return true;
        }
    }

    /// <summary>
    /// from_sds2 is true when the peer requested shutdown or the reader thread itself is shutting
    /// down; it suppresses sending a Shutdown line back.
    /// </summary>
    public static void Shutdown(bool from_sds2 = false)
    {
        Thread? toJoin = null;
        lock (syncRoot)
        {
            running = false;
            activeGeneration = 0;
            // TryRemove guards against a reply or a finally block removing the same entry
            // concurrently; each waiter is faulted with IOException.
            foreach (int seq in pendingRequests.Keys)
            {
                if (pendingRequests.TryRemove(seq, out var wait))
                {
                    wait.TrySetException(new IOException("SDS2 pipe is shutting down."));
                }
            }

            try { pipeIn?.Dispose(); }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Exception thrown while shutting down input pipe: {e.Message}");
            }

            if (!from_sds2)
            {
                try
                {
                    lock (writeLock)
                    {
                        if (pipeOut is { CanWrite: true })
                        {
                            using var writer = new StreamWriter(pipeOut, new UTF8Encoding(false), leaveOpen: true)
                            {
                                AutoFlush = true
                            };
                            // Uses the same seq -1 Shutdown form that PipeLoop recognises from the
                            // peer.
                            writer.WriteLine(JsonSerializer.Serialize(new { seq = -1, cmd = "Shutdown" }));
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"Exception thrown while shutting down output pipe: {e.Message}");
                }
            }

            pipeOut?.Dispose();
            pipeIn = null;
            pipeOut = null;

            // Reader blocks synchronously on ReadLine(), so it's necessary to wait for it,
            // unless this is called from the reader thread itself.
            // Otherwise, clear the reference (or leave a dying reader clear)
            if (pipeThread is { IsAlive: true })
            {
                if (!ReferenceEquals(pipeThread, Thread.CurrentThread))
                {
                    toJoin = pipeThread;
                }
                else
                {
                    pipeThread = null;
                }
            }
            else
            {
                pipeThread = null;
            }
        }

        // Join outside the lock
        if (toJoin != null)
        {
            // Waits at most 2 seconds; if the reader is still alive, pipeThread stays set and
            // StartPipeServer refuses until that thread has died.
            toJoin.Join(millisecondsTimeout: 2000);
            lock (syncRoot)
            {
                if (ReferenceEquals(pipeThread, toJoin) && !toJoin.IsAlive)
                {
                    pipeThread = null;
                }
            }
        }
    }

    /// <summary>
    /// Accepts any 64-bit decimal integer with optional sign and surrounding whitespace, so "1234"
    /// yields handle value 1234.
    /// </summary>
    private static bool ParseHandle(string handle, out nint value)
    {
        bool result = false;
        value = IntPtr.Zero;
        if (Int64.TryParse(handle, NumberStyles.Integer, CultureInfo.InvariantCulture, out Int64 raw))
        {
            value = new IntPtr(raw);
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Sends a ready line carrying the HTTP port, for example
    /// {"seq":0,"cmd":"ready","http_port":5000}, then reads one JSON message per line until
    /// stopped.
    /// </summary>
    private static void PipeLoop(int http_port, int generation)
    {
        bool receivedShutdown = false;
        bool requestSelfShutdown = false;

        try
        {
            // Shutdown may have cleared the pipes before this thread started; returning then
            // requests no shutdown.
            if (pipeIn == null || pipeOut == null)
            {
                return;
            }

            // bufferSize -1 selects the default size, and leaveOpen leaves disposal of the pipes
            // to Shutdown.
            using var reader = new StreamReader(pipeIn, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            using var writer = new StreamWriter(pipeOut, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            
            lock (writeLock)
            {
                writer.WriteLine(JsonSerializer.Serialize(new { seq = 0, cmd = "ready", http_port }));
            }
            
            while (running)
            {
                string? line;
                try
                {
                    line = reader.ReadLine();
                }
                catch (ObjectDisposedException)
                {
                    // If running is already false, a local Shutdown caused the failure, so no
                    // self-shutdown is requested.
                    requestSelfShutdown = running;
                    break;
                }
                catch (IOException)
                {
                    requestSelfShutdown = running;
                    break;
                }

                // Null means the peer closed its end of the pipe.
                if (line == null)
                {
                    requestSelfShutdown = running;
                    break;
                }
                
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    using JsonDocument doc = JsonDocument.Parse(line);
                    JsonElement root = doc.RootElement;
                    
                    // Keeping commands first
                    if (root.TryGetProperty("cmd", out JsonElement cmdEl) && cmdEl.ValueKind == JsonValueKind.String)
                    {
                        string cmd = cmdEl.GetString()!;
                        if (cmd == "Shutdown")
                        {
                            receivedShutdown = true;
                            requestSelfShutdown = true;
                            break;
                        }

                        // The peer's seq is echoed in the HealthCheck reply, or -1 when absent.
                        int seq = root.TryGetProperty("seq", out var seqEl) ? seqEl.GetInt32() : -1;


                        if (cmd == "HealthCheck")
                        {
                            try
                            {
                                lock (writeLock)
                                {
                                    writer.WriteLine(JsonSerializer.Serialize(
                                        new { seq = seq, cmd = "HealthCheck", healthy = true }));
                                }
                            }
                            catch (ObjectDisposedException)
                            {
                                // A failed write ends the loop without requesting shutdown.
                                break;
                            }
                            catch (IOException)
                            {
                                break;
                            }

                            continue;
                        }
                    } // end if cmd

                    
                    // Parsing response
                    if (root.TryGetProperty("seq", out JsonElement seqProp)
                        && seqProp.ValueKind == JsonValueKind.Number
                        && seqProp.TryGetInt32(out int responseSeq)
                        && pendingRequests.TryRemove(responseSeq, out TaskCompletionSource<JsonElement>? pending))
                    {
                        // Clone is needed because the parsed document is disposed when this
                        // iteration ends.
                        pending.TrySetResult(root.Clone());
                        continue;
                    }

                    // Unmatched messages, including unknown cmd values, are answered with a
                    // not-implemented line echoing their seq.
                    int replySeq = root.TryGetProperty("seq", out var s) ? s.GetInt32() : -1;

                    try
                    {
                        lock (writeLock)
                        {
                            writer.WriteLine(JsonSerializer.Serialize(new { seq = replySeq, cmd = "not implemented" }));
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (IOException)
                    {
                        break;
                    }
                }
                catch (JsonException jsonException)
                {
                    // Malformed lines are logged and skipped; the loop keeps reading.
                    Console.Error.WriteLine($"[MCP pipe]: malformed message \"{jsonException.Message}\"");
                }
            }
        }
        catch (Exception ex)
        {
            // Errors after a local Shutdown are expected and are not logged.
            if (running)
            {
                Console.Error.WriteLine($"[MCP pipe]: {ex.Message}");
                requestSelfShutdown = true;
            }
        }

        // If this was the latest thread: clear the static reference.
        if (requestSelfShutdown || receivedShutdown)
        {
            bool isActiveGeneration;
            lock (syncRoot)
            {
                isActiveGeneration = activeGeneration == generation;
            }

            // For example, a peer Shutdown while this thread is active runs Shutdown on this same
            // thread, which clears pipeThread instead of joining itself, and then invokes the host
            // callback.
            if (isActiveGeneration)
            {
                Shutdown(from_sds2: true);
                if (requestSelfShutdown)
                {
                    requestHostShutdown?.Invoke();
                }
            }
        }
    }
}
