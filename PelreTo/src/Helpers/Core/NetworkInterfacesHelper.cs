using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PelreTo.Helpers.Core;

/// <summary>
/// Hjälper till att läsa systemets aktiva (operational.status == Up) nätverksinterface.
/// Används för att kontrollera om en lagrad IP eller interfacenamn fortfarande är
/// representerat på datorn innan ett försök att starta en TCP-lyssnare eller koppla upp mot analysator görs.
///
/// OBS: HostName (DNS-namn) hanteras inte här — DNS-uppslagning är inte pålitligt
/// för att avgöra om en given dator fortfarande "sitter" på en viss hostname.
/// </summary>
public static class NetworkInterfacesHelper
{
    /// <summary>
    /// Returnerar alla aktiva unicast-adresser på datorn.
    /// Loopback (127.0.0.1 / ::1) filtreras bort — de räknas inte som en riktig adress på en
    /// extern nätverksenhet (analysator).
    /// </summary>
    public static List<ActiveNetworkAddress> GetActiveUnicastAddresses()
    {
        var result = new List<ActiveNetworkAddress>();

        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are Down, Testing, Unknown or otherwise not Up are skipped, so
                // an address on a disconnected adapter counts as absent.
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;

                IPInterfaceProperties ipProps;
                // A failure reading one interface skips only that interface, and the scan goes on
                // with the rest.
                try
                {
                    ipProps = nic.GetIPProperties();
                }
                catch
                {
                    continue;
                }

                foreach (var unicast in ipProps.UnicastAddresses)
                {
                    var address = unicast.Address;

                    if (IPAddress.IsLoopback(address))
                        continue;

                    // Only IPv4 and IPv6 are reported. Any other address family is dropped.
                    var family = address.AddressFamily == AddressFamily.InterNetwork
                        ? "IPv4"
                        : address.AddressFamily == AddressFamily.InterNetworkV6
                            ? "IPv6"
                            : null;

                    if (family is null)
                        continue;

                    // The stored value is later compared with this exact text. A scoped IPv6
                    // address includes its scope id (for example fe80::1%12), so a stored value
                    // without the scope will not match it.
                    result.Add(new ActiveNetworkAddress(
                        nic.Name,
                        nic.OperationalStatus.ToString(),
                        family,
                        address.ToString()));
                }
            }
        }
        catch
        {
            // Best-effort: om något fel uppstår returneras vad vi hann samla.
        }

        return result;
    }

    /// <summary>
    /// Avgör om en lagrad IP-adress (från Analyzer.Ip / AddressToListen) är "närvarande"
    /// dvs. matchar en aktiv adress på datorn.
    /// Returnerar alltid true om <paramref name="storedValue"/> är tom —
    /// då kan ingen matchningskontroll göras meningsfullt.
    /// </summary>
    public static bool IsAddressPresent(string? storedValue, IEnumerable<string> activeAddresses)
    {
        // Null, empty or whitespace counts as present, so no check fails on an unset value.
        if (string.IsNullOrWhiteSpace(storedValue))
            return true;

        var cleanStored = storedValue.Trim();

        return activeAddresses.Any(a =>
            !string.IsNullOrWhiteSpace(a) &&
            string.Equals(a.Trim(), cleanStored, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsAddressPresent(string? storedValue, IEnumerable<ActiveNetworkAddress> activeAddresses)
    {
        return IsAddressPresent(storedValue, activeAddresses.Select(a => a.IPAddress));
    }
}

public record ActiveNetworkAddress(
    string InterfaceName,
    string OperationalStatus,
    string AddressFamily,
    string IPAddress);
