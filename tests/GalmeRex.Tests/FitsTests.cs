/*
 * Writes small 64 × 64 FITS files with chosen header cards and checks how Fits.Read scales stored
 * values, bins Bayer cells and refuses files it cannot use. Stored values are big-endian 16-bit
 * integers with BZERO 32768 and BSCALE 2, so each expected pixel is stored × 2 + 32768.
 */
using System.Buffers.Binary;

namespace GalmeRex.Tests;

public class FitsTests
{
    static Dictionary<string, string> Cards(string bitpix = "16", string? bayer = null, string type = "'Light'")
    {
        var cards = new Dictionary<string, string>
        {
            ["SIMPLE"] = "T", ["BITPIX"] = bitpix, ["NAXIS"] = "2", ["NAXIS1"] = "64", ["NAXIS2"] = "64",
            ["BZERO"] = "32768", ["BSCALE"] = "2", ["IMAGETYP"] = type,
        };
        if (bayer is not null) cards["BAYERPAT"] = bayer;
        return cards;
    }

    static byte[] Raw(Func<int, short> value)
    {
        var data = new byte[64 * 64 * 2];
        for (var i = 0; i < 64 * 64; i++) BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(2 * i), value(i));
        return data;
    }

    [Fact]
    public void ReadScalesStoredValuesAndBinsBayerCells()
    {
        using var temp = new TempFolder();
        var mono = Path.Combine(temp.Path, "mono.fit");
        Lights.WriteRaw(mono, Cards(), Raw(i => (short)(i % 100 - 50)));
        var plane = Fits.Read(mono);
        Assert.Equal((64, 64, 1), (plane.Width, plane.Height, plane.Scale));
        // Pixel 0 stores 0 % 100 − 50 = −50, which reads as −100 + 32768 = 32668.
        Assert.Equal(-50 * 2 + 32768, plane.Pixels[0]);
        Assert.Equal(49 * 2 + 32768, plane.Pixels[99]);

        var bayer = Path.Combine(temp.Path, "bayer.fit");
        Lights.WriteRaw(bayer, Cards(bayer: "'RGGB'"), Raw(i => (short)(i % 64 + i / 64 * 100)));
        var binned = Fits.Read(bayer);
        // The RGGB pattern halves each side and reports a scale of 2, where mono reported 1.
        Assert.Equal((32, 32, 2), (binned.Width, binned.Height, binned.Scale));
        // Output (1, 0) averages columns 2 and 3 of rows 0 and 1: raw 2, 3, 102, 103.
        Assert.Equal(52.5 * 2 + 32768, binned.Pixels[1]);
    }

    [Fact]
    public void InspectAndReadRefuseWhatTheyCannotUse()
    {
        using var temp = new TempFolder();
        string Write(string name, Dictionary<string, string> cards, byte[] data)
        {
            var path = Path.Combine(temp.Path, name);
            Lights.WriteRaw(path, cards, data);
            return path;
        }
        // Only the image type differs from a light, and Inspect already refuses it.
        var dark = Write("dark.fit", Cards(type: "'Dark Frame'"), Raw(_ => 0));
        Assert.Equal("Not a light frame", Assert.Throws<InvalidDataException>(() => Fits.Inspect(dark)).Message);
        // Ten rows instead of 64 give 1280 bytes, padded to one 2880-byte block, which is short of
        // the 8192 bytes the header asks for.
        var truncated = Write("truncated.fit", Cards(), new byte[64 * 10 * 2]);
        Assert.Equal("Truncated FITS pixels", Assert.Throws<InvalidDataException>(() => Fits.Read(truncated)).Message);
        var odd = Write("odd.fit", Cards(bitpix: "24"), new byte[64 * 64 * 3]);
        Assert.Equal("Unsupported FITS BITPIX", Assert.Throws<InvalidDataException>(() => Fits.Read(odd)).Message);
    }
}
