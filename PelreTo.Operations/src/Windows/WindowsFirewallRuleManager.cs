/*
 * Manages inbound Windows Firewall rules by running netsh.exe and PowerShell as child processes
 * and parsing their text output. Every public method returns false, an empty list or a failure
 * message, rather than throwing, when not on Windows or when a call fails. Adding a rule first
 * deletes any rule with the same name, so repeated adds leave one rule. Listing asks PowerShell
 * for the display names, then runs netsh show rule for each name and parses the port, enabled
 * state and protocol.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using PelreTo.Services;

namespace PelreTo.Operations.Windows;

/// <summary>
/// Windows Firewall rule management using netsh and PowerShell.
/// </summary>
public sealed class WindowsFirewallRuleManager : IFirewallRuleManager
{
 /// <inheritdoc />
 public bool AddRule(int port, string protocol = "tcp", string? name = null)
 {
  if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return false;

  // Quotes are removed because the name goes inside a quoted netsh argument, where a quote would
  // end the name early.
  var ruleName = SanitizeQuotedValue(name ?? FirewallService.GetServiceRuleName(port));

  // RunNetsh returns null instead of throwing, so true here means both commands ran, not that
  // netsh accepted them.
  try
  {
   // Delete existing rule first
   RunNetsh($"advfirewall firewall delete rule name=\"{ruleName}\"");

   // Add new rule
   RunNetsh($"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol={protocol.ToUpperInvariant()} localport={port} profile=any enable=yes");

   return true;
  }
  catch
  {
   return false;
  }
 }

 /// <inheritdoc />
 public bool RemoveRule(string name, int? port = null)
 {
  if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return false;

  try
  {
   RunNetsh($"advfirewall firewall delete rule name=\"{SanitizeQuotedValue(name)}\"");
   return true;
  }
  catch
  {
   return false;
  }
 }

 /// <inheritdoc />
 public List<FirewallRuleInfo> ListRules()
 {
  if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return [];

  var results = new List<FirewallRuleInfo>();

  try
  {
   var ruleNames = GetPelreToRuleNames();

   foreach (var name in ruleNames)
   {
    var (port, enabled, protocol) = GetRuleDetails(name);
    // Fallback for rules whose details give no port: the text after the last "Port " is parsed,
    // e.g. "PelreTo Port 8080" gives 8080.
    if (port == 0)
    {
     // Try to extract port from rule name
     var sep = name.LastIndexOf("Port ", StringComparison.OrdinalIgnoreCase);
     // The 5 is the length of "Port "; for "PelreTo Port 8080", sep is 8 and the slice from 13
     // gives "8080", while any non-numeric tail leaves port at 0.
     if (sep >= 0 && int.TryParse(name[(sep + 5)..], out var pFromName))
      port = pFromName;
    }
    // A rule with no Protocol line is reported as tcp, and the direction is always given as
    // Inbound.
    results.Add(new FirewallRuleInfo(name, port, protocol ?? "tcp", "Inbound", enabled));
   }
  }
  catch
  {
  }

  return results;
 }

 /// <inheritdoc />
 public bool IsAvailable() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && FirewallService.IsRunningAsAdmin();

 /// <inheritdoc />
 public (bool success, string message) RestartFirewall()
 {
  if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
   return (false, "Not supported on this platform.");

  try
  {
   // netsh advfirewall reset restores the default policy for the whole firewall, not only the
   // rules listed here.
   RunNetsh("advfirewall reset");
   return (true, "Windows Firewall reset completed.");
  }
  catch (Exception ex)
  {
   return (false, ex.Message);
  }
 }

 /// <inheritdoc />
 public (bool success, string message) EnableFirewall()
 {
  if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
   return (false, "Not supported on this platform.");

  try
  {
   var result = RunNetsh("advfirewall set allprofiles state on");
   // Null comes only from an exception in RunNetsh; a netsh error with output still counts as
   // success.
   if (result is null)
    return (false, "Failed to execute netsh command.");
   return (true, "Windows Firewall enabled for all profiles.");
  }
  catch (Exception ex)
  {
   return (false, ex.Message);
  }
 }

 private static List<string> GetPelreToRuleNames()
 {
  var names = new List<string>();

  // Matches only rules whose display name starts with PelreTo, so rules added under another
  // custom name are not listed.
  var psi = new ProcessStartInfo("powershell.exe",
   "-NoProfile -Command \"Get-NetFirewallRule -DisplayName 'PelreTo*' | Select-Object -ExpandProperty DisplayName\"")
  {
   RedirectStandardOutput = true,
   UseShellExecute = false,
   CreateNoWindow = true
  };
  using var p = Process.Start(psi);
  if (p is null) return names;

  var output = p.StandardOutput.ReadToEnd();
  // Output is read to the end before waiting, so the child cannot stall on a full pipe; the wait
  // then only bounds its exit.
  p.WaitForExit(15000);

  // Trimming each line also drops the carriage return that Windows line endings leave after
  // splitting on '\n'.
  foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
  {
   var trimmed = line.Trim();
   if (trimmed.Length > 0)
    names.Add(trimmed);
  }

  return names;
 }

 private static (int port, bool enabled, string? protocol) GetRuleDetails(string ruleName)
 {
  // Empty output yields port 0, enabled and no protocol, which ListRules then fills from the name
  // and with tcp.
  var output = RunNetsh($"advfirewall firewall show rule name=\"{SanitizeQuotedValue(ruleName)}\"");
  if (string.IsNullOrEmpty(output))
   return (0, true, null);

  var port = 0;
  var enabled = true;
  string? protocol = null;

  foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
  {
   var trimmed = line.Trim();
   if (trimmed.StartsWith("Local Port:", StringComparison.OrdinalIgnoreCase))
   {
    var val = trimmed[("Local Port:".Length)..].Trim();
    // A value such as "Any" or "80-81" fails to parse and sets port to 0; if several Local Port
    // lines appear, the last one wins.
    int.TryParse(val, out port);
   }
   else if (trimmed.StartsWith("Enabled:", StringComparison.OrdinalIgnoreCase))
   {
    var val = trimmed[("Enabled:".Length)..].Trim();
    // Any value other than "No" counts as enabled.
    enabled = !val.Equals("No", StringComparison.OrdinalIgnoreCase);
   }
   else if (trimmed.StartsWith("Protocol:", StringComparison.OrdinalIgnoreCase))
   {
    protocol = trimmed[("Protocol:".Length)..].Trim();
   }
  }

  return (port, enabled, protocol);
 }

 private static string SanitizeQuotedValue(string value) =>
  value?.Replace("\"", string.Empty) ?? string.Empty;

 private static string? RunNetsh(string args)
 {
  try
  {
   var psi = new ProcessStartInfo("netsh.exe", args)
   {
    RedirectStandardOutput = true,
    UseShellExecute = false,
    CreateNoWindow = true
   };
   using var p = Process.Start(psi);
   // Only standard output is captured; if the process did not start, the result is an empty
   // string.
   var output = p?.StandardOutput.ReadToEnd() ?? "";
   p?.WaitForExit(10000);
   return output;
  }
  catch
  {
   return null;
  }
 }
}
