// Stand-in for the central server, which can't be had here: the four POST routes that
// FirebirdServis calls, bound to 127.0.0.1 on the RestAPI port of BusManager's appsettings.json.
// It prints what it receives and keeps it in memory while it runs.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var menadzeri = new ConcurrentDictionary<string, JsonObject>();
var instance = new ConcurrentDictionary<string, JsonObject>();
var logovi = new ConcurrentQueue<JsonObject>();

async Task<JsonObject> Primi(HttpRequest zahtev)
{
    var telo = await new StreamReader(zahtev.Body).ReadToEndAsync();
    Console.WriteLine($"{zahtev.Path} {telo}");
    return JsonNode.Parse(telo)!["info"]![0]!.AsObject();
}

// the stored instances whose MENADZER is the posted manager's GUID
IResult InstanceMenadzera(JsonObject menadzer) => Results.Json(instance.Values
    .Where(i => (string?)i["MENADZER"] == (string?)menadzer["GUID"])
    .Select(i => new { guid = (string?)i["GUID"], baza = (string?)i["BAZA"] }));

app.MapPost("/prijavaMenadzer", async (HttpRequest zahtev) =>
{
    var menadzer = await Primi(zahtev);
    menadzeri[(string)menadzer["GUID"]!] = menadzer;
    return InstanceMenadzera(menadzer);
});
app.MapPost("/instanceMenadzer", async (HttpRequest zahtev) => InstanceMenadzera(await Primi(zahtev)));
app.MapPost("/prijava", async (HttpRequest zahtev) =>
{
    var instanca = await Primi(zahtev);
    instance[(string)instanca["GUID"]!] = instanca;
    return Results.Ok();
});
app.MapPost("/upisiLog", async (HttpRequest zahtev) =>
{
    logovi.Enqueue(await Primi(zahtev));
    return Results.Ok();
});

app.Run($"http://127.0.0.1:{app.Configuration["RestAPI:Port"]}");
