using System.Drawing.Printing;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;
using GalveBex.Models;

namespace GalveBex.Hardware;

public sealed partial class PrinterCatalog
{
    // Hide soft/virtual printer queues from the dropdowns.
    private static readonly string[] VirtualPrinterMarkers =
        { "print to pdf", "xps document writer", "onenote", "fax", "microsoft print", "send to onenote", "adobe pdf" };

    // WMI can hang; give it this long before giving up and answering without data.
    private static readonly TimeSpan WmiBudget = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Substring match, ignoring case. Any queue whose name contains "fax", such as "Fax Room
    /// Laser", is hidden too.
    /// </summary>
    public static bool IsRealPrinter(string name) =>
        !VirtualPrinterMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<PrinterInfo> ListPrinters()
    {
        var defaultName = "";
        // If this fails, defaultName stays empty. Listed names are never blank, so no printer is
        // then marked default.
        try { defaultName = new PrinterSettings().PrinterName ?? ""; }
        catch { /* no default printer configured */ }

        var names = new List<string>();
        try
        {
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                if (!string.IsNullOrWhiteSpace(name) && IsRealPrinter(name))
                    names.Add(name);
            }
        }
        catch { /* spooler unavailable */ }

        // Best-effort: WMI can be slow/hang, and a miss must not break the
        // listing -- an unknown name is treated as online (benefit of doubt).
        var onlineByName = RunWithBudget(QueryPrinterOnlineState, WmiBudget)
            ?? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // A printer absent from the WMI result, or every printer when the query timed out, counts
        // as online.
        return names.Select(name => new PrinterInfo(
            name,
            string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
            !onlineByName.TryGetValue(name, out var online) || online)).ToList();
    }

    public IReadOnlyList<SerialPortInfo> ListSerialPorts()
    {
        // SerialPort.GetPortNames has no friendly names; WMI supplies them
        // ("Silicon Labs CP210x USB to UART Bridge (COM4)"). WMI may be slow,
        // so the portion that needs it degrades gracefully while GetPortNames stays fast.
        var names = SerialPort.GetPortNames()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Ports with no WMI description get a null description rather than being dropped.
        var descriptions = RunWithBudget(QuerySerialPortDescriptions, WmiBudget)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        return names.Select(n => new SerialPortInfo(n, descriptions.GetValueOrDefault(n))).ToList();
    }

    private static T? RunWithBudget<T>(Func<T> work, TimeSpan budget) where T : class
    {
        try
        {
            // Wait does not cancel the work. On timeout the WMI query keeps running in the
            // background and its result is discarded. A faulted task also yields null.
            var task = Task.Run(work);
            return task.Wait(budget) ? task.Result : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Forward-only, non-rewindable enumeration, with the same timeout applied to each WMI wait, so
    /// searcher.Get() may be enumerated only once.
    /// </summary>
    private static System.Management.EnumerationOptions BoundedEnumeration() => new()
    {
        Timeout = WmiBudget,
        ReturnImmediately = true,
        Rewindable = false,
    };

    /// Printer name -> reachable, straight from Windows' own offline flag
    /// (Win32_Printer.WorkOffline).
    private static Dictionary<string, bool> QueryPrinterOnlineState()
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var scope = new ManagementScope(@"\\.\root\cimv2");
        var query = new ObjectQuery("SELECT Name, WorkOffline FROM Win32_Printer");
        using var searcher = new ManagementObjectSearcher(scope, query, BoundedEnumeration());
        foreach (ManagementObject printer in searcher.Get())
        {
            using (printer)
            {
                if (printer["Name"] is not string name || string.IsNullOrEmpty(name)) continue;
                // A missing or null WorkOffline counts as online.
                var offline = printer["WorkOffline"] as bool? ?? false;
                // If two entries share a name, the last one wins.
                result[name] = !offline;
            }
        }
        return result;
    }

    /// <summary>
    /// Captures "COM4" from "... (COM4)". Only the first parenthesised COM name in a device name is
    /// used.
    /// </summary>
    [GeneratedRegex(@"\((COM\d+)\)")]
    private static partial Regex ComPortRegex();

    /// COM port (e.g. "COM4") -> PnP friendly name that carries it, e.g.
    /// "Silicon Labs CP210x USB to UART Bridge (COM4)". Scoping the WMI query
    /// to names already containing "(COM" keeps the enumeration small.
    private static Dictionary<string, string> QuerySerialPortDescriptions()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var scope = new ManagementScope(@"\\.\root\cimv2");
        var query = new ObjectQuery("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
        using var searcher = new ManagementObjectSearcher(scope, query, BoundedEnumeration());
        foreach (ManagementObject device in searcher.Get())
        {
            using (device)
            {
                if (device["Name"] is not string name || string.IsNullOrEmpty(name)) continue;
                var match = ComPortRegex().Match(name);
                if (!match.Success) continue;
                // When two devices claim the same port, the last one enumerated wins.
                result[match.Groups[1].Value] = name;
            }
        }
        return result;
    }
}
