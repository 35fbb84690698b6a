/*
 * Each instance launches one child process, merges its stdout and stderr into a single locked
 * buffer, and returns from construction only after a ready line appears. Tests then poll that
 * buffer with WaitFor, and Dispose ends the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Starts the built program or the VirusTotal stand-in with `dotnet run`, as the README does, and
// collects its console output.
sealed class Run : IDisposable
{
    private readonly Process process = new();
    private readonly StringBuilder output = new();

    private Run(string project, string[] arguments, Dictionary<string, string> environment, string ready)
    {
        // Starting from the test binaries, the loop climbs parent directories until one holds
        // README.md, and project paths are resolved from there.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "README.md"))) root = Path.GetDirectoryName(root);
        var start = process.StartInfo;
        start.FileName = "dotnet";
        // The "--" separator makes the remaining arguments go to the app rather than to dotnet
        // run.
        foreach (var argument in new[] { "run", "--no-build", "--project", Path.Combine(root, project), "--" }.Concat(arguments))
            start.ArgumentList.Add(argument);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.StandardOutputEncoding = Encoding.UTF8;
        // These handlers run on pool threads, so they and Output lock the same builder.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Returning only after the ready text prevents tests from dropping files before the server
        // listens or the watcher is active.
        WaitFor(ready);
    }

    public static Run StandIn(int port, int queueSeconds = 0) =>
        new("stubs/VirusTotal", ["--urls", $"http://127.0.0.1:{port}", "--QueueSeconds", $"{queueSeconds}"], [], "Now listening on");

    public static Run Program(string folder, int port) =>
        new("src", [], new() { ["COOKIEGUARD_FOLDER"] = folder, ["VIRUSTOTAL_API_URL"] = $"http://127.0.0.1:{port}/api/v3" },
            "CookieGuard активен");

    /// <summary>A loopback port that nothing listens on at the time of the call.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused port, and stopping the listener frees it for the
        // child.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void WaitFor(string text, int times = 1)
    {
        var deadline = DateTime.Now.AddSeconds(60);
        // Splitting gives occurrences plus one parts, so for times = 3 the loop ends at four
        // parts, which is three prints.
        while (Output.Split(text).Length <= times)
        {
            if (DateTime.Now > deadline) Assert.Fail($"\"{text}\" not printed {times} time(s):\n{Output}");
            Thread.Sleep(100);
        }
    }

    public bool EndsOnEnter()
    {
        process.StandardInput.WriteLine();
        return process.WaitForExit(10000);
    }

    public void Dispose()
    {
        // Killing the whole tree also stops the app that dotnet run started.
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}
