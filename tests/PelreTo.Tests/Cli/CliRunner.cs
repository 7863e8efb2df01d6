/*
 * Runs one CLI invocation per call and returns its exit code and both output streams; StartInfo is
 * also reused by TuiTests.Terminal, which swaps the program for script. Run closes stdin at once
 * so a prompt sees end of input instead of waiting. It reads stdout and stderr concurrently so
 * neither pipe can fill and stall the child. After 180 seconds it kills the whole process tree.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace PelreTo.Tests.Cli;

/// <summary>
/// Runs the built pelreto-cli (copied beside the tests) with dotnet as a child process: the test's
/// data folder (PELRETO_DATA_DIR is inherited), working directory in that folder, and stubs/
/// (systemctl, journalctl, systemd-inhibit) first on PATH with their state in the data folder.
/// </summary>
internal static class CliRunner
{
    public record Result(int ExitCode, string Out, string Err)
    {
        /// <summary>
        /// Json and ErrJson parse anew on each access and throw if the stream isn't JSON, which
        /// fails the calling test.
        /// </summary>
        public JsonNode Json => JsonNode.Parse(Out)!;
        public JsonNode ErrJson => JsonNode.Parse(Err)!;
    }

    public static string DataDir => Environment.GetEnvironmentVariable("PELRETO_DATA_DIR")!;

    public static ProcessStartInfo StartInfo(IDictionary<string, string>? env, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = DataDir,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "pelreto-cli.dll"));
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        psi.Environment["PATH"] = Path.Combine(LocalServer.RepoRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["SYSTEMCTL_STUB_DIR"] = Path.Combine(DataDir, "systemd");
        // Caller entries are applied last, so they can override PATH and SYSTEMCTL_STUB_DIR as
        // well.
        foreach (var (key, value) in env ?? new Dictionary<string, string>())
            psi.Environment[key] = value;
        return psi;
    }

    public static Result Run(params string[] args) => Run(null, args);

    public static Result Run(IDictionary<string, string>? env, params string[] args)
    {
        using var process = Process.Start(StartInfo(env, args))!;
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(180_000))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException("pelreto-cli " + string.Join(' ', args) + " did not finish");
        }
        // Once the process has exited its pipes close, so the read tasks complete and .Result
        // returns the full text.
        return new Result(process.ExitCode, stdout.Result, stderr.Result);
    }

    public static string SharedConfig => Path.Combine(DataDir, "PelreTo", "appsettings.json");
}
