/*
 * Checks the program's start modes in two ways. Some run the built program through
 * ServerTests.RunProgram: printing the tools and documents, the self-test, and the test prompt and
 * test command, which stop at the licence refusal. Others run the REPL in-process against a job
 * opened through the fixture, with the console swapped for string writers. The last test drives
 * the pipe bridge, first with a CadPipeHost and then with bare anonymous pipes, to check the
 * handshake, a second start, shutdown and the request made to the host.
 */
using System.IO.Pipes;
using DesignData.SDS2.Database;
using DesignData.SDS2.Model;
using PipeHost;
using Xunit;

namespace sds2_mcp.Tests;

[Collection("server")]
public class StartModesTests(McpServerFixture server)
{
    [Fact]
    public void Print_tools_lists_each_tool_with_its_fields()
    {
        var (exitCode, stdout, _) = ServerTests.RunProgram("--print-tools");

        Assert.Equal(0, exitCode);
        // Line endings are normalised so the expected text holds on both Windows and Unix.
        Assert.Contains("GetMemberIdsBySequence:\n  Returns a URI", stdout.ReplaceLineEndings("\n"));
        Assert.Contains("  Fields:\n    Count(Int32)\n    PreviewMemberNumbers(List`1)\n    ResourceUri(String)\n", stdout.ReplaceLineEndings("\n"));
        // A tool header is a line longer than one character that ends in a colon and has no space.
        // Indented field and description lines always contain spaces, so the count is 91, matching
        // ServerTests.
        Assert.Equal(91, stdout.ReplaceLineEndings("\n").Split('\n').Count(l => l.Length > 1 && l.EndsWith(':') && !l.Contains(' ')));
    }

    [Fact]
    public void Print_conventions_and_usage_print_the_documents()
    {
        var conventions = ServerTests.RunProgram("--print-conventions");
        var usage = ServerTests.RunProgram("--print-usage");

        // Each document is printed once, followed by a single newline and nothing else.
        Assert.Equal((0, EmbeddedDocs.GetConventionsMarkdown() + Environment.NewLine), (conventions.ExitCode, conventions.Out));
        Assert.Equal((0, EmbeddedDocs.GetUsageInstructionsMarkdown() + Environment.NewLine), (usage.ExitCode, usage.Out));
    }

    [Fact]
    public void Self_test_runs_both_runners_and_passes()
    {
        var (exitCode, stdout, _) = ServerTests.RunProgram("--self-test");

        Assert.Equal(0, exitCode);
        Assert.Contains("Results: 35 passed, 0 failed out of 35 tests.", stdout);
        Assert.Contains("enum: 16 values, reflected: 16 values", stdout);
        Assert.Contains("Results: 1 passed, 0 failed out of 1 tests.", stdout);
    }

    [Fact]
    public void Test_prompt_and_test_command_stop_at_the_licence_refusal()
    {
        var prompt = ServerTests.RunProgram("--test-prompt");
        var command = ServerTests.RunProgram("--test-command", "GetMemberCount");

        Assert.Equal(1, prompt.ExitCode);
        Assert.Contains("SDS2 Test REPL starting...", prompt.Out);
        Assert.Contains("No license available", prompt.Err);
        Assert.Equal(1, command.ExitCode);
        Assert.Contains("No license available", command.Err);
    }

    /// <summary>
    /// Members are numbered 1 to count, so GetMemberCount should report count.
    /// </summary>
    private static Job JobWithMembers(int count)
    {
        var job = new Job { Name = "repl" };
        for (int n = 1; n <= count; n++)
            job.MemberList.Add(new Member { Handle = new MemberHandle(n) });
        McpServerFixture.Open(job);
        return job;
    }

    /// <summary>
    /// Console output and error go to string writers for the duration of the call and are restored
    /// in finally, even if the REPL throws.
    /// </summary>
    private (string Out, string Err) RunRepl(Action repl)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (previousOut, previousErr) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            repl();
        }
        finally
        {
            Console.SetOut(previousOut);
            Console.SetError(previousErr);
            // The REPL ends the main-thread loop, as it ends the program.
            server.RestartPump();
        }
        return (stdout.ToString(), stderr.ToString());
    }

    [Fact]
    public void Test_command_runs_a_tool_on_the_open_job_and_prints_its_result()
    {
        JobWithMembers(3);

        // RunSingle takes the tool name and its JSON arguments in a single string.
        var (stdout, _) = RunRepl(() => SDS2TestRepl.RunSingle("GetMemberCount {}"));

        // The count of 3 appears as the text of the tool's JSON result.
        Assert.Contains("\"text\":\"3\"", stdout);
    }

    [Fact]
    public void Test_prompt_reports_bad_commands_and_goes_on_until_quit()
    {
        JobWithMembers(2);
        var previousIn = Console.In;
        // The script covers an unknown tool, malformed JSON, a missing member, and a tool name
        // given without braces that still answers. A line after quit must never run.
        Console.SetIn(new StringReader("NoSuchTool {}\nGetMemberIdsBySequence {bad\nGetMemberType {\"memberNumber\": 9}\nGetMemberCount\nquit\nGetAllMemberIds\n"));

        var (stdout, stderr) = RunRepl(SDS2TestRepl.Run);
        Console.SetIn(previousIn);

        Assert.Contains("Unknown tool 'NoSuchTool'.", stderr);
        Assert.Contains("Invalid JSON arguments for 'GetMemberIdsBySequence'", stderr);
        // The missing-member message may be written to either stream, so both are searched.
        Assert.Contains("Member 9 not found.", stdout + stderr);
        Assert.Contains("\"text\":\"2\"", stdout);
        // Nothing after quit runs.
        Assert.DoesNotContain("memory://", stdout);
    }

    [Fact]
    public async Task Pipe_handshake_health_check_and_shutdown_from_the_host()
    {
        using var host = new CadPipeHost();
        bool hostShutdownRequested = false;
        // The callback raises a flag when the bridge asks the host process to stop.
        SDS2Connection.SetHostShutdownCallback(() => hostShutdownRequested = true);

        // The first start succeeds and the host reads back port 5123. A second start while
        // connected is refused.
        Assert.True(SDS2Connection.StartPipeServer(5123, host.ReadHandle, host.WriteHandle));
        Assert.Equal(5123, host.ReadReady());
        Assert.False(SDS2Connection.StartPipeServer(5124, host.ReadHandle, host.WriteHandle));
        Assert.True(host.HealthCheck());

        host.Shutdown();

        Assert.True(SpinWait.SpinUntil(() => hostShutdownRequested, 5000));
        // After shutdown, requests fail at once with a not-connected error rather than waiting.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SDS2Connection.SendRequestAsync("ClearSelection"));
        Assert.Equal("SDS2 pipe is not connected.", error.Message);

        // The host stops reading while the server answers a health check: the bridge still shuts
        // down, freeing the pipes, and asks the host process to stop.
        hostShutdownRequested = false;
        using var toServer = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        var fromServer = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
        Assert.True(SDS2Connection.StartPipeServer(5125, toServer.GetClientHandleAsString(), fromServer.GetClientHandleAsString()));
        // The client ends now belong to the bridge. Marking them invalid keeps this side's streams
        // from closing them when they are disposed.
        toServer.ClientSafePipeHandle.SetHandleAsInvalid();
        fromServer.ClientSafePipeHandle.SetHandleAsInvalid();
        Assert.Contains("ready", new StreamReader(fromServer).ReadLine());
        // Closing the reading end means the bridge's answer to the health check cannot be
        // delivered.
        fromServer.Dispose();
        // A request is one UTF-8 JSON line holding a sequence number and a command name.
        toServer.Write("{\"seq\":1,\"cmd\":\"HealthCheck\"}\n"u8);

        Assert.True(SpinWait.SpinUntil(() => hostShutdownRequested, 5000));
        // The callback is cleared so later tests do not set a stale flag.
        SDS2Connection.SetHostShutdownCallback(null);
    }
}
