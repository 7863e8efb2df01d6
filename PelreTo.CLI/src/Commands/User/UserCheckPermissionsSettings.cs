/*
 * The permission check takes no options beyond those inherited from PelreToSettings.
 */
using PelreTo.CLI.Settings;

namespace PelreTo.CLI.Commands.User;

public class UserCheckPermissionsSettings : PelreToSettings { }
