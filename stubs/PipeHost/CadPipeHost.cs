// Stand-in for the CAD program's side of the pipes to the MCP server. The CAD program starts the
// server with the client ends of two anonymous pipes (--read-handle, --write-handle) and speaks
// one JSON object a line over them: it reads "ready" with the HTTP port, sends HealthCheck and
// Shutdown, and answers the server's selection requests. This host does the same inside the
// process: it holds the current selection and checks the requested items against the open
// stand-in job.
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using DesignData.SDS2.Database;
using DesignData.SDS2.Model;

namespace PipeHost;

/// <summary>What the CAD program holds selected, by kind.</summary>
public sealed class Selection
{
    public List<int> Members { get; } = new();
    public List<(int Member, int Index)> Materials { get; } = new();
    public List<(int Member, int Index)> Bolts { get; } = new();
    public List<(int Member, int Index)> Welds { get; } = new();
    public List<(int Member, int MaterialIndex, int HoleIndex)> Holes { get; } = new();
    public List<(int Member, string End)> MemberEnds { get; } = new();

    public void Clear()
    {
        Members.Clear();
        Materials.Clear();
        Bolts.Clear();
        Welds.Clear();
        Holes.Clear();
        MemberEnds.Clear();
    }
}

public sealed class CadPipeHost : IDisposable
{
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);

    private readonly AnonymousPipeServerStream toServer = new(PipeDirection.Out, HandleInheritability.Inheritable);
    private readonly AnonymousPipeServerStream fromServer = new(PipeDirection.In, HandleInheritability.Inheritable);
    private readonly StreamWriter writer;
    private readonly StreamReader reader;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> pending = new();
    private readonly object writeLock = new();
    private int nextSeq;

    public CadPipeHost()
    {
        writer = new StreamWriter(toServer, new UTF8Encoding(false)) { AutoFlush = true };
        reader = new StreamReader(fromServer, Encoding.UTF8);
    }

    /// <summary>The handle the server reads from, for --read-handle.</summary>
    public string ReadHandle => toServer.GetClientHandleAsString();

    /// <summary>The handle the server writes to, for --write-handle.</summary>
    public string WriteHandle => fromServer.GetClientHandleAsString();

    public Selection Selection { get; } = new();

    /// <summary>Set once the server has sent its own Shutdown.</summary>
    public bool ShutdownReceived { get; private set; }

    /// <summary>
    /// Reads the server's ready message and returns the HTTP port it reports; from then on the
    /// host answers the server's requests on a thread of its own.
    /// </summary>
    public int ReadReady()
    {
        var ready = JsonNode.Parse(reader.ReadLine() ?? throw new IOException("The pipe closed before ready."))!.AsObject();
        if ((string?)ready["cmd"] != "ready")
            throw new InvalidDataException("Expected ready, got: " + ready.ToJsonString());
        // The server in this process has taken over the client ends and closes them itself.
        toServer.ClientSafePipeHandle.SetHandleAsInvalid();
        fromServer.ClientSafePipeHandle.SetHandleAsInvalid();
        new Thread(ReadLoop) { IsBackground = true, Name = "CAD program pipe host" }.Start();
        return (int)ready["http_port"]!;
    }

    public bool HealthCheck()
    {
        int seq = Interlocked.Increment(ref nextSeq);
        var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[seq] = reply;
        Write(new JsonObject { ["seq"] = seq, ["cmd"] = "HealthCheck" });
        return reply.Task.Wait(ReplyTimeout) && (bool?)reply.Task.Result["healthy"] == true;
    }

    /// <summary>Asks the server to shut down, as the CAD program does when it closes.</summary>
    public void Shutdown() => Write(new JsonObject { ["seq"] = -1, ["cmd"] = "Shutdown" });

    public void Dispose()
    {
        writer.Dispose();
        reader.Dispose();
    }

    private void Write(JsonObject message)
    {
        lock (writeLock)
        {
            writer.WriteLine(message.ToJsonString());
        }
    }

    private void ReadLoop()
    {
        try
        {
            while (reader.ReadLine() is string line)
            {
                var message = JsonNode.Parse(line)!.AsObject();
                int seq = (int?)message["seq"] ?? -1;
                if ((string?)message["cmd"] == "Shutdown")
                    ShutdownReceived = true;
                else if ((string?)message["type"] is string type)
                    Write(Answer(seq, type, message));
                else if (pending.TryRemove(seq, out var reply))
                    reply.TrySetResult(message);
            }
        }
        catch (IOException)
        {
            // The server closed its ends of the pipes.
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private JsonObject Answer(int seq, string type, JsonObject request)
    {
        JsonObject reply = type switch
        {
            "SelectMembers" => Select(request, "members", item => Member.Get(new MemberHandle((int)item)) != null,
                item => Selection.Members.Add((int)item)),
            "SelectMaterials" => Select(request, "materials", item => Material.Get(MaterialOf(item, "index")) != null,
                item => Selection.Materials.Add(((int)item["member"]!, (int)item["index"]!))),
            "SelectBolts" => Select(request, "bolts", item => Member.Get(new MemberHandle((int)item["member"]!))?.GetBolts().Count > (int)item["index"]!,
                item => Selection.Bolts.Add(((int)item["member"]!, (int)item["index"]!))),
            "SelectWelds" => Select(request, "welds", item => Member.Get(new MemberHandle((int)item["member"]!))?.GetWelds().Count > (int)item["index"]!,
                item => Selection.Welds.Add(((int)item["member"]!, (int)item["index"]!))),
            "SelectHoles" => Select(request, "holes", item => Hole.Get(new HoleHandle(MaterialOf(item, "materialIndex"), (int)item["holeIndex"]!)) != null,
                item => Selection.Holes.Add(((int)item["member"]!, (int)item["materialIndex"]!, (int)item["holeIndex"]!))),
            "GetCurrentSelection" => CurrentSelection(),
            "ClearSelection" => Cleared(),
            _ => new JsonObject { ["error"] = $"Unknown request type '{type}'." },
        };
        reply["seq"] = seq;
        return reply;
    }

    private static MaterialHandle MaterialOf(JsonNode item, string indexName) =>
        new(new MemberHandle((int)item["member"]!), (int)item[indexName]!);

    /// <summary>Known items are added to the selection and come back as selected, the rest as invalid.</summary>
    private static JsonObject Select(JsonObject request, string arrayName, Func<JsonNode, bool> isKnown, Action<JsonNode> add)
    {
        var selected = new JsonArray();
        var invalid = new JsonArray();
        foreach (var item in request[arrayName]?.AsArray() ?? new JsonArray())
        {
            if (item != null && isKnown(item))
            {
                add(item);
                selected.Add(item.DeepClone());
            }
            else
            {
                invalid.Add(item?.DeepClone());
            }
        }
        return new JsonObject { ["selected"] = selected, ["invalid"] = invalid };
    }

    private JsonObject CurrentSelection() => new()
    {
        ["members"] = new JsonArray(Selection.Members.Select(m => (JsonNode)m).ToArray()),
        ["materials"] = new JsonArray(Selection.Materials.Select(m => (JsonNode)new JsonObject { ["member"] = m.Member, ["index"] = m.Index }).ToArray()),
        ["bolts"] = new JsonArray(Selection.Bolts.Select(b => (JsonNode)new JsonObject { ["member"] = b.Member, ["index"] = b.Index }).ToArray()),
        ["welds"] = new JsonArray(Selection.Welds.Select(w => (JsonNode)new JsonObject { ["member"] = w.Member, ["index"] = w.Index }).ToArray()),
        ["holes"] = new JsonArray(Selection.Holes.Select(h => (JsonNode)new JsonObject { ["member"] = h.Member, ["materialIndex"] = h.MaterialIndex, ["holeIndex"] = h.HoleIndex }).ToArray()),
        ["memberEnds"] = new JsonArray(Selection.MemberEnds.Select(e => (JsonNode)new JsonObject { ["member"] = e.Member, ["end"] = e.End }).ToArray()),
    };

    private JsonObject Cleared()
    {
        Selection.Clear();
        return new JsonObject { ["success"] = true };
    }
}
