/*
 * Tests /update/check and /update/apply against a manifest, latest.json, and an installer
 * published under STUBS_OUT/updates/hardware-service. The manifest and the installer path are read
 * from disk each time they are used. Each test first sets manifestUrl, because the stored config
 * is shared with the other tests.
 */
using System.Text.Json;
using GalveBex.Configuration;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace GalveBex.Tests;

public sealed class UpdateTests(WebApplicationFactory<Program> factory) : ApiTest(factory)
{
    private static readonly string Published = Path.Combine(StubsOut, "updates", "hardware-service");

    private static JsonElement Manifest =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Published, "latest.json"))).RootElement;

    /// <summary>
    /// The installer's file name is the last path segment of the manifest's x64 URL.
    /// </summary>
    private static string Installer =>
        Path.Combine(Published, Path.GetFileName(new Uri(Manifest.GetProperty("x64").GetString()!).LocalPath));

    /// <summary>
    /// Restores the default manifest URL from a fresh ServiceConfig, so a previous test's URL
    /// cannot leak into this one.
    /// </summary>
    private Task UseDefaultManifest() =>
        PutConfig($$"""{ "update": { "manifestUrl": "{{new ServiceConfig().Update.ManifestUrl}}" } }""");

    [Fact]
    public async Task Check_WithTheDefaultSettings_FindsThePublishedVersion()
    {
        await UseDefaultManifest();

        var status = await Json(await Client.GetAsync("/update/check"));

        Assert.Equal(Manifest.GetProperty("version").GetString(), status.GetProperty("latestVersion").GetString());
        Assert.True(status.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal(Manifest.GetProperty("x64").GetString(), status.GetProperty("downloadUrl").GetString());
    }

    [Fact]
    public async Task Check_UntrustedManifest_IsRefused()
    {
        // A manifest URL on another host must be refused with this exact error.
        await PutConfig("""{ "update": { "manifestUrl": "http://updates.vendor-updates.example/hardware-service/latest.json" } }""");

        var status = await Json(await Client.GetAsync("/update/check"));

        Assert.False(status.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal("Update manifest URL is not configured / not trusted.", status.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Apply_LaunchesTheDownloadedInstaller()
    {
        await UseDefaultManifest();
        var log = Path.Combine(StubsOut, "launched.log");
        // Deleting the log first means its presence afterwards shows that an installer was
        // launched. File.Delete does not fail when the file is missing.
        File.Delete(log);

        var result = await Json(await Client.PostAsync("/update/apply", null));

        Assert.True(result.GetProperty("scheduled").GetBoolean());
        var launched = File.ReadAllText(log).Trim();
        // The log holds the path of the launched file, whose bytes must equal the published
        // installer's.
        Assert.Equal(File.ReadAllBytes(Installer), File.ReadAllBytes(launched));
    }

    [Fact]
    public async Task Apply_InstallerNotMatchingItsChecksum_IsNotLaunched()
    {
        await UseDefaultManifest();
        var log = Path.Combine(StubsOut, "launched.log");
        File.Delete(log);
        var published = File.ReadAllBytes(Installer);
        // Overwrites the installer with zeros of the same length, so only the checksum can tell it
        // apart. The finally block restores the original for the other tests.
        File.WriteAllBytes(Installer, new byte[published.Length]);
        try
        {
            var result = await Json(await Client.PostAsync("/update/apply", null));

            Assert.False(result.GetProperty("scheduled").GetBoolean());
            Assert.False(File.Exists(log));
        }
        finally
        {
            File.WriteAllBytes(Installer, published);
        }
    }
}
