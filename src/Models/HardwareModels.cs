/*
 * Three immutable positional records holding printer, serial-port and scale-reading values.
 */
namespace GalveBex.Models;

public sealed record PrinterInfo(string Name, bool IsDefault, bool Online);

public sealed record SerialPortInfo(string Path, string Description);

/// <summary>
/// Weight and Error are both nullable, independent of Ok.
/// </summary>
public sealed record ScaleResult(bool Ok, double? Weight, string? Error);
