using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace sds2_mcp;

/// <summary>
/// The test REPL: reads commands from the console and runs each against the open job through the
/// tools the server registers. A command is a tool name followed by its JSON arguments, e.g.
/// <c>GetMemberIdsBySequence {"sequence": "Seq 1"}</c>; the tool's result is printed as JSON.
/// Ending the REPL ends the main-thread loop, so ProcessUntilQuit returns.
/// </summary>
internal static class SDS2TestRepl
{
    private static readonly Lazy<Dictionary<string, McpServerTool>> Tools = new(() =>
        SDS2Tools.CreateAllTools().ToDictionary(t => t.ProtocolTool.Name, StringComparer.Ordinal));

    /// <summary>
    /// A tool call needs a server to belong to; this one is never run, since the REPL calls the
    /// tools itself rather than over a transport.
    /// </summary>
    private static readonly Lazy<McpServer> Server = new(() =>
        McpServer.Create(new StreamServerTransport(Stream.Null, Stream.Null), new McpServerOptions()));

    public static void Run()
    {
        Console.Out.WriteLine("Enter a tool name and its JSON arguments, or 'quit' to end.");
        while (true)
        {
            Console.Out.Write("> ");
            string? line = Console.In.ReadLine();
            // The end of input ends the REPL the same way as 'quit'.
            if (line == null || line.Trim() == "quit")
                break;
            if (!string.IsNullOrWhiteSpace(line))
                Execute(line);
        }
        SDS2ToolsImpl.Finish();
    }

    public static void RunSingle(string command)
    {
        Execute(command);
        SDS2ToolsImpl.Finish();
    }

    /// <summary>
    /// Runs one command. An unknown tool, bad JSON or a failing tool prints an error and returns,
    /// so the REPL goes on.
    /// </summary>
    private static void Execute(string command)
    {
        string trimmed = command.Trim();
        int space = trimmed.IndexOf(' ');
        string name = space < 0 ? trimmed : trimmed[..space];
        string json = space < 0 ? "{}" : trimmed[(space + 1)..];

        if (!Tools.Value.TryGetValue(name, out McpServerTool? tool))
        {
            Console.Error.WriteLine($"Unknown tool '{name}'.");
            return;
        }

        Dictionary<string, JsonElement>? arguments;
        try
        {
            arguments = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, McpJsonUtilities.DefaultOptions);
        }
        catch (JsonException ex)
        {
            Console.Error.WriteLine($"Invalid JSON arguments for '{name}': {ex.Message}");
            return;
        }

        try
        {
            var parameters = new CallToolRequestParams { Name = name, Arguments = arguments };
            var request = new RequestContext<CallToolRequestParams>(Server.Value, new JsonRpcRequest { Method = RequestMethods.ToolsCall }, parameters);
            CallToolResult result = tool.InvokeAsync(request).AsTask().GetAwaiter().GetResult();
            Console.Out.WriteLine(JsonSerializer.Serialize(result, McpJsonUtilities.DefaultOptions));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error running '{name}': {ex.Message}");
        }
    }
}
