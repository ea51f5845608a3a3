/*
 * Prints a PrintRequest on the Windows printer bound to its role, and opens the cash drawer
 * through the terminal printer. PNG data is printed as it is. Other data is taken as UTF-8 HTML or
 * text and rendered to a PNG screenshot by a headless Chromium-based browser through
 * PuppeteerSharp. The resulting bitmap is drawn through System.Drawing printing. The terminal role
 * is treated as a thermal roll: it has no margins, and its page height is derived from the image's
 * aspect ratio. The drawer pulse skips the driver and goes to the spooler as raw bytes through
 * winspool P/Invoke, either after a print or on its own.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using GalveBex.Configuration;
using GalveBex.Models;
using PuppeteerSharp;

namespace GalveBex.Services;

/// Prints a PrintRequest on the printer bound to its role, and pulses the cash
/// drawer wired to the terminal (thermal) printer.
public sealed class PrintService
{
    /// <summary>
    /// The standard eight-byte PNG file signature, used to tell image data from markup.
    /// </summary>
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    // ESC p 0 25 250: pulse drawer pin 2 for 50 ms on, 500 ms off.
    private static readonly byte[] DrawerPulse = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    /// <summary>
    /// Read through Current on every call, so config changes apply to the next print without a
    /// restart.
    /// </summary>
    private readonly IConfigProvider _config;

    public PrintService(IConfigProvider config) => _config = config;

    /// <summary>
    /// Checks the request in a fixed order: role, role enabled, base64, non-empty data, format, and
    /// then a bound printer. A bad request raises ArgumentException, and a missing printer raises
    /// InvalidOperationException. The terminal role cannot be switched off.
    /// </summary>
    public async Task PrintAsync(PrintRequest request, CancellationToken ct)
    {
        var config = _config.Current;
        // Trimmed and lowercased, so "Terminal" or " terminal " selects the terminal printer.
        var role = request.Role.Trim().ToLowerInvariant();
        var (printer, enabled) = role switch
        {
            "terminal" => (config.Printers.Terminal, true),
            "regular" => (config.Printers.Regular, config.RolesEnabled.Regular),
            "greeting" => (config.Printers.Greeting, config.RolesEnabled.Greeting),
            _ => throw new ArgumentException($"Unknown print role \"{request.Role}\"."),
        };
        if (!enabled)
            throw new ArgumentException($"The {role} printer role is switched off.");

        byte[] data;
        // Invalid base64 such as "not base64!" raises FormatException, which is rethrown as an
        // ArgumentException with a message for the caller.
        try { data = Convert.FromBase64String(request.DataBase64); }
        catch (FormatException) { throw new ArgumentException("dataBase64 is not valid base64."); }
        // An empty dataBase64 string decodes to zero bytes and is refused here.
        if (data.Length == 0)
            throw new ArgumentException("Nothing to print: dataBase64 is empty.");

        var format = request.Format.Trim().ToLowerInvariant();
        if (format is not ("png" or "html" or "text"))
            throw new ArgumentException($"Unknown print format \"{request.Format}\".");
        if (string.IsNullOrWhiteSpace(printer))
            throw new InvalidOperationException($"No printer is configured for the {role} role.");

        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printer;
        document.PrinterSettings.Copies = (short)request.Copies;
        var page = document.DefaultPageSettings;
        var thermal = role == "terminal";
        // A thermal page gets zero margins here, but its paper size is set only once the image
        // height is known, further down.
        if (thermal)
        {
            page.Margins = new Margins(0, 0, 0, 0);
        }
        else
        {
            // A page size matches a driver paper either by its name or by its PaperKind name,
            // ignoring case; for example "A4" matches PaperKind.A4. With no match, the driver's
            // default paper stays.
            var paper = document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p =>
                string.Equals(p.PaperName, request.PageSize, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Kind.ToString(), request.PageSize, StringComparison.OrdinalIgnoreCase));
            if (paper != null)
                page.PaperSize = paper;
            page.Landscape = request.Landscape;
        }

        // Printable width in hundredths of an inch.
        var printableWidth = thermal
            ? config.Thermal.PaperWidthMm / 25.4 * 100
            : page.Bounds.Width - page.Margins.Left - page.Margins.Right;

        Bitmap image;
        // The choice rests on the bytes, not on Format: PNG data sent with format "html" is still
        // printed as an image. Format only chooses between HTML and text for other data.
        if (data.AsSpan().StartsWith(PngSignature))
        {
            image = new Bitmap(new MemoryStream(data));
        }
        else
        {
            var text = Encoding.UTF8.GetString(data);
            // Text is HTML-encoded inside a pre block, so characters like < and & print literally
            // in a monospace font.
            var html = format == "text"
                ? $"<pre style=\"margin:0;font-family:monospace\">{WebUtility.HtmlEncode(text)}</pre>"
                : text;
            // Hundredths of an inch are converted to CSS pixels at 96 per inch. For an 80 mm roll,
            // printableWidth is 80 / 25.4 × 100 ≈ 314.96, which gives 302.36 and rounds to 302 px.
            // A positive SourceWidthCssPx overrides this.
            var widthPx = request.SourceWidthCssPx > 0 ? request.SourceWidthCssPx : printableWidth * 96 / 100;
            image = await RenderHtmlAsync(html, (int)Math.Round(widthPx), ct);
        }

        using (image)
        {
            // With Trim on, printed is a new cropped clone, and both bitmaps are disposed.
            using var printed = request.Trim ? TrimBottom(image) : image;
            // The roll height keeps the image's aspect ratio and is rounded up. A 200×100 image on
            // an 80 mm roll gives ceiling(314.96 × 100 / 200) = 158 hundredths, about 40 mm.
            if (thermal)
                page.PaperSize = new PaperSize("Roll", (int)Math.Round(printableWidth),
                    (int)Math.Ceiling(printableWidth * printed.Height / printed.Width));

            // Offsets are converted from millimetres to hundredths of an inch; for example, 2 mm
            // becomes about 7.87.
            var offsetX = (float)(config.Image.OffsetXMm / 25.4 * 100);
            var offsetY = (float)(config.Image.OffsetYMm / 25.4 * 100);
            // Draws the image as one page, scaled to the full width of the printable area. Thermal
            // pages use the whole page bounds, while other pages stay inside the margins.
            document.PrintPage += (_, e) =>
            {
                var area = thermal ? e.PageBounds : e.MarginBounds;
                var width = (float)area.Width;
                var height = width * printed.Height / printed.Width;
                // A non-thermal image that is too tall is shrunk to fit the height, and its aspect
                // ratio is kept. In an area 650 wide and 900 high, a 1000×2000 image would be 1300
                // high, so it becomes 450 wide and 900 high.
                if (!thermal && height > area.Height)
                {
                    width = width * area.Height / height;
                    height = area.Height;
                }
                e.Graphics!.DrawImage(printed, area.X + offsetX, area.Y + offsetY, width, height);
            };
            document.Print();
        }

        // The drawer opens only after Print has returned without throwing.
        if (request.OpenDrawer)
            await OpenDrawerAsync(ct);
    }

    /// <summary>
    /// Runs the blocking spooler calls on the thread pool. The token only prevents the work from
    /// starting if it is already cancelled.
    /// </summary>
    public Task OpenDrawerAsync(CancellationToken ct)
    {
        var printer = _config.Current.Printers.Terminal;
        if (string.IsNullOrWhiteSpace(printer))
            throw new InvalidOperationException("No printer is configured for the terminal role.");
        return Task.Run(() => SendRaw(printer, DrawerPulse), ct);
    }

    /// <summary>
    /// On Windows this is Edge under Program Files (x86); elsewhere it is /usr/bin/chromium.
    /// </summary>
    private static string BrowserPath => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe")
        : "/usr/bin/chromium";

    /// <summary>
    /// Launches a new headless browser for each render and disposes it afterwards. The viewport
    /// sets the layout width, and the full-page screenshot captures the whole document height,
    /// whatever the 100 px viewport height.
    /// </summary>
    private static async Task<Bitmap> RenderHtmlAsync(string html, int widthPx, CancellationToken ct)
    {
        await using var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            Headless = true,
            ExecutablePath = BrowserPath,
            Args = new[] { "--no-sandbox" },
        });
        await using var page = await browser.NewPageAsync();
        await page.SetViewportAsync(new ViewPortOptions { Width = widthPx, Height = 100 });
        await page.SetContentAsync(html);
        // Cancellation is checked only here, after the content has loaded and before the
        // screenshot is taken.
        ct.ThrowIfCancellationRequested();
        var png = await page.ScreenshotDataAsync(new ScreenshotOptions { FullPage = true, Type = ScreenshotType.Png });
        return new Bitmap(new MemoryStream(png));
    }

    /// Cuts the white (or transparent) rows off the bottom of the image.
    private static Bitmap TrimBottom(Bitmap image)
    {
        // Locking the bits as 32bpp ARGB gives four bytes per pixel in blue, green, red, alpha
        // order. Rows are addressed by Stride, because Stride can exceed Width × 4.
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var row = new byte[image.Width * 4];
        var height = image.Height;
        try
        {
            // Scans from the bottom row upward and stops at the first row that is not blank. It
            // always keeps at least one row, so an all-white image crops to 1 pixel high.
            for (; height > 1; height--)
            {
                Marshal.Copy(data.Scan0 + (height - 1) * data.Stride, row, 0, row.Length);
                var white = true;
                for (var i = 0; i < row.Length && white; i += 4)
                    white = row[i + 3] == 0 || (row[i] == 255 && row[i + 1] == 255 && row[i + 2] == 255);
                if (!white)
                    break;
            }
        }
        finally
        {
            // The bits are unlocked before Clone, which needs the bitmap unlocked.
            image.UnlockBits(data);
        }
        return image.Clone(new Rectangle(0, 0, image.Width, height), PixelFormat.Format32bppArgb);
    }

    /// <summary>
    /// The spooler calls must come in this order: open, start the document, start the page, write,
    /// end the page, end the document, close. The RAW data type passes the bytes to the printer
    /// without the driver changing them. The page and the document are ended even when the write
    /// failed, and the handle is closed in every case.
    /// </summary>
    private static void SendRaw(string printer, byte[] bytes)
    {
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero))
            throw new InvalidOperationException($"Printer \"{printer}\" is not available.");
        try
        {
            var doc = new DocInfo { DocName = "Cash drawer", DataType = "RAW" };
            // StartDocPrinter returns a job id, or 0 on failure. Level 1 tells it to read the
            // three-field DocInfo layout.
            if (StartDocPrinter(handle, 1, doc) == 0)
                throw new InvalidOperationException($"Printer \"{printer}\" refused the drawer command.");
            // The write runs only if the page started, and it counts as sent only if every byte
            // was written.
            var sent = StartPagePrinter(handle) && WritePrinter(handle, bytes, bytes.Length, out var written) && written == bytes.Length;
            EndPagePrinter(handle);
            if (!EndDocPrinter(handle) || !sent)
                throw new InvalidOperationException($"Printer \"{printer}\" refused the drawer command.");
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Mirrors the spooler's level-1 document info as three ANSI string pointers. Their order must
    /// not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private sealed class DocInfo
    {
        public string? DocName;
        public string? OutputFile;
        public string? DataType;
    }

    /// <summary>
    /// The ANSI entry point matches CharSet.Ansi on the DocInfo strings.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo doc);

    [DllImport("winspool.Drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.Drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

    [DllImport("winspool.Drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.Drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.Drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
}
