using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace sds2_mcp.Tests;

/// <summary>
/// Serves the tools as the program does once its licence check has passed: the main-thread pump
/// runs on a thread of its own, and an MCP server with every tool and both resources listens on
/// 127.0.0.1. Tests reach it with the SDK's client, by tool name with JSON arguments.
/// </summary>
public sealed class McpServerFixture : IAsyncLifetime
{
    private WebApplication? app;
    private Thread? pump;

    public McpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        StartPump();
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services
            .AddMcpServer(options => options.ServerInfo = new Implementation { Name = "sds2-mcp", Version = "1.0" })
            .WithHttpTransport(options => options.Stateless = true)
            .WithTools(SDS2Tools.CreateAllTools())
            .WithResources<SDS2Resources>();
        app = builder.Build();
        app.MapMcp("/mcp");
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        var endpoint = new Uri(app.Urls.First() + "/mcp");
        Client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = endpoint,
            TransportMode = HttpTransportMode.StreamableHttp,
        }));
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        await app!.StopAsync();
    }

    /// <summary>
    /// Starts the pump again after something called SDS2ToolsImpl.Finish, which ends it for good in
    /// the program.
    /// </summary>
    public void RestartPump()
    {
        pump!.Join();
        typeof(SDS2ToolsImpl).GetField("exitloop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(SDS2ToolsImpl.Setup(), false);
        StartPump();
    }

    private void StartPump()
    {
        pump = new Thread(() => SDS2ToolsImpl.Setup().ProcessUntilQuit()) { IsBackground = true, Name = "main-thread pump" };
        pump.Start();
    }

    /// <summary>Opens the job as Program.OpenJob does after the licence is granted.</summary>
    public static void Open(DesignData.SDS2.Database.Job job)
    {
        job.Open();
        SDS2ToolsImpl.currentJob = job;
        SDS2ToolsImpl.currentJobId = job.Name;
    }

    public async Task<CallToolResult> CallAsync(string tool, object? arguments = null)
    {
        var args = arguments == null
            ? new Dictionary<string, object?>()
            : JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(arguments))!;
        return await Client.CallToolAsync(tool, args);
    }

    /// <summary>Calls a tool that must succeed and returns its result as JSON.</summary>
    public async Task<JsonElement> CallJsonAsync(string tool, object? arguments = null)
    {
        var result = await CallAsync(tool, arguments);
        string text = Text(result);
        Assert.False(result.IsError == true, text);
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Calls a tool that must succeed and returns its text.</summary>
    public async Task<string> CallTextAsync(string tool, object? arguments = null)
    {
        var result = await CallAsync(tool, arguments);
        Assert.False(result.IsError == true, Text(result));
        return Text(result);
    }

    /// <summary>Calls a tool that must fail and returns the error message the client receives.</summary>
    public async Task<string> CallErrorAsync(string tool, object? arguments = null)
    {
        try
        {
            var result = await CallAsync(tool, arguments);
            Assert.True(result.IsError == true, "expected an error, got: " + Text(result));
            return Text(result);
        }
        catch (McpException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Reads a stored resource's payload through ReadStoredResource.</summary>
    public async Task<JsonElement> PayloadAsync(string resourceUri) =>
        (await CallJsonAsync("ReadStoredResource", new { resourceUri })).GetProperty("Payload");

    private static string Text(CallToolResult result) =>
        string.Concat(result.Content.OfType<TextContentBlock>().Select(b => b.Text));
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<McpServerFixture>
{
}
