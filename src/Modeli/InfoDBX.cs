using System.Text.RegularExpressions;

namespace BusManager.Modeli;
public record InfoDBX
{
    private readonly string suvaLokalna;
    private readonly string suvaUdaljena;
    private readonly string? lokalniServer;
    private readonly string? lokalniPort;
    private readonly string? lokalnaBaza;
    private readonly string udaljenaBaza;
    private readonly string? udaljeniPort;
    private readonly string udaljenServer;
    private readonly string? connStringLokalni;
    private readonly string? connStringUdaljeni;
    public string SuvaLokalna => suvaLokalna;

    public string SuvaUdaljena => suvaUdaljena;

    public string? LokalniServer => lokalniServer;

    public string? LokalniPort => lokalniPort;

    public string? LokalnaBaza => lokalnaBaza;

    public string UdaljenaBaza => udaljenaBaza;

    public string? UdaljeniPort => udaljeniPort;

    public string UdaljenServer => udaljenServer;

    public string? ConnStringLokalni => connStringLokalni;

    public string? ConnStringUdaljeni => connStringUdaljeni;

    /// <summary>
    /// Both lines go through ParsirajLiniju, so a line the pattern rejects still yields localhost,
    /// port 3050 and an empty database rather than failing here. The user and password are those of
    /// the FB section of the settings.
    /// </summary>
    public InfoDBX(string lokalna, string udaljena, string? korisnik, string? lozinka)
    {
        suvaLokalna = lokalna;
        suvaUdaljena = udaljena;
        var lokalno = ParsirajLiniju(lokalna);
        var udaljeno = ParsirajLiniju(udaljena);
        lokalnaBaza = lokalno.Item1;
        lokalniServer = lokalno.Item2;
        lokalniPort = lokalno.Item3;
        udaljenaBaza = udaljeno.Item1;
        udaljeniPort = udaljeno.Item3;
        udaljenServer = udaljeno.Item2;
        // Connection strings are built once here from the parsed parts, so later changes cannot
        // alter them.
        connStringLokalni = $"DataSource={LokalniServer};Port={LokalniPort};Database={LokalnaBaza};user={korisnik};password={lozinka};Charset=WIN1250;";
        connStringUdaljeni = $"DataSource={UdaljenServer};Port={UdaljeniPort};Database={UdaljenaBaza};user={korisnik};password={lozinka};Charset=WIN1250;";
    }

    /// <summary>
    /// Takes the third ';'-separated field, so it relies on the DataSource;Port;Database order
    /// built above; for the local string it returns LokalnaBaza.
    /// </summary>
    public static string BazaIzConnStringa(string connString) => connString.Split(";")[2].Split("=")[1].Trim();

    /// <summary>
    /// Parsira string i vraća tuple sa bazom, serverom i portom
    /// <code>Format: server/port:baza</code>
    /// <remarks>ako se ne unese server onda je samo baza</remarks>
    /// </summary>
    /// <param name="linija">smer, sa ili bez servera i porta</param>
    /// <returns>Baza,Server,Port</returns>
    private static (string, string, string) ParsirajLiniju(string linija)
    {
        // Defaults used when the line gives only a database: server localhost, port 3050, empty
        // database.
        var rezultat = (String.Empty, "localhost", "3050");

        // Regex za parsiranje DataName putanje
        // Podržava SERVER/PORT:DATABASE format
        Regex linijaRegex = new(@"^(?:(?<server>(?![A-Za-z]:)[^:\/]+)(?:\/(?<port>\d+))?:)?(?<db>(?:[A-Za-z]:\\|\/)[^:\/]+(?:\\[^:\/]+)*|\/[^:\/]+(?:\/[^:\/]+)*|[^:\/]+)$");
        // If the whole line does not match, nothing is thrown and the defaults above are returned
        // unchanged.
        var match = linijaRegex.Match(linija);
        if (match.Success)
        {
            //provjera da li je uneseno nesto u server
            if (match.Groups["server"].Success)
                rezultat.Item2 = match.Groups["server"].Value;
            //provajera da li je uneseno nesto u port
            if (match.Groups["port"].Success)
                rezultat.Item3 = match.Groups["port"].Value;
            //unos baze, ako ne uspije regex da pukne aplikacija
            if (match.Groups["db"].Success)
                rezultat.Item1 = match.Groups["db"].Value;
            else
                throw new Exception("Ne mogu da parsiram: " + linija);
        }
        return rezultat;
    }
}
