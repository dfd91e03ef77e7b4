using System;
using System.IO;
using RalveTix;
using Xunit;

public sealed class BrandingTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "ralvetix-tests", Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    static int PngWidth(byte[] png) => png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];

    [Fact]
    public void ExportWritesIconAndTwoPngs()
    {
        Branding.Export(dir);
        byte[] ico = File.ReadAllBytes(Path.Combine(dir, "RalveTix.ico"));
        Assert.Equal(new byte[] { 0, 0, 1, 0, 7, 0 }, new ArraySegment<byte>(ico, 0, 6));
        Assert.Equal(118, BitConverter.ToInt32(ico, 6 + 12));
        Assert.Equal(0x89, ico[118]);
        Assert.Equal(512, PngWidth(File.ReadAllBytes(Path.Combine(dir, "ralvetix-icon.png"))));
        Assert.Equal(128, PngWidth(File.ReadAllBytes(Path.Combine(dir, "ralvetix-tray.png"))));
    }
}
