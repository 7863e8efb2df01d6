/*
 * Reports whether the process holds elevated permissions and who the current user is, either as
 * JSON through the shared formatter or as two plain console lines.
 */
using PelreTo.Operations;
using PelreTo.CLI.Output;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.User;

public class UserCheckPermissionsCommand(IUserCreator creator, IOutputFormatter output) : AsyncCommand<UserCheckPermissionsSettings>
{
    protected override Task<int> ExecuteAsync(CommandContext context, UserCheckPermissionsSettings settings, CancellationToken cancellationToken)
    {
        output.SetFormat(settings.Format);

        var hasPermissions = creator.CheckPermissions();
        var currentUser = creator.GetCurrentUser();

        if (output.IsJson)
            output.WriteSuccess("", new { hasPermissions, currentUser });
        else
            Console.WriteLine($"User: {currentUser}\nElevated permissions: {(hasPermissions ? "Yes" : "No")}");

        // Returns 0 when elevated and 5 otherwise, so scripts can branch on the exit code alone.
        return Task.FromResult(hasPermissions ? 0 : 5);
    }
}
