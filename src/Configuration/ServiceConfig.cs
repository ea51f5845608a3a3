namespace GalveBex.Configuration;

/// <summary>
/// Initializer values are the defaults used for a missing or unreadable file and for fields absent
/// from config.json.
/// </summary>
public sealed class ServiceConfig
{
    public int Port { get; set; } = 9110;
    public List<string> CorsOrigins { get; set; } = new() { "https://*.pos-vendor.example" };
    public PrinterRoles Printers { get; set; } = new();
    public RolesEnabledConfig RolesEnabled { get; set; } = new();
    public ThermalConfig Thermal { get; set; } = new();
    public ImageConfig Image { get; set; } = new();
    public ScaleConfig Scale { get; set; } = new();
    public UpdateConfig Update { get; set; } = new();
}

public sealed class UpdateConfig
{
    public string ManifestUrl { get; set; } = "https://updates.vendor-updates.example/hardware-service/latest.json";
}

public sealed class RolesEnabledConfig
{
    public bool Regular { get; set; } = true;
    public bool Greeting { get; set; } = true;
}

public sealed class ImageConfig
{
    public double OffsetXMm { get; set; } = 0;
    public double OffsetYMm { get; set; } = 0;
}

public sealed class PrinterRoles
{
    public string Terminal { get; set; } = "";
    public string Regular { get; set; } = "";
    public string Greeting { get; set; } = "";
}

public sealed class ThermalConfig
{
    public double PaperWidthMm { get; set; } = 80;
}

public sealed class ScaleConfig
{
    /// <summary>
    /// Empty or whitespace means no scale, and ReadWeight refuses to run.
    /// </summary>
    public string ComPort { get; set; } = "";
    /// <summary>
    /// ScaleReader uses 9600 in place of zero or negative values.
    /// </summary>
    public int BaudRate { get; set; } = 9600;
}
