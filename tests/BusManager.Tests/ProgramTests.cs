using System.Text.Json.Nodes;
using RabbitMQ.Client;
using static BusManager.Tests.BusManagerProces;

namespace BusManager.Tests;

/// <summary>The program as the start command starts it; one at a time, since they share the broker.</summary>
[Collection("Program")]
public class ProgramTests
{
    [Fact]
    public void PrviProlaz_SaIsporucenimPodesavanjima_LogujeIStajeNaZahtev()
    {
        using var program = new BusManagerProces();
        program.Pokreni();
        Assert.True(Cekaj(() => program.Izlaz.Contains("Servis se pokrece")), program.Izlaz);

        program.Zaustavi();
        Assert.True(program.Proces!.HasExited);
        Assert.Equal(0, program.Proces.ExitCode);
        Assert.Contains("Servis se pokrece", File.ReadAllText(Directory.GetFiles(program.Dir, "log*.txt").Single()));
    }

    [Fact]
    public async Task PrviProlaz_StartPorukaJeURedu_SaGuidomMenadzera()
    {
        using var program = new BusManagerProces();
        program.Pokreni();
        Assert.True(Cekaj(() => program.Izlaz.Contains("Servis se pokrece")), program.Izlaz);

        await using var konekcija = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
        await using var kanal = await konekcija.CreateChannelAsync();
        var poruke = new List<JsonNode>();
        Assert.True(Cekaj(() =>
        {
            while (kanal.BasicGetAsync("BusManager", autoAck: true).Result is { } poruka) poruke.Add(JsonNode.Parse(poruka.Body.Span)!);
            return poruke.Any(p => (string?)p["GUID"] == program.GuidMenadzera && (string?)p["TEKST"] == "Servis se pokrece");
        }), string.Join('\n', poruke));
    }

    [Fact]
    public void BrokerKojiNeSlusa_GreskaSeLogujeIProgramRadiDalje()
    {
        using var program = new BusManagerProces(p => p["RabbitMQ"]!["Port"] = SlobodanPort());
        program.Pokreni();
        Assert.True(Cekaj(() => program.Izlaz.Contains("Greska pri slanju na Rabbit")), program.Izlaz);
        Assert.Contains("Greska u servisu", program.Izlaz);
        Thread.Sleep(1000);
        Assert.False(program.Proces!.HasExited);
    }
}
