/*
 * Provides shared Spectre.Console styles and prompt helpers for the TUI menus, plus the label
 * constants that menus display and that callers match against a returned choice. CreateMenu wires
 * Esc to the GoBack sentinel, Confirm turns a two-item selection into a bool, and PromptWithEscape
 * reads raw keys so that Esc can cancel text entry.
 */
using Spectre.Console;

namespace PelreTo.CLI.Tui;

public static class TuiStyles
{
    public static readonly Style PrimaryStyle = new(Color.Blue);
    public static readonly Style SuccessStyle = new(Color.Green);
    public static readonly Style ErrorStyle = new(Color.Red, Color.Default, Decoration.Bold);
    public static readonly Style WarningStyle = new(Color.Yellow);
    public static readonly Style HighlightStyle = new(Color.Blue, null, Decoration.Bold);
    public static readonly Style DangerHighlightStyle = new(Color.Red, null, Decoration.Bold);

    public static void ShowHeader()
    {
        AnsiConsole.Write(
            new FigletText("PelreTo")
                .LeftJustified()
                .Color(Color.Blue));

        AnsiConsole.MarkupLine("[dim]Medical Platform Management CLI[/]");
        AnsiConsole.WriteLine();
    }

    public static SelectionPrompt<string> CreateMenu(string title, int pageSize = 10)
    {
        // AddCancelResult makes Esc return GoBack, which is why callers compare choices with
        // __ESC_BACK__.
        return new SelectionPrompt<string>()
            .Title(title)
            .PageSize(pageSize)
            .HighlightStyle(HighlightStyle)
            .AddCancelResult(GoBack);
    }

    public static bool Confirm(string title, bool defaultYes = true)
    {
        // The default answer is placed first so it is highlighted when the prompt opens; the
        // method returns true only when Yes is picked.
        var choices = defaultYes ? new[] { "Yes", "No" } : new[] { "No", "Yes" };
        var prompt = new SelectionPrompt<string>()
            .Title(title)
            .AddChoices(choices)
            .HighlightStyle(DangerHighlightStyle);

        return AnsiConsole.Prompt(prompt) == "Yes";
    }

    /// <summary>
    /// Prompt for text input with Esc support.
    /// Returns null if cancelled.
    /// </summary>
    public static string? PromptWithEscape(string markupPrompt, string? defaultValue = null)
    {
        if (defaultValue is not null)
            AnsiConsole.Markup($"{markupPrompt} [dim](default: {defaultValue})[/]: ");
        else
            AnsiConsole.Markup($"{markupPrompt}: ");

        var buffer = new System.Text.StringBuilder();
        while (true)
        {
            // Keys are intercepted and echoed by hand so that Esc can be detected and can cancel
            // the prompt.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Escape)
            {
                Console.WriteLine();
                return null;
            }
            if (key.Key == ConsoleKey.Enter)
            {
                Console.WriteLine();
                var input = buffer.ToString().Trim();
                // Input is trimmed, so empty or whitespace-only input returns defaultValue, which
                // is null when no default was given.
                return string.IsNullOrEmpty(input) ? defaultValue : input;
            }
            if (key.Key == ConsoleKey.Backspace && buffer.Length > 0)
            {
                buffer.Remove(buffer.Length - 1, 1);
                // "\b \b" moves the cursor back, blanks the character and moves back again,
                // erasing it on screen.
                Console.Write("\b \b");
            }
            else if (!char.IsControl(key.KeyChar))
            {
                buffer.Append(key.KeyChar);
                Console.Write(key.KeyChar);
            }
        }
    }

    /// <summary>
    /// These strings are both the menu text and the values that the switch in TuiApp matches, so
    /// renaming one changes both what is shown and what is matched.
    /// </summary>
    public const string ServiceManagement = "Service Management";
    public const string SystemRepair = "Web API & Firewall";
    public const string LicenseService = "License & Service";
    public const string Settings = "Settings";
    public const string BackupRestore = "Backup Restore";
    public const string Back = "<-- Back";
    public const string Exit = "Exit";
    /// <summary>
    /// Never displayed; menus built by CreateMenu return it when Esc is pressed.
    /// </summary>
    public const string GoBack = "__ESC_BACK__";
}
