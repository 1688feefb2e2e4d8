/*
 * Parses the command-line options, then does one of four things: prints embedded documentation,
 * runs the self-tests, runs a test REPL against an SDS2 job, or serves SDS2 model data over MCP.
 * Every mode that uses a job first links the SDS2 2027 libraries and opens a job through OpenJob.
 * OpenJob stores that job in SDS2ToolsImpl static fields. StartMcpServer builds an ASP.NET Core
 * host with stateless HTTP transport at /mcp, optionally starts the SDS2 pipe server, and runs the
 * host on a background thread. The calling thread then stays in SDS2ToolsImpl's processing loop
 * until it quits, and that decides when the process exits.
 */
using System.CommandLine;
using DesignData.SDS2;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace sds2_mcp
{
    class Program
    {
        /// <summary>
        /// Main runs in a single-threaded apartment. In every job-using mode the SDS2 processing
        /// loop runs on this thread, while HTTP serving and the REPL run on threads created later.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var rootCommand = new RootCommand("SDS2 MCP Server — SDS2 model data via the Model Context Protocol.");
            // The read and write handles have to be given together, and supplying both also
            // suppresses the informational console output in StartMcpServer.
            var readHandleOption = new Option<string>("--read-handle") { Description = "Handle for SDS2-to-MCP pipe." };
            var writeHandleOption = new Option<string>("--write-handle") { Description = "Handle for MCP-to-SDS2 pipe." };
            var jobRepository = new Option<string>("--jobrepo") { Description = "SDS2 job repository instead of default" };
            var jobName = new Option<string>("--job") { Description = "SDS2 job name to open instead of default" };
            var dataDir = new Option<string>("--datadir") { Description = "SDS2 data directory to open instead of default" };
            var testPrompt = new Option<bool>("--test-prompt") { Description = "Run the test REPL against the job while serving" };
            var testCommand = new Option<string>("--test-command") { Description = "Run one test REPL command against the job, then exit" };
            var printTools = new Option<bool>("--print-tools") { Description = "Print the tool descriptions, then exit" };
            var printConventions = new Option<bool>("--print-conventions") { Description = "Print the conventions document, then exit" };
            var printUsage = new Option<bool>("--print-usage") { Description = "Print the usage instructions, then exit" };
            var selfTest = new Option<bool>("--self-test") { Description = "Run the built-in self-tests, then exit" };
            rootCommand.Add(readHandleOption);
            rootCommand.Add(writeHandleOption);
            rootCommand.Add(jobRepository);
            rootCommand.Add(jobName);
            rootCommand.Add(dataDir);
            rootCommand.Add(testPrompt);
            rootCommand.Add(testCommand);
            rootCommand.Add(printTools);
            rootCommand.Add(printConventions);
            rootCommand.Add(printUsage);
            rootCommand.Add(selfTest);
            // The checks below set the order of precedence when several options are given: the
            // print options first, then --self-test, --test-prompt and --test-command, and the
            // server only if none of these is set. For example, --print-tools together with
            // --test-prompt just prints and returns 0.
            rootCommand.SetAction(result =>
            {
                if (result.GetValue(printTools))
                    return PrintToolDescriptions();
                if (result.GetValue(printConventions))
                    return PrintConventions();
                if (result.GetValue(printUsage))
                    return PrintUsageInstructions();
                if (result.GetValue(selfTest))
                {
                    // Both runners always run; the run fails if either does.
                    int bomResult = BomModelCompareTests.RunTests();
                    // If the BOM tests return 2 and the connection-type tests return 0, the result
                    // is 2; if they return 0 and 3, the result is 3.
                    int connectionTypeResult = ConnectionTypeTests.RunTests();
                    return bomResult != 0 ? bomResult : connectionTypeResult;
                }
                // The test REPL mode does not pass --job, --jobrepo or --datadir, so OpenJob falls
                // back to the default data directory and default job.
                if (result.GetValue(testPrompt))
                    return RunTestPrompt();
                var command = result.GetValue(testCommand);
                // --datadir is not passed here, so a single test command uses the default data
                // directory.
                if (command != null)
                    return RunTestCommand(command, result.GetValue(jobRepository), result.GetValue(jobName));
                var readHandle = result.GetValue(readHandleOption);
                var writeHandle = result.GetValue(writeHandleOption);
                var job = result.GetValue(jobName);
                var repo = result.GetValue(jobRepository);
                var datadir = result.GetValue(dataDir);
                return RunServer(readHandle: readHandle, writeHandle: writeHandle, repo: repo, job: job, datadir: datadir);
            });
            // The exit code is whatever the chosen mode returns; for RunServer, 1 if startup failed,
            // and 0 once the SDS2 processing loop quits.
            return rootCommand.Parse(args).Invoke();
        }

        /// <summary>
        /// Finds an available port, starting from the preferred port.  
        /// Returns the first port in the range that is not currently in use,
        /// otherwise a port chosen by the OS, or null if none could be obtained.
        /// </summary>
        private static int? FindAvailablePort(int? preferredPort = null)
        {
            // With no preferred port the scan starts at 5000. The loop tries 101 consecutive
            // ports, 5000 through 5100 in that case, and returns the first one that TryPort can
            // bind on loopback.
            int start = preferredPort ?? 5000;
            // Try preferred ports: a range of ports starting from the requested port
            for (int i = 0; i <= 100; i++)
            {
                if (TryPort(start + i))
                    return start + i;
            }

            // Last resort: let the OS pick a free port.
            try
            {
                // Binding to port 0 makes the OS assign a free port, and its number is read from
                // the bound endpoint before the probe listener is stopped.
                var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probe.Start();
                int osPort = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                return osPort;
            }
            catch
            {
                // No port available
                return null;
            }
        }

        /// <summary>
        /// Reports whether a loopback listener can start on the port. Any exception, such as the
        /// port being in use or out of range, counts as unavailable.
        /// </summary>
        private static bool TryPort(int port)
        {
            try
            {
                var testListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                testListener.Start();
                testListener.Stop();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsLaunchedWithPipeHandles(string? readHandle, string? writeHandle)
        {
            // Both handles are required here, so a single handle counts as not launched with
            // pipes; StartMcpServer rejects that case further on.
            return readHandle != null && writeHandle != null;
        }

        /// <summary>
        /// Starts the MCP HTTP server and SDS2 pipe server, and runs them in a background thread.
        /// Returns the WebApplication instance and the thread running the server, which can be used by the test REPL to stop the server later.
        /// </summary>
        private static (WebApplication App, Thread Thread)? StartMcpServer(int? preferredPort = null, string? readHandle = null, string? writeHandle = null, bool isTestPrompt = false, string? repo = null, string? job = null, string? datadir = null)
        {
            // Linking comes before OpenJob, which uses the SDS2 licensing and database calls. A
            // null return from this method becomes exit code 1 in RunServer and RunTestPrompt.
            if (!Linker.Link(MajorVersion.SDS2027))
            {
                Console.Error.WriteLine("Cannot find SDS2 installation");
                return null;
            }

            bool launchedWithPipeHandles = IsLaunchedWithPipeHandles(readHandle, writeHandle);

            // Console progress messages are printed only when the process was not launched with
            // both pipe handles.
            if (!launchedWithPipeHandles)
            {
                Console.Out.WriteLine("SDS2 linked successfully.");
            }


            if (!OpenJob(repo, job, datadir))
            {
                return null;
            }

            int preferred = preferredPort ?? 5000;
            // With preferred 5000, if 5000 is busy and 5001 is free, the result is 5001, and the
            // messages below report the substitution.
            int? foundPort = FindAvailablePort(preferredPort);
            if (foundPort == null)
            {
                Console.Error.WriteLine($"ERROR: Could not find an available port near {preferred}.");
                return null;
            }

            var serverUrl = $"http://localhost:{foundPort}";

            if (!launchedWithPipeHandles)
            {
                Console.Out.WriteLine("Opened job: " + SDS2ToolsImpl.currentJobId);
                Console.Out.WriteLine();

                if (foundPort != preferred)
                {
                    Console.Out.WriteLine($"Requested port {preferred} is in use.");
                    Console.Out.WriteLine($"Using port {foundPort} instead.");
                    Console.Out.WriteLine();
                }
            }

            // This check runs after the job is already open and the port chosen, so a lone handle
            // is reported only at this point.
            if ((readHandle == null) != (writeHandle == null))
            {
                Console.Error.WriteLine("Provide both pipe handles.");
                return null;
            }

            if (readHandle != null)
            {
                // The pipe server receives the chosen HTTP port. If it fails to start, no HTTP
                // host is built and null is returned.
                if (!SDS2Connection.StartPipeServer(foundPort.Value, readHandle, writeHandle))
                {
                    return null;
                }
            }

            if (!launchedWithPipeHandles)
            {
                Console.Out.WriteLine("MCP server ready. Transport: HTTP");
                Console.Out.WriteLine("Server URL: " + serverUrl + "/mcp");
                Console.Out.WriteLine("Provide this URL to the connecting agent for connection.");
                if (!isTestPrompt)
                {
                    Console.Out.WriteLine("Press Ctrl + C to terminate the server session.");
                }
                Console.Out.WriteLine();
            }

            var builder = WebApplication.CreateBuilder();
            // Only warnings and errors are logged.
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            // Configure inline CORS policy for the web app & local development
            bool disableCors = false;
            // With disableCors false, the else branch registers a policy that admits only the
            // three listed origins and allows credentials.
            builder.Services.AddCors(options =>
            {
                if (disableCors)
                {
                    options.AddPolicy("DormebexWebappPolicy", policy =>
                    {
                        policy.AllowAnyOrigin()
                              .AllowAnyMethod()
                              .AllowAnyHeader();
                    });
                }
                else
                {
                    options.AddPolicy("DormebexWebappPolicy", policy =>
                    {
                        policy.WithOrigins(
                                "https://analyser-dev.example", // Staging/Dev frontend deployment
                                "https://store-stage.example", // App store frontend deployment
                                "https://app.example") // Production
                              .AllowAnyMethod()
                              .AllowAnyHeader()
                              .AllowCredentials();
                    });
                }
            });

            var mcpServerBuilder = builder.Services
                .AddMcpServer(options =>
                {
                    options.ServerInfo = new Implementation { Name = "sds2-mcp", Version = "1.0" };
                    // The server instructions sent to clients are the conventions document and the
                    // usage instructions, joined by a markdown horizontal rule. They are the same
                    // texts that SDS2Resources serves.
                    options.ServerInstructions = EmbeddedDocs.GetConventionsMarkdown() + "\n\n---\n\n" + EmbeddedDocs.GetUsageInstructionsMarkdown();
                })
                .WithHttpTransport((ModelContextProtocol.AspNetCore.HttpServerTransportOptions options) =>
                {
                    // The transport runs in stateless mode, so no per-client session is kept
                    // between requests.
                    options.Stateless = true;
                });

            // Register all SDS2 tools.
            var allTools = new List<McpServerTool>();
            // The tools come from SDS2Tools.CreateAllTools, which is the same list that
            // PrintToolDescriptions prints.
            allTools.AddRange(SDS2Tools.CreateAllTools());
            mcpServerBuilder
                .WithTools(allTools)
                .WithResources<SDS2Resources>();

            var app = builder.Build();
            // CORS is added before MapMcp so that the named policy applies to requests to the /mcp
            // endpoint.
            app.UseCors("DormebexWebappPolicy");
            app.MapMcp("/mcp");

            // Register a callback that stops the HTTP server.
            SDS2Connection.SetHostShutdownCallback(() => app.Lifetime.StopApplication());

            // Calling the shutdown callback registered above makes RunAsync return. The finally
            // block then shuts down the SDS2 connection and calls SDS2ToolsImpl.Finish on this
            // server thread, and it also does so if the host throws.
            var serverThread = new Thread(() =>
            {
                try
                {
                    // RunAsync blocks only this background thread until the host stops, so
                    // StartMcpServer returns as soon as the thread has started.
                    app.RunAsync(serverUrl).GetAwaiter().GetResult();
                }
                finally
                {
                    SDS2Connection.Shutdown(false);
                    SDS2ToolsImpl.Finish();
                }
            });
            serverThread.Start();

            // RunTestPrompt uses the returned app and thread to stop the host and wait for it,
            // while RunServer only checks the result for null.
            return (app, serverThread);
        }

        private static int RunServer(int? preferredPort = null, string? readHandle = null, string? writeHandle = null, string? repo = null, string? job = null, string? datadir = null)
        {
            bool launchedWithPipeHandles = IsLaunchedWithPipeHandles(readHandle, writeHandle);

            if (!launchedWithPipeHandles) Console.Out.WriteLine("SDS2 MCP Server starting...");

            var servers = StartMcpServer(preferredPort, readHandle, writeHandle, repo: repo, job: job, datadir: datadir);
            if (servers == null)
                return 1;

            // Setup and ProcessUntilQuit block the main thread until the processing loop quits,
            // and 0 is returned then. The server thread is not joined here.
            SDS2ToolsImpl.Setup().ProcessUntilQuit();
            return 0;
        }

        private static int RunTestPrompt(int? preferredPort = null)
        {
            Console.Out.WriteLine("SDS2 Test REPL starting...");
            var servers = StartMcpServer(preferredPort, isTestPrompt: true);
            if (servers == null)
                return 1;

            var (app, serverThread) = servers.Value;

            // Start the test prompt loop in a separate thread
            var replThread = new Thread(() =>
            {
                SDS2TestRepl.Run();
            });
            replThread.Start();

            // The REPL runs on its own thread while this thread stays in the SDS2 processing loop,
            // and shutdown starts only when that loop quits.
            SDS2ToolsImpl.Setup().ProcessUntilQuit();

            // SDS2 thread exited -- stop everything
            replThread.Join(5000);
            // Shutdown runs in this order: wait up to 5 seconds for the REPL thread, stop the
            // host, then wait up to 5 seconds for the server thread, whose finally block does the
            // SDS2 cleanup. A timed-out join does not stop the sequence.
            app.StopAsync().GetAwaiter().GetResult();
            serverThread.Join(5000);
            
            return 0;
        }

        // Runs a single command through the test REPL and exits.
        private static int RunTestCommand(string command, string? repo, string? jobName)
        {
            // Unlike the server modes, this one starts no HTTP host or pipe server. It links SDS2,
            // opens the job and runs the processing loop.
            if (!Linker.Link(MajorVersion.SDS2027))
            {
                Console.Error.WriteLine("Cannot find SDS2 installation");
                return 1;
            }

            if (!OpenJob(repo, jobName, null))
            {
                return 1;
            }

            var replThread = new Thread(() =>
            {
                // RunSingle runs on its own thread while the main thread processes SDS2 work. When
                // that loop quits, the method returns 0.
                SDS2TestRepl.RunSingle(command);
            });
            replThread.Start();

            SDS2ToolsImpl.Setup().ProcessUntilQuit();
            return 0;
        }

        /// <summary>
        /// Two nulls match, and a single null does not. Otherwise both paths are made absolute,
        /// stripped of trailing separators and compared ignoring case, so C:\Jobs\Repo\ and
        /// c:\jobs\repo match.
        /// </summary>
        private static bool PathsMatch(string? path1, string? path2)
        {
            // Can't compare nulls, so if one is null and the other isn't then we automatically mismatch
            if (path1 == null || path2 == null)
                return path1 == path2;

            // Normalize the paths and compare
            var p1 = System.IO.Path.GetFullPath(path1).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            var p2 = System.IO.Path.GetFullPath(path2).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            return string.Equals(p1, p2, StringComparison.OrdinalIgnoreCase);
        }

        private static bool OpenJob(string? repoPath, string? jobName, string? datadirPath = null)
        {
            // Stored SDS2 credentials are needed before a license checkout is tried. Each failed
            // checkout prints a reason and returns false without opening a job.
            if (!DesignData.SDS2.Database.Licensing.HasStoredCredentials)
            {
                Console.Error.WriteLine("Login with SDS2 first");
                return false;
            }
            else
            {
                // Retrieve the license
                switch (DesignData.SDS2.Database.Licensing.Checkout())
                {
                    case DesignData.SDS2.Database.LicenseReturnCode.Granted:
                        break;
                    case DesignData.SDS2.Database.LicenseReturnCode.Denied:
                        Console.Error.WriteLine("Wrong username or password");
                        return false;
                    case DesignData.SDS2.Database.LicenseReturnCode.Canceled:
                        Console.Error.WriteLine("User canceled??");
                        return false;
                    case DesignData.SDS2.Database.LicenseReturnCode.Unavailable:
                        Console.Error.WriteLine("No license available");
                        return false;
                }

                // Open the local datadir, either the default one or one specified with --datadir
                string datadir = datadirPath ?? DesignData.SDS2.Database.DataDirectory.Default;
                DesignData.SDS2.Database.DataDirectory.Open(datadir);

                // With no job name given, the default job's name is used, and that name still has
                // to be found in a repository below.
                if (jobName == null)
                    jobName = DesignData.SDS2.Database.Job.Default.Name;

                // Get all repositories for that datadir, usually 1
                DesignData.SDS2.Database.RepositoryList repositories = DesignData.SDS2.Database.Repository.GetAllRepositories();
                // Find the repository, if specified
                foreach (DesignData.SDS2.Database.Repository repo in repositories)
                {
                    // With no repository path, every repository passes this filter, so the first
                    // repository in the list is the one searched.
                    if (repoPath != null && !PathsMatch(repo.ShadowPath, repoPath))
                    {
                        continue; // Not the selected repo so skip it
                    }

                    // Find the job/jobname, if specified
                    DesignData.SDS2.Database.Identifier? jobId = null;
                    foreach (DesignData.SDS2.Database.Identifier ident in repo.JobIdentifiers)
                    {
                        // Job names are compared with exact, case-sensitive string equality.
                        if (ident.Name == jobName)
                        {   // Found it
                            jobId = ident;
                            break;
                        }
                    }

                    // Only the first repository that passes the filter is searched. If the job
                    // name is not among its identifiers, the method returns false without looking
                    // at later repositories.
                    if (jobId == null)
                        return false; // Didn't find the specified job

                    // Open the job
                    SDS2ToolsImpl.currentJobId = jobId.Name;
                    // The job ID and the job are kept in SDS2ToolsImpl static fields, and
                    // StartMcpServer prints the ID. Open's result becomes OpenJob's result, so a
                    // failed open still leaves both fields set.
                    SDS2ToolsImpl.currentJob = DesignData.SDS2.Database.Job.FindJob(jobId);
                    return SDS2ToolsImpl.currentJob.Open();
                }
                // Reached when no repository matches the requested path or the repository list is
                // empty.
                return false; // Didn't find it
            }
        }

        /// <summary>
        /// Prints each tool's name and description. Text after the first "Fields:" marker is
        /// printed as one field per line.
        /// </summary>
        private static int PrintToolDescriptions()
        {
            foreach (var tool in SDS2Tools.CreateAllTools())
            {
                // A tool with no description prints an empty indented line.
                var description = tool.ProtocolTool.Description ?? string.Empty;
                var fieldsIndex = description.IndexOf("Fields:");

                Console.WriteLine(tool.ProtocolTool.Name + ":");

                if (fieldsIndex >= 0)
                {
                    var summary = description.Substring(0, fieldsIndex).TrimEnd();
                    if (!string.IsNullOrEmpty(summary))
                        Console.WriteLine("  " + summary);

                    Console.WriteLine("  Fields:");
                    // Skipping 7 characters passes over the "Fields:" marker. For example, "Lists
                    // beams. Fields: id, length." prints the summary "Lists beams." and then id
                    // and length on separate lines, because the final period is trimmed before
                    // splitting on commas.
                    var fieldsText = description.Substring(fieldsIndex + 7).Trim().TrimEnd('.');
                    var fields = fieldsText.Split(',', StringSplitOptions.TrimEntries);
                    foreach (var field in fields)
                        Console.WriteLine("    " + field);
                }
                else
                {
                    Console.WriteLine("  " + description);
                }

                Console.WriteLine();
            }
            return 0;
        }

        private static int PrintConventions()
        {
            Console.WriteLine(SDS2Resources.GetConventions());
            return 0;
        }

        private static int PrintUsageInstructions()
        {
            Console.WriteLine(SDS2Resources.GetUsageInstructions());
            return 0;
        }
    }
}
