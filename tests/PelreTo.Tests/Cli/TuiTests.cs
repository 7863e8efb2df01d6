/*
 * Drives the CLI's interactive menu through a pseudo-terminal, sending key sequences and waiting
 * for screen text in order. First the database is prepared in-process: the CliAccess permission is
 * taken from the account named user, and a manual backup is created. This gives the menu a backup
 * to list and a login it must refuse. Terminal starts script with the setup CliRunner.StartInfo
 * gives, a background thread copies the child's output into a buffer, and WaitFor searches the
 * escape-stripped buffer forward from the end of the last match. After the session the shared
 * config is read back to check the port the menu saved.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Facades.Implementations;
using PelreTo.Models;
using static PelreTo.Tests.Cli.CliRunner;

namespace PelreTo.Tests.Cli;

public partial class TuiTests
{
    /// <summary>
    /// Each menu choice is a count of Down presses followed by Enter, so adding or reordering menu
    /// entries changes where each run of presses lands.
    /// </summary>
    private const string Down = "\x1b[B";
    private const string Enter = "\r";
    private const string Esc = "\x1b";
    private const string MainPrompt = "What would you like to do?";

    [Fact]
    public void TheMenusShowHealthChangeThePortListBackupsAndGateTheLicence()
    {
        TestEnv.FreshDatabase();
        var user = User.GetUserByUserName("user");
        // The user's permissions are written back without CliAccess, which the login at the end
        // expects to be refused.
        UserPermission.UpdateUserPermissions(user.ID,
            UserPermission.GetPermissionByUserID(user.ID).Where(p => p.Permission != "CliAccess").ToList());
        var backups = new BackupFacade();
        backups.InitializeBackupSettings();
        var backup = backups.CreateBackup(BackupType.Manual, "tui");
        Assert.True(backup.Success, backup.ErrorMessage);
        var port = LocalServer.FreePort();

        using var tui = new Terminal();
        try
        {
            tui.WaitFor("System Health");
            tui.WaitFor("Not reachable on port 2021");
            tui.WaitFor(MainPrompt);

            tui.Send(Down + Down + Down + Enter);
            tui.WaitFor("Change Listening Port");
            tui.Send(Enter);
            tui.WaitFor("New port number");
            tui.Send(port + Enter);
            tui.WaitFor($"Update listening port to {port}?");
            // The new port in the entry's title afterwards shows that this Down and Enter
            // confirmed the update.
            tui.Send(Down + Enter);
            tui.WaitFor($"Change Listening Port  ({port})");
            tui.Send(Esc);
            // The health panel now probes the port the settings wrote.
            tui.WaitFor($"Not reachable on port {port}");
            tui.WaitFor(MainPrompt);

            tui.Send(Down + Down + Down + Down + Enter);
            tui.WaitFor("List Available Backups");
            tui.Send(Enter);
            tui.WaitFor(Path.GetFileName(backup.BackupPath));
            tui.Send("x");
            tui.WaitFor("Restore from Stored Backup");
            tui.Send(Esc);
            tui.WaitFor(MainPrompt);

            tui.Send(Down + Down + Enter);
            tui.WaitFor("Username:");
            tui.Send("user" + Enter);
            tui.WaitFor("Password:");
            tui.Send("123456" + Enter);
            tui.WaitFor("You do not have permission to access the management interface");
        }
        finally
        {
            // Deletes any ACCEPT rule for the new port that carries the PelreTo comment, whether
            // or not the menu steps passed.
            LocalServer.Tool("iptables", "-D", "INPUT", "-p", "tcp", "--dport", port.ToString(), "-m", "comment",
                "--comment", $"PelreTo - Port {port}", "-j", "ACCEPT");
        }

        // Read after the terminal is disposed: WebApi:Url in the shared config must hold the port
        // typed in the menu.
        var configuration = new ConfigurationBuilder().AddJsonFile(SharedConfig).Build();
        Assert.Equal($"http://0.0.0.0:{port}", configuration["WebApi:Url"]);
    }

    /// <summary>
    /// The CLI with no arguments in a pseudo-terminal (util-linux `script`): keys go in on stdin,
    /// the screen is read from stdout with the terminal escapes removed.
    /// </summary>
    private sealed partial class Terminal : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();
        /// <summary>
        /// An offset into the escape-stripped text, not the raw buffer. Each WaitFor moves it past
        /// its match, so one piece of screen text can't satisfy two waits.
        /// </summary>
        private int _seen;

        public Terminal()
        {
            var cli = Path.Combine(AppContext.BaseDirectory, "pelreto-cli.dll");
            var psi = StartInfo(new Dictionary<string, string> { ["TERM"] = "xterm" },
                ["-qfec", $"stty cols 160 rows 60; exec dotnet '{cli}'", "/dev/null"]);
            // StartInfo puts the CLI DLL first in the arguments. Switching FileName to script and
            // removing that entry leaves script -qfec '<command>' /dev/null, whose command sets a
            // 160x60 terminal and then execs the CLI.
            psi.FileName = "script";
            psi.ArgumentList.RemoveAt(0);
            _process = Process.Start(psi)!;
            // Reading on its own thread keeps the pty output drained while WaitFor sleeps; the
            // lock guards the StringBuilder it shares with WaitFor, and IsBackground keeps the
            // thread from holding the test host open.
            new Thread(() =>
            {
                var buffer = new char[4096];
                int read;
                while ((read = _process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                    lock (_output) _output.Append(buffer, 0, read);
            }) { IsBackground = true }.Start();
        }

        public void Send(string keys)
        {
            _process.StandardInput.Write(keys);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits until text shows up after what earlier waits consumed.</summary>
        public void WaitFor(string text)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                string screen;
                lock (_output) screen = Escapes().Replace(_output.ToString(), "");
                // For example, if the stripped screen reads "A B" and _seen is already past A, a
                // wait for A keeps failing until a new A is printed.
                var at = screen.IndexOf(text, _seen, StringComparison.Ordinal);
                if (at >= 0)
                {
                    _seen = at + text.Length;
                    return;
                }
                Thread.Sleep(100);
            }
            // On timeout the message shows the stripped screen from _seen onward, the part no wait
            // has matched yet.
            lock (_output) Assert.Fail($"'{text}' did not appear. Screen:\n{Escapes().Replace(_output.ToString(), "")[_seen..]}");
        }

        public void Dispose()
        {
            // Kill can throw when the process has already exited; that is ignored so disposal goes
            // on.
            try { _process.Kill(entireProcessTree: true); } catch { }
            _process.WaitForExit(10_000);
            _process.Dispose();
        }

        /// <summary>
        /// Matches ANSI CSI sequences (ESC [, parameters, a final byte), OSC sequences ended by
        /// BEL, character-set selection such as ESC ( B, and ESC = or ESC &gt;.
        /// </summary>
        [GeneratedRegex(@"\x1b(\[[0-9;?]*[ -/]*[@-~]|\][^\x07]*\x07|[()][0-9A-Za-z]|[=>])")]
        private static partial Regex Escapes();
    }
}
