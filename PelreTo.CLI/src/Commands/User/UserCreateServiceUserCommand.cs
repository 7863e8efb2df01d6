/*
 * Creates a service account through IUserCreator once it has confirmed that the process has the
 * needed permissions. Without them it writes a privilege error and exits with PermissionError
 * before any creation is tried. A failed creation is reported as create_failed and exits with
 * GeneralError.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.User;

public class UserCreateServiceUserCommand : AsyncCommand<UserCreateServiceUserSettings>
{
    private readonly IUserCreator _creator;
    private readonly IOutputFormatter _output;

    public UserCreateServiceUserCommand(IUserCreator creator, IOutputFormatter output)
    {
        _creator = creator;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, UserCreateServiceUserSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        if (!_creator.CheckPermissions())
        {
            _output.WritePrivilegeError();
            return Task.FromResult(ExitCodes.PermissionError);
        }

        var success = _creator.CreateServiceUser(settings.Username);

        if (success)
        {
            // The fallback name, PelreToService on Windows and pelreto elsewhere, is used only for
            // the message. CreateServiceUser was called with the raw, possibly null, Username.
            var username = settings.Username ?? (OperatingSystem.IsWindows() ? "PelreToService" : "pelreto");
            if (_output.IsJson)
                _output.WriteSuccess("", new { username, action = "created" });
            else
                Console.WriteLine($"Service user '{username}' created successfully");
            return Task.FromResult(ExitCodes.Success);
        }
        else
        {
            _output.WriteError("create_failed", "Failed to create service user", ExitCodes.GeneralError);
            return Task.FromResult(ExitCodes.GeneralError);
        }
    }
}
