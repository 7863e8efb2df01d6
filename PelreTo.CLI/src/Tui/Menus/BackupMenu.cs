/*
 * Runs the interactive backup screen. A loop shows a three-action menu and sends the user to one
 * of three actions: listing backups, restoring a stored backup, or restoring from a file path the
 * user types. Both restore paths end in ExecuteRestore, which runs the facade's restore under a
 * spinner and, on success, offers to restart the service through the service controller.
 * Exceptions from an action are caught in the loop and shown in a red panel, and the menu is then
 * redrawn, so only Back or Esc leaves Show.
 */
using System.Runtime.InteropServices;
using PelreTo.Facades;
using PelreTo.Operations;
using Spectre.Console;

namespace PelreTo.CLI.Tui.Menus;

/// <summary>
/// Keeps no state between passes beyond the two injected services, so backups are read again from
/// the facade on every action.
/// </summary>
public class BackupMenu
{
    private readonly IBackupFacade _backup;
    private readonly IServiceController _serviceController;

    /// <summary>
    /// These labels are both the displayed menu choices and the switch case values in Show, so
    /// changing one text changes both.
    /// </summary>
    private const string ListBackups = "List Available Backups";
    private const string RestoreStored = "Restore from Stored Backup";
    private const string RestoreExternal = "Restore from External File";

    public BackupMenu(
        IBackupFacade backup,
        IServiceController serviceController)
    {
        _backup = backup;
        _serviceController = serviceController;
    }

    public void Show()
    {
        while (true)
        {
            AnsiConsole.Clear();
            TuiStyles.ShowHeader();
            AnsiConsole.Write(new Rule("[blue]Backup Restore[/]").LeftJustified().RuleStyle("blue"));

            // A page size of 4 fits the three actions plus Back on one page.
            var menu = TuiStyles.CreateMenu("[blue]Backup Restore[/]", 4);
            menu.AddChoices(ListBackups, RestoreStored, RestoreExternal, "<-- Back");

            var choice = AnsiConsole.Prompt(menu);
            // CreateMenu registers __ESC_BACK__ as the cancel result, so pressing Esc arrives here
            // as that string and leaves the same way Back does.
            if (choice == "__ESC_BACK__" || choice == "<-- Back")
                return;

            try
            {
                switch (choice)
                {
                    case ListBackups:
                        ListBackupsAction();
                        break;
                    case RestoreStored:
                        RestoreStoredAction();
                        break;
                    case RestoreExternal:
                        RestoreExternalAction();
                        break;
                }
            }
            catch (Exception ex)
            {
                // The message is escaped because Spectre reads square brackets as markup; the
                // exception type name is printed as it is.
                ShowError($"{ex.GetType().Name}: {Markup.Escape(ex.Message)}");
                PressAnyKey();
            }
        }
    }

    private void ListBackupsAction()
    {
        var backups = _backup.GetAvailableBackups();

        // For an empty list, the searched folder is shown so the user can see where backups are
        // expected.
        if (backups.Count == 0)
        {
            string bpath = _backup.GetBackupFolder();
            AnsiConsole.Write(
                new Panel($"[yellow]No backups found.[/]\n[dim]Folder: {Markup.Escape(bpath)}[/]")
                    .Header("[yellow]No Backups[/]")
                    .BorderColor(Color.Yellow)
                    .RoundedBorder());
            PressAnyKey();
            return;
        }

        var table = new Table()
            .Border(TableBorder.Rounded)
            .BorderColor(Color.Blue);

        table.AddColumn("File Name");
        table.AddColumn("Date");
        table.AddColumn("Size");
        table.AddColumn("Valid");

        foreach (var b in backups)
        {
            string validMark = b.IsValid ? "[green]Yes[/]" : "[red]No[/]";
            table.AddRow(
                Markup.Escape(b.FileName),
                b.CreatedDate != default ? b.CreatedDate.ToString("yyyy-MM-dd HH:mm") : "N/A",
                b.FileSizeFormatted,
                validMark
            );
        }

        AnsiConsole.Write(table);
        PressAnyKey();
    }

    private void RestoreStoredAction()
    {
        var backups = _backup.GetAvailableBackups();
        if (backups.Count == 0)
        {
            AnsiConsole.Write(
                new Panel("[yellow]No backups available to restore.[/]")
                    .Header("[yellow]No Backups[/]")
                    .BorderColor(Color.Yellow)
                    .RoundedBorder());
            PressAnyKey();
            return;
        }

        // Only show valid backups
        var validBackups = backups.Where(b => b.IsValid).ToList();
        // Invalid backups are dropped only for restoring; ListBackupsAction still shows them,
        // marked No.
        if (validBackups.Count == 0)
        {
            AnsiConsole.Write(
                new Panel("[yellow]No valid backups found.[/]")
                    .Header("[yellow]No Valid Backups[/]")
                    .BorderColor(Color.Yellow)
                    .RoundedBorder());
            PressAnyKey();
            return;
        }

        // Options are built in the same order as validBackups, so an option's position is also the
        // index of its backup; Back is appended last and handled before the lookup.
        var options = validBackups.Select(b =>
            $"{b.FileName}  [dim]({b.CreatedDate:yyyy-MM-dd HH:mm}, {b.FileSizeFormatted})[/]").ToList();
        options.Add("<-- Back");

        // The page size counts the Back row and is capped at 10. For example, 3 valid backups give
        // 4 rows, and 25 give 10 rows with scrolling.
        var menu = TuiStyles.CreateMenu("[blue]Select a backup to restore:[/]", Math.Min(validBackups.Count + 1, 10));
        menu.AddChoices(options);

        var chosen = AnsiConsole.Prompt(menu);
        if (chosen == "__ESC_BACK__" || chosen == "<-- Back")
            return;

        // Back and Esc have already returned, so chosen is one of the backup labels and idx falls
        // within validBackups.
        int idx = options.IndexOf(chosen);
        var selected = validBackups[idx];

        // Passing false lists No first, so the highlighted answer keeps the current data.
        if (!TuiStyles.Confirm($"Restore backup '{selected.FileName}'? Current data will be replaced.", false))
        {
            AnsiConsole.MarkupLine("[dim]Cancelled.[/]");
            return;
        }

        ExecuteRestore(selected.FilePath);
    }

    private void RestoreExternalAction()
    {
        var filePath = TuiStyles.PromptWithEscape("Enter backup file path:");
        if (filePath is null)
        {
            AnsiConsole.MarkupLine("[dim]Cancelled.[/]");
            return;
        }

        // Only existence is checked before confirming; whether the file is a usable backup is left
        // to RestoreFromBackup.
        if (!File.Exists(filePath))
        {
            ShowError($"File not found: {filePath}");
            PressAnyKey();
            return;
        }

        if (!TuiStyles.Confirm($"Restore from '{Markup.Escape(filePath)}'? Current data will be replaced.", false))
        {
            AnsiConsole.MarkupLine("[dim]Cancelled.[/]");
            return;
        }

        ExecuteRestore(filePath);
    }

    private void ExecuteRestore(string backupPath)
    {
        PelreTo.Services.RestoreResult result;
        // Exceptions from the restore are caught here instead of in Show, so they get the Restore
        // crashed prefix; a result with Success false is a reported failure, handled below.
        try
        {
            result = AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .SpinnerStyle(Style.Parse("blue"))
                .Start("[blue]Restoring backup...[/]", _ => _backup.RestoreFromBackup(backupPath));
        }
        catch (Exception ex)
        {
            ShowError($"Restore crashed: {ex.GetType().Name}: {Markup.Escape(ex.Message)}");
            PressAnyKey();
            return;
        }

        if (result.Success)
        {
            AnsiConsole.Write(
                new Panel("[green]Backup restored successfully.[/]")
                    .Header("[green]Success[/]")
                    .BorderColor(Color.Green)
                    .RoundedBorder());

            PromptRestartService();
        }
        else
        {
            // The null-forgiving operator relies on a failed result carrying an ErrorMessage.
            ShowError($"Restore failed: {Markup.Escape(result.ErrorMessage!)}");
            PressAnyKey();
        }
    }

    private void PromptRestartService()
    {
        // Confirm defaults to Yes here, unlike the restore confirmations.
        if (TuiStyles.Confirm("Restart the service to apply the restored database?"))
        {
            // The service name is PelreTo on Windows and pelreto elsewhere, the same names TuiApp
            // uses for its status check.
            bool restarted = AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .SpinnerStyle(Style.Parse("blue"))
                .Start("[blue]Restarting service...[/]", _ => _serviceController.Restart(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "PelreTo" : "pelreto"));

            // A false result only prints a hint. On success nothing is printed, and the menu loop
            // clears the screen on its next pass.
            if (!restarted)
            {
                AnsiConsole.MarkupLine("[yellow]Failed to restart service. You may need to restart it manually.[/]");
                PressAnyKey();
            }
        }
        else
        {
            AnsiConsole.MarkupLine("[yellow]Remember to restart the service manually for changes to take effect.[/]");
            PressAnyKey();
        }
    }

    /// <summary>
    /// The message is placed inside markup without escaping, so callers escape any text that may
    /// contain brackets.
    /// </summary>
    private static void ShowError(string message)
    {
        AnsiConsole.Write(
            new Panel($"[red]{message}[/]")
                .Header("[red]Error[/]")
                .BorderColor(Color.Red)
                .RoundedBorder());
    }

    private static void PressAnyKey()
    {
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
        Console.ReadKey(true);
        while (Console.KeyAvailable) Console.ReadKey(true);
        AnsiConsole.WriteLine();
    }
}
