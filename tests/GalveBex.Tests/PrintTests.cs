/*
 * End-to-end tests post to /print and /drawer/open on the in-process host, then watch the printer
 * stub's queue folders for new job files. Each test first binds the three queues, with the
 * greeting role switched off. Before each request the test takes a snapshot of the existing jobs,
 * and only files added after it count.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace GalveBex.Tests;

public sealed class PrintTests(WebApplicationFactory<Program> factory) : ApiTest(factory)
{
    /// <summary>
    /// The same bytes as the service's drawer pulse; a drawer job file must contain exactly these.
    /// </summary>
    private static readonly byte[] DrawerPulse = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    /// <summary>
    /// Greeting is bound to a queue but disabled, so a greeting request fails for being switched
    /// off, not for having no printer.
    /// </summary>
    private const string BindPrinters =
        """{ "printers": { "terminal": "Receipt80", "regular": "OfficeA4", "greeting": "Greeting" }, "rolesEnabled": { "regular": true, "greeting": false } }""";

    [Fact]
    public async Task Png_ForTheTerminal_PrintsOnTheRollThenOpensTheDrawer()
    {
        await PutConfig(BindPrinters);
        using var bitmap = new Bitmap(200, 100);
        using (var g = Graphics.FromImage(bitmap))
            g.FillRectangle(Brushes.Black, 20, 20, 160, 60);
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        var before = Jobs("Receipt80");

        // Sends PNG bytes labelled "html" with the role capitalised. This checks that the role
        // ignores case and that PNG data is detected by its signature.
        var response = await Client.PostAsJsonAsync("/print",
            new { role = "Terminal", format = "html", dataBase64 = Convert.ToBase64String(png.ToArray()), openDrawer = true });

        Assert.True((await Json(response)).GetProperty("ok").GetBoolean());
        // Expects two jobs on the queue: the printed image and then the raw drawer pulse.
        var jobs = await WaitForJobs("Receipt80", before, 2);
        // 32 mm is 80 mm × 80 / 200, the height left after the transparent rows 80 to 99 below the
        // rectangle are trimmed away.
        Assert.Contains("%%DocumentMedia: 80x32mm", File.ReadAllText(jobs[0]));
        Assert.Equal(DrawerPulse, File.ReadAllBytes(jobs[1]));
    }

    [Fact]
    public async Task Html_ForTheRegularRole_PrintsOnA4()
    {
        await PutConfig(BindPrinters);
        var html = "<html><body><h1>Invoice 1001</h1><p>Total 19.40</p></body></html>";
        var before = Jobs("OfficeA4");

        var response = await Client.PostAsJsonAsync("/print",
            new { role = "regular", format = "html", dataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(html)), pageSize = "A4" });

        Assert.True((await Json(response)).GetProperty("ok").GetBoolean());
        var jobs = await WaitForJobs("OfficeA4", before, 1);
        // 595 by 842 points is A4 in PostScript points, 72 to the inch.
        Assert.Matches(@"%%DocumentMedia: \S+ 595 842 ", File.ReadAllText(jobs[0]));
    }

    [Fact]
    public async Task OpenDrawer_SendsThePulseToTheTerminalPrinter()
    {
        await PutConfig(BindPrinters);
        var before = Jobs("Receipt80");

        var response = await Client.PostAsync("/drawer/open", null);

        Assert.True((await Json(response)).GetProperty("ok").GetBoolean());
        Assert.Equal(DrawerPulse, File.ReadAllBytes((await WaitForJobs("Receipt80", before, 1))[0]));
    }

    /// <summary>
    /// Covers empty data, invalid base64, an unknown role and a disabled role.
    /// </summary>
    [Theory]
    [InlineData("terminal", "")]
    [InlineData("terminal", "not base64!")]
    [InlineData("kitchen", "aGk=")]
    [InlineData("greeting", "aGk=")]
    public async Task WrongRequest_Answers400(string role, string dataBase64)
    {
        await PutConfig(BindPrinters);

        var response = await Client.PostAsJsonAsync("/print", new { role, format = "text", dataBase64 });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.False(string.IsNullOrEmpty((await Json(response)).GetProperty("error").GetString()));
    }

    /// <summary>
    /// Files ending in .part are left out, and the names are sorted.
    /// </summary>
    private static string[] Jobs(string queue) =>
        Directory.GetFiles(Path.Combine(StubsOut, "printers", queue), "job-*").Where(f => !f.EndsWith(".part")).Order().ToArray();

    private static async Task<string[]> WaitForJobs(string queue, string[] before, int count)
    {
        // Polls up to 120 times every 500 ms, about one minute, and then throws TimeoutException.
        for (var i = 0; i < 120; i++)
        {
            var jobs = Jobs(queue).Except(before).ToArray();
            if (jobs.Length >= count)
                return jobs;
            await Task.Delay(500);
        }
        throw new TimeoutException($"{queue} did not receive {count} job(s).");
    }
}
