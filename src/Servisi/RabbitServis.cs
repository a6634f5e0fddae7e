using System.Text;
using System.Text.Json;
using BusManager.Modeli;
using RabbitMQ.Client;

namespace BusManager.Servisi;

/// <summary>
/// Publishes the manager's info and log messages to one queue on the broker in
/// ConfigReader.RabbitConfig. Connect keeps an open connection and makes a dropped one anew.
/// </summary>
public class RabbitServis : IRabbitServis
{
    private const string Red = "BusManager";

    public RabbitServis(IConfigReader configReader, IFirebirdServis firebirdServis, ILogger<RabbitServis> logger)
    {
        this.ConfigReader = configReader;
        this.FirebirdServis = firebirdServis;
        this.Logger = logger;
    }

    private IConfigReader ConfigReader { get; init; }
    private IFirebirdServis FirebirdServis { get; init; }
    private ILogger<RabbitServis> Logger { get; init; }
    private IConnection? Konekcija { get; set; }
    private IChannel? Kanal { get; set; }

    public async Task Connect()
    {
        if (Konekcija is { IsOpen: true } && Kanal is { IsOpen: true }) return;
        if (Konekcija != null) await Konekcija.DisposeAsync();
        var rabbit = ConfigReader.RabbitConfig;
        var factory = new ConnectionFactory { HostName = rabbit.HostName, Port = rabbit.Port, UserName = rabbit.UserName, Password = rabbit.Password };
        Konekcija = await factory.CreateConnectionAsync();
        Kanal = await Konekcija.CreateChannelAsync();
        await Kanal.QueueDeclareAsync(Red, durable: true, exclusive: false, autoDelete: false);
    }

    public async Task PosaljiInfo(string guid, string startStop, bool ok, string tekst)
    {
        if (Kanal == null) throw new InvalidOperationException("Nema konekcije na Rabbit");
        var poruka = JsonSerializer.Serialize(new { GUID = guid, START_STOP = startStop, OK = ok, TEKST = tekst });
        await Kanal.BasicPublishAsync(string.Empty, Red, Encoding.UTF8.GetBytes(poruka));
    }

    /// <summary>
    /// Never throws: a failed send is only logged locally, so the caller's pass goes on.
    /// </summary>
    public async Task Loguj(LogArgs args)
    {
        await FirebirdServis.UpisiLog(args.Instanca, args.Severity, args.Poruka);
        if (!args.Rabbit) return;
        try
        {
            var guid = string.IsNullOrEmpty(args.RabbitGuidZa) ? ConfigReader.RabbitConfig.GUID : args.RabbitGuidZa;
            await PosaljiInfo(guid, args.StartStop, args.Uspeh, args.Poruka);
        }
        catch (Exception ex)
        {
            Logger.LogError("Greska pri slanju na Rabbit: {greska}", ex.Message);
        }
    }
}
