using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using GalveBex.Configuration;

namespace GalveBex.Hardware;

/// Reads the weighing scale: open the configured COM port, send "W", read one
/// line, pull out the number. The port is opened per request and closed even on
/// failure so a single-port adapter is never left locked.
public sealed partial class ScaleReader
{
    private const int TimeoutMs = 3000;
    private readonly IConfigProvider _config;

    public ScaleReader(IConfigProvider config) => _config = config;

    public double ReadWeight()
    {
        var scale = _config.Current.Scale;
        if (string.IsNullOrWhiteSpace(scale.ComPort))
            throw new InvalidOperationException("No scale COM port is configured.");

        // A baud rate of zero or less falls back to 9600. ReadLine waits for "\r\n" for up to 3000
        // ms.
        using var port = new SerialPort(scale.ComPort, scale.BaudRate <= 0 ? 9600 : scale.BaudRate)
        {
            ReadTimeout = TimeoutMs,
            WriteTimeout = TimeoutMs,
            NewLine = "\r\n",
            DtrEnable = true,
            RtsEnable = true,
        };

        try
        {
            port.Open();
        }
        catch (Exception ex)
        {
            // Wrapped so every failure reaches the endpoint as InvalidOperationException with the
            // port name.
            throw new InvalidOperationException($"Failed to open {scale.ComPort}: {ex.Message}");
        }

        try
        {
            // Drops stale bytes so the line read next answers this "W", not an earlier reply.
            port.DiscardInBuffer();
            port.Write("W");

            string line;
            try
            {
                line = port.ReadLine();
            }
            catch (TimeoutException)
            {
                throw new InvalidOperationException("Scale did not respond in time.");
            }

            line = line.Trim();
            // Takes the first number in the line and ignores units or a leading "+". For example,
            // "ST +1.250 kg" gives 1.25.
            var match = NumberRegex().Match(line);
            if (!match.Success || !double.TryParse(match.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var weight))
                throw new InvalidOperationException($"Unexpected scale response: \"{line}\".");

            return weight;
        }
        finally
        {
            // Closed here even on exceptions. Close errors are swallowed so they never mask the
            // real failure.
            try { port.Close(); } catch { /* already closed */ }
        }
    }

    [GeneratedRegex(@"-?\d+(\.\d+)?")]
    private static partial Regex NumberRegex();
}
