/*
 * Runs the built program as a child process and also talks to a shared server through an MCP
 * client. The process path checks the console output of a plain start up to the licence refusal.
 * The client path checks the tool list with its field descriptions and the two served documents
 * against the embedded markdown. Other test classes reuse RunProgram.
 */
using System.Diagnostics;
using ModelContextProtocol.Protocol;
using Xunit;

namespace sds2_mcp.Tests;

[Collection("server")]
public class ServerTests(McpServerFixture server)
{
    /// <summary>Runs the built program as a user starts it.</summary>
    internal static (int ExitCode, string Out, string Err) RunProgram(params string[] args)
    {
        // Input is redirected only so it can be closed at once, leaving the child an ended
        // standard input rather than the test host's console.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "sds2-mcp.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        // Both streams start draining before the wait. Reading them only after WaitForExit could
        // stall once a full pipe buffer blocks the child's writes.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "the program did not stop");
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    [Fact]
    public void Start_stops_at_the_licence_refusal()
    {
        var (exitCode, stdout, stderr) = RunProgram();

        Assert.Equal(1, exitCode);
        Assert.Contains("SDS2 MCP Server starting...", stdout);
        Assert.Contains("SDS2 linked successfully.", stdout);
        Assert.Contains("No license available", stderr);
        Assert.DoesNotContain("MCP server ready", stdout);
    }

    [Fact]
    public async Task Server_lists_every_tool_with_the_fields_of_its_result()
    {
        var tools = await server.Client.ListToolsAsync();

        // The same count of 91 is checked against the --print-tools output in StartModesTests.
        Assert.Equal(91, tools.Count);
        var bySequence = tools.Single(t => t.Name == "GetMemberIdsBySequence");
        // Each field is shown as Name(Type), and a generic type keeps its CLR name, so List<T>
        // appears as List`1.
        Assert.EndsWith("Fields: Count(Int32), PreviewMemberNumbers(List`1), ResourceUri(String).", bySequence.Description);
        // A result type from another assembly gets no field list.
        Assert.DoesNotContain("Fields:", tools.Single(t => t.Name == "GetMemberCount").Description);
    }

    [Fact]
    public async Task Server_serves_both_documents_as_resources()
    {
        var resources = await server.Client.ListResourcesAsync();
        // Ordering the URIs makes the check independent of the order in which the server lists
        // them.
        Assert.Equal(new[] { "sds2://conventions", "sds2://usage-instructions" }, resources.Select(r => r.Uri).Order());

        var conventions = await server.Client.ReadResourceAsync("sds2://conventions");
        var usage = await server.Client.ReadResourceAsync("sds2://usage-instructions");

        // The cast fails if a document is served as anything but text, and the text must match the
        // embedded markdown exactly.
        Assert.Equal(EmbeddedDocs.GetConventionsMarkdown(), ((TextResourceContents)conventions.Contents.Single()).Text);
        Assert.Equal(EmbeddedDocs.GetUsageInstructionsMarkdown(), ((TextResourceContents)usage.Contents.Single()).Text);
        Assert.StartsWith("# Conventions", EmbeddedDocs.GetConventionsMarkdown());
        Assert.StartsWith("# Usage Instructions", EmbeddedDocs.GetUsageInstructionsMarkdown());
    }
}
