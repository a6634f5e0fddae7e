using System.Text.Json;
using System.Text.Json.Nodes;
using static BusManager.Tests.BusManagerProces;

namespace BusManager.Tests;

/// <summary>Passes of the program against Firebird and the central server's stand-in.</summary>
[Collection("Program")]
public class FirebirdProlazTests
{
    private static int Broj(string connString, string sql, string guid) =>
        Convert.ToInt32(Skalar(connString, sql, ("@guid", guid)));

    /// <summary>The program with a default installation and a stand-in of its own, started.</summary>
    private static BusManagerProces PokreniSaInstancom(string? pibUdaljeneBaze = null)
    {
        var port = SlobodanPort();
        var program = new BusManagerProces(p => p["RestAPI"]!["Port"] = port);
        program.NapraviInstancu();
        if (pibUdaljeneBaze != null) Skalar(program.BazaUdaljena, "update tblhost set PIB = @pib", ("@pib", pibUdaljeneBaze));
        program.PokreniStub(port);
        program.Pokreni();
        return program;
    }

    [Fact]
    public void PrviProlaz_PodrazumevanaInstancaJePrijavljenaNaServeruIUSvojojBazi()
    {
        using var program = PokreniSaInstancom();
        Assert.True(Cekaj(() => program.Primljeno("/prijava").Count == 1), program.Izlaz + program.Stub);

        Assert.Contains(program.Primljeno("/prijavaMenadzer"), m => (string?)m["GUID"] == program.GuidMenadzera);
        var instanca = program.Primljeno("/prijava")[0];
        Assert.Equal(program.GuidInstance, (string?)instanca["GUID"]);
        Assert.Equal(program.BazaLokalna, (string?)instanca["BAZA"]);
        Assert.Equal("100000001", (string?)instanca["PIB"]);
        Assert.Equal("Maloprodaja", (string?)instanca["MAGACIN"]);

        var baza = program.BazaLokalna;
        Assert.True(Cekaj(() => Broj(baza, "select count(*) from tbl_instance where GUID = @guid", program.GuidInstance) == 1));
        Assert.Equal(1, Broj(baza, "select count(*) from tbl_menadzeri where GUID = @guid", program.GuidMenadzera));
        Assert.True(Cekaj(() => Broj(baza, "select count(*) from tbl_log_poruke where KLIJENT_ID = @guid and PRENETO_NA_SERVER = 1", program.GuidInstance) > 0
            && Broj(baza, "select count(*) from tbl_log_poruke where KLIJENT_ID = @guid and PRENETO_NA_SERVER = 0", program.GuidInstance) == 0));
        // the times are this day's, whatever the culture's date separator
        Assert.InRange((DateTime)Skalar(baza, "select IZMENA from tbl_menadzeri where GUID = @guid", ("@guid", program.GuidMenadzera))!, DateTime.Now.AddHours(-1), DateTime.Now);
        Assert.InRange((DateTime)Skalar(baza, "select min(VREME) from tbl_log_poruke where KLIJENT_ID = @guid", ("@guid", program.GuidInstance))!, DateTime.Now.AddHours(-1), DateTime.Now);
    }

    [Fact]
    public void PrviProlaz_BazeSaRazlicitimPibom_InstancaNijeDodata()
    {
        using var program = PokreniSaInstancom("200000002");
        Assert.True(Cekaj(() => program.Izlaz.Contains("Servis se pokrece")), program.Izlaz);

        Assert.Empty(program.Primljeno("/prijava"));
        Assert.DoesNotContain("Dodata nova instanca", program.Izlaz);
    }

    [Fact]
    public void DrugiStart_InstancaSaServeraSePopunjavaIzSvojeBaze()
    {
        using var program = PokreniSaInstancom();
        Assert.True(Cekaj(() => program.Primljeno("/prijava").Count == 1), program.Izlaz + program.Stub);
        program.Zaustavi();

        var baza = program.BazaLokalna;
        Skalar(baza, "update tbl_instance set NADIMAK = @nadimak, MENADZER = null", ("@nadimak", "Kasa 1"));
        Skalar(baza, "delete from tbl_menadzeri");
        File.SetLastWriteTime(Path.Combine(program.Instanca, "CashIT.exe"), new DateTime(2021, 3, 4, 12, 0, 0));
        program.Pokreni();
        Assert.True(Cekaj(() => program.Primljeno("/prijava").Count == 3), program.Izlaz + program.Stub);

        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(program.Dir, "instance.json")))!.AsArray();
        Assert.Equal(program.GuidInstance, (string?)json.Single()!["GUID"]);
        Assert.Equal(baza, (string?)json.Single()!["Baza"]);
        var instanca = program.Primljeno("/prijava")[2];
        Assert.Equal("Kasa 1", (string?)instanca["NADIMAK"]);
        Assert.Equal("100000001", (string?)instanca["PIB"]);
        Assert.Equal(@"c:\bus\c11", (string?)instanca["DIR"]);
        Assert.True(Cekaj(() => Skalar(baza, "select VERZIJA_CASHIT from tbl_instance where GUID = @guid", ("@guid", program.GuidInstance)) as string == "20210304"));
        Assert.Equal(1, Broj(baza, "select count(*) from tbl_menadzeri where GUID = @guid", program.GuidMenadzera));
        Assert.Equal(program.GuidMenadzera, Skalar(baza, "select MENADZER from tbl_instance where GUID = @guid", ("@guid", program.GuidInstance)));
    }

    [Fact]
    public void DrugiStart_NedostupnaBazaSaServera_PrijavaIdeDoKraja()
    {
        using var program = PokreniSaInstancom();
        Assert.True(Cekaj(() => program.Primljeno("/prijava").Count == 1), program.Izlaz + program.Stub);
        program.Zaustavi();

        var nedostupna = new { GUID = "NEDOSTUPNA", BAZA = program.BazaLokalna.Replace("_lokal.fdb", "_nema.fdb"), MENADZER = program.GuidMenadzera };
        using (var http = new HttpClient())
            http.PostAsync($"http://127.0.0.1:{program.PortStuba}/prijava", new StringContent(JsonSerializer.Serialize(new { info = new[] { nedostupna } }))).Result.EnsureSuccessStatusCode();
        program.Pokreni();

        // the manager is written into the installations after the unreachable one too
        Assert.True(Cekaj(() => program.Izlaz.Contains("Servis se pokrece")), program.Izlaz);
        Assert.Contains("Prijava zavrsena.", program.Izlaz);
    }
}
