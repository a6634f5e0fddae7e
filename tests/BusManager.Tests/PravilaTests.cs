using BusManager.Modeli;
using BusManager.Servisi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace BusManager.Tests;

/// <summary>The rules a pass rests on: dbx lines, an installation's files and instance.json.</summary>
public class PravilaTests
{
    /// <summary>
    /// ConfigReader over the shipped appsettings.json, as Program builds it, with the given settings
    /// over it; one at a time, since the first one writes the guid file.
    /// </summary>
    public static ConfigReader NapraviConfigReader(Dictionary<string, string?>? podesavanja = null)
    {
        lock (typeof(PravilaTests))
            return new(new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
                .AddInMemoryCollection(podesavanja).Build(), NullLogger<ConfigReader>.Instance);
    }

    [Theory]
    [InlineData("server1/3051:/data/kasa.fdb", "server1", "3051", "/data/kasa.fdb")]
    [InlineData(@"C:\bus\baza\kasa.fdb", "localhost", "3050", @"C:\bus\baza\kasa.fdb")]
    [InlineData("a:b:c", "localhost", "3050", "")]
    public void InfoDBX_ParsiraLinijuDbxa(string linija, string server, string port, string baza)
    {
        var dbx = new InfoDBX(linija, "", "SYSDBA", "masterkey");
        Assert.Equal((server, port, baza), (dbx.LokalniServer, dbx.LokalniPort, dbx.LokalnaBaza));
        Assert.Equal($"DataSource={server};Port={port};Database={baza};user=SYSDBA;password=masterkey;Charset=WIN1250;", dbx.ConnStringLokalni);
    }

    [Fact]
    public void ReadGuidIProcitajDbx_CitajuFajloveInstance()
    {
        var configReader = NapraviConfigReader(new() { ["FB:Password"] = "lozinka1" });
        var dir = Directory.CreateTempSubdirectory("instanca").FullName;
        Assert.Equal("Nema guid-a za instancu", Assert.Throws<Exception>(() => configReader.ReadGuid(dir)).Message);
        Assert.Equal("Nema dbx-a", Assert.Throws<Exception>(() => configReader.ProcitajDbx(dir)).Message);

        Directory.CreateDirectory(Path.Combine(dir, "podesavanje"));
        File.WriteAllText(Path.Combine(dir, "podesavanje", "settings.ini"), "[Generalno]\nNaziv=Kasa\n");
        Assert.Throws<Exception>(() => configReader.ReadGuid(dir));
        File.WriteAllText(Path.Combine(dir, "podesavanje", "settings.ini"), "[Generalno]\nGUID = ABC-1\n");
        Assert.Equal("ABC-1", configReader.ReadGuid(dir));

        File.WriteAllText(Path.Combine(dir, "dbxconnections.ini"),
            "[bat_2006]\nDatabase=udaljeni/3051:/data/centrala.fdb\n[ostalo]\nDatabase=/data/ne.fdb\n[baza2006]\nDatabase=/data/kasa.fdb\n");
        var dbx = configReader.ProcitajDbx(dir);
        Assert.Equal(("localhost", "/data/kasa.fdb"), (dbx.LokalniServer, dbx.LokalnaBaza));
        Assert.Equal(("udaljeni", "3051", "/data/centrala.fdb"), (dbx.UdaljenServer, dbx.UdaljeniPort, dbx.UdaljenaBaza));
        Assert.Equal("DataSource=udaljeni;Port=3051;Database=/data/centrala.fdb;user=SYSDBA;password=lozinka1;Charset=WIN1250;", dbx.ConnStringUdaljeni);
        Assert.EndsWith("user=SYSDBA;password=lozinka1;Charset=WIN1250;", configReader.FBConnectionString());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void JSONParser_SpajaPoGuidu()
    {
        var configReader = NapraviConfigReader();
        File.Delete(Path.Combine(configReader.WorkingDir, "instance.json"));
        var parser = new JSONParser(configReader);
        Assert.Empty(parser.ParseJson());

        parser.Update([new() { GUID = "A", Podaci = "baza1" }, new() { GUID = "B", Podaci = "baza2" }]);
        parser.Update([new() { GUID = "A", Podaci = "baza3" }, new() { GUID = "C", Podaci = "baza4" }]);
        Assert.Equal([("A", "baza3"), ("B", "baza2"), ("C", "baza4")], parser.ParseJson().Select(p => (p.GUID, p.Podaci)));
    }
}
