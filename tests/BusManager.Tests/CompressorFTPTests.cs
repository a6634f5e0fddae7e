using BusManager.Servisi;
using Microsoft.Extensions.Logging.Abstractions;

namespace BusManager.Tests;

/// <summary>Compressor against Debian's 7za and FTPServis against the FTP server started for the tests.</summary>
public class CompressorFTPTests
{
    private readonly ConfigReader configReader = PravilaTests.NapraviConfigReader();

    public CompressorFTPTests()
    {
        var sedamZ = Path.Combine(configReader.WorkingDir, "7za.exe");
        if (!File.Exists(sedamZ)) File.CreateSymbolicLink(sedamZ, "/usr/bin/7za");
    }

    [Fact]
    public void CompressPaDecompress_VracaBajtoveUArchIBriseArhivu()
    {
        var fajl = Path.Combine(Directory.CreateTempSubdirectory("compressor").FullName, "podaci.fdb");
        var bajtovi = Guid.NewGuid().ToByteArray();
        File.WriteAllBytes(fajl, bajtovi);
        var compressor = new Compressor(configReader);

        var (uspeh, arhiva) = compressor.Compress(fajl);
        Assert.True(uspeh);
        Assert.Equal(Path.Combine(configReader.WorkingDir, "podaci.7z"), arhiva);
        Assert.True(compressor.Decompress(arhiva));
        Assert.Equal(bajtovi, File.ReadAllBytes(Path.Combine(configReader.WorkingDir, "arch", "podaci.fdb")));
        Assert.False(File.Exists(arhiva));
    }

    [Fact]
    public void CompressIDecompress_GreskaAlata_VracajuFalseIArhivaOstaje()
    {
        var compressor = new Compressor(configReader);
        Assert.Equal((false, ""), compressor.Compress(Path.Combine(configReader.WorkingDir, "nema.fdb")));

        var arhiva = Path.Combine(configReader.WorkingDir, "osteceno.7z");
        File.WriteAllBytes(arhiva, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C]);
        Assert.False(compressor.Decompress(arhiva));
        Assert.True(File.Exists(arhiva));
    }

    [Fact]
    public void UploadPaDownload_VracaBajtove_NepostojeciFajlVracaFalse()
    {
        var ftp = new FTPServis(configReader, NullLogger<FTPServis>.Instance);
        var ime = $"update{Guid.NewGuid():N}.7z";
        var putanja = Path.Combine(configReader.WorkingDir, ime);
        var bajtovi = Guid.NewGuid().ToByteArray();
        File.WriteAllBytes(putanja, bajtovi);

        Assert.True(ftp.Upload(ime));
        File.Delete(putanja);
        Assert.True(ftp.Download(ime));
        Assert.Equal(bajtovi, File.ReadAllBytes(putanja));
        Assert.False(ftp.Download("nema" + ime));
    }
}
