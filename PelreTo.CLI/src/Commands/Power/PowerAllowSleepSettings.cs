/*
 * Allowing sleep takes no options beyond those inherited from PelreToSettings, such as the output
 * format.
 */
using PelreTo.CLI.Settings;

namespace PelreTo.CLI.Commands.Power;

public class PowerAllowSleepSettings : PelreToSettings { }
