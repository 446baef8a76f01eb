/*
 * Checks that the built setup assembly embeds a zip payload holding both the browser executable
 * and its uninstaller.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace SeraSetup.Tests;

public class PayloadTests
{
    [Fact]
    public void SetupEmbedsTheAppAndItsUninstaller()
    {
        var setup = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SeraSetup.dll"));
        // GetManifestResourceStream returns null when no resource has exactly this case-sensitive
        // name, so the next assertion catches a renamed or missing payload.
        using var payload = setup.GetManifestResourceStream("SeraSetup.payload.zip");
        Assert.NotNull(payload);
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        Assert.NotNull(archive.GetEntry("SeraBrowser.exe"));
        Assert.NotNull(archive.GetEntry("Uninstall.exe"));
    }
}
