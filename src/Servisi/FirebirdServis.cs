/*
 * Registers a manager and the Firebird-backed instances it looks after with REST services, and
 * mirrors the same records into each instance's own database. DohvatiInstance asks the server for
 * pairs of instance GUID and connection string. If the server returns none, it falls back to a
 * default local instance whose two databases must report the same PIB. Each instance is then
 * filled from its TBL_INSTANCE row and sent by PrijavaInstance, which also upserts tbl_menadzeri
 * and tbl_instance. Prijava registers the manager itself and stamps it into every database the
 * server returns. Progress and errors go through UpisiLog, and most failures are caught and logged
 * rather than thrown.
 */
using FirebirdSql.Data.FirebirdClient;
using BusManager.Modeli;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Net.Http;

namespace BusManager.Servisi;

/// <summary>
/// Public members are called from outside; the private wrappers at the end adapt PrijavaInstance to
/// List.ForEach.
/// </summary>
public class FirebirdServis : IFirebirdServis
{
    private readonly ILogger<FirebirdServis> _logger;
    /// <summary>
    /// Supplies the REST endpoints, the manager GUID, the machine's addresses and the readers for
    /// the default instance's guid and dbx files.
    /// </summary>
    private IConfigReader ConfigReader { get; init; }

    /// <summary>
    /// Receives the GUID/connection-string list parsed from the server responses through Update.
    /// </summary>
    private IJSONParser JSONParser { get; init; }


    /// <summary>
    /// Without this registration, .NET only has a small set of encodings such as UTF-8, so Windows
    /// code-page character sets used by a database would not be available to the Firebird client.
    /// </summary>
    public FirebirdServis(IConfigReader configReader, ILogger<FirebirdServis> logger, IJSONParser jsonParser)
    {
        // registracija code page provider
        //  zbog ucitavanja firebird db
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        JSONParser = jsonParser;
        _logger = logger;
        ConfigReader = configReader;
      
    }


    // registruje novu instancu
    public async Task PrijavaInstance(Instanca instanca)
    {
        // Logging with the instance means the message is also inserted into that instance's
        // tbl_log_poruke, before the database is touched below.
        await UpisiLog(instanca, LogLevel.Information, "Krece prijava instance");

        using MemoryStream ms = new MemoryStream();
        // kreiranje json serijalizovanog objekta sa podacima instance

        string pathCashIt = Path.Combine(instanca.Dir, "CashIT.exe");
        // Each version is the file's last write time formatted as eight digits, year then month
        // then day; a missing file gives an empty string.
        string pathPSlanje = Path.Combine(instanca.Dir, "pSlanjePodataka.exe");
        string pathRabbitWrap = Path.Combine(instanca.Dir, "RabbitWrap.dll");

        // The writer must be disposed before ms is read, because disposing flushes its buffered
        // bytes into the stream.
        await using (Utf8JsonWriter writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            // Payloads in this class share one shape: an object holding an "info" array with a
            // single record.
            writer.WriteStartArray("info");

            writer.WriteStartObject();
            writer.WriteString("GUID", instanca.GUID);
            writer.WriteString("IP_ADRESE", instanca.IPAdrese);
            writer.WriteString("NAZIV_RACUNARA", instanca.NazivRacunara);
            // NADIMAK is sent to the service only; neither upsert below writes it to the database.
            writer.WriteString("NADIMAK", instanca.Nadimak);
            writer.WriteString("PIB", instanca.PIB);
            writer.WriteString("MAGACIN", instanca.Magacin);
            writer.WriteString("DIR", instanca.Dir);
            writer.WriteString("BAZA", instanca.Baza);
            writer.WriteString("BAZA_UDALJENA", instanca.BazaUdaljena);
            // These versions are read from disk now, whereas the tbl_instance upsert below uses
            // the Verzija* properties already on the instance.
            writer.WriteString("VERZIJA_CASHIT",File.Exists(pathCashIt)?File.GetLastWriteTime(pathCashIt).ToString("yyyyMMdd"):"");
            writer.WriteString("VERZIJA_SINHRO",File.Exists(pathPSlanje)?File.GetLastWriteTime(pathPSlanje).ToString("yyyyMMdd"):"");
            writer.WriteString("VERZIJA_RABBIT", File.Exists(pathRabbitWrap)? File.GetLastWriteTime(pathRabbitWrap).ToString("yyyyMMdd"):"");
            // MENADZER links the instance to this manager's GUID from the Rabbit configuration.
            writer.WriteString("MENADZER", ConfigReader.RabbitConfig.GUID);

            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        await UpisiLog(instanca,LogLevel.Debug, "Spremno za slanje");
        // Read only after the using block above ended, so the JSON is complete.
        string jsonString = Encoding.UTF8.GetString(ms.ToArray());

        // prosledjivanje POST zahteva
        using var httpClient = new HttpClient();
        // A failed POST is only logged; the database upserts below still run.
        try
        {
            // cuvanje JSON-a u StringContent objektu koji prosledjujemo
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            // saljemo zahtev mikroservisu
            var response = await httpClient.PostAsync(ConfigReader.PrijavaInstanceRest, content);
            // This message is logged after PostAsync has already returned.
            await UpisiLog(instanca, LogLevel.Debug, "Slanje prijave instance krece");

            // ukoliko odgovor nije OK baca izuetak
            response.EnsureSuccessStatusCode();
            await UpisiLog(instanca, LogLevel.Information, "Prijava instance uspesno poslata");
        }
        catch (Exception ex)
        {
            // Errors from the request or a non-success status land here as one log entry.
            await UpisiLog(instanca,LogLevel.Error, "Greska pri prijavi instance: " + ex.Message);
        }

        // This block writes the same registration into the instance's own database.
        try
        {
            using var conn = new FbConnection(instanca.Baza);
            conn.Open();

            // Dohvati verziju aplikacije (pretpostavljamo da je ova verzija trenutnog aplikativnog programa)
            var menadzerVerzija = Assembly.GetExecutingAssembly().GetName().Version!.ToString();

            // The manager row stores this machine's addresses and name, not the instance's.
            var ipAdrese = ConfigReader.DohvatiAdrese();
            // IZMENA is built with MM/dd/yyyy HH:mm in the invariant culture, so the separator is
            // always a slash, and placed into the SQL text as a literal, e.g. 03/15/2024 14:05.
            var izmena = DateTime.Now.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture);

            // SQL za unos ili azuriranje menadzera
            var menadzerSql = 
                "UPDATE OR INSERT INTO tbl_menadzeri (GUID, IZMENA, IP_ADRESE, NAZIV_RACUNARA, VERZIJA) " +
                $"VALUES (@guid, '{izmena}', @ipAdrese, @nazivRacunara, @verzija) " +
                 " MATCHING (GUID);";

            // UPDATE OR INSERT ... MATCHING (GUID) updates the row with that GUID or inserts one,
            // so re-registering never duplicates a manager.
            using (var cmd = new FbCommand(menadzerSql, conn))
            {
                // A null GUID becomes an empty string, so all nameless managers match the same
                // row.
                cmd.Parameters.AddWithValue("@guid", ConfigReader.RabbitConfig.GUID ?? string.Empty);
                cmd.Parameters.AddWithValue("@ipAdrese", ipAdrese ?? string.Empty);
                cmd.Parameters.AddWithValue("@nazivRacunara", Environment.MachineName);
                cmd.Parameters.AddWithValue("@verzija", menadzerVerzija);
                cmd.ExecuteNonQuery();
            }

            // SQL za unos ili azuriranje instance
            var instanceSql =
                $"UPDATE OR INSERT INTO tbl_instance (GUID, IP_ADRESE, NAZIV_RACUNARA, PIB, MAGACIN, DIR, BAZA, BAZA_UDALJENA, VERZIJA_CASHIT, VERZIJA_SINHRO, VERZIJA_RABBIT, MENADZER) " +
                "VALUES (@guid, @ipAdrese, @nazivRacunara, " +
                    " @pib, @magacin, @dir, @baza, @bazaUdaljena, " +
                    "@verzijaCashit, @verzijaSinhro, @verzijaRabbit, @menadzer) " +
                 " MATCHING (GUID);";


            // The instance row is keyed by the instance GUID; MENADZER points it at this manager.
            using (var cmd = new FbCommand(instanceSql, conn))
            {
                cmd.Parameters.AddWithValue("@guid", instanca.GUID ?? string.Empty);
                cmd.Parameters.AddWithValue("@ipAdrese", instanca.IPAdrese ?? string.Empty);
                cmd.Parameters.AddWithValue("@nazivRacunara", instanca.NazivRacunara ?? string.Empty);
                cmd.Parameters.AddWithValue("@pib", instanca.PIB ?? string.Empty);
                cmd.Parameters.AddWithValue("@magacin", instanca.Magacin ?? string.Empty);
                cmd.Parameters.AddWithValue("@dir", instanca.Dir ?? string.Empty);
                cmd.Parameters.AddWithValue("@baza", instanca.Baza ?? string.Empty);
                cmd.Parameters.AddWithValue("@bazaUdaljena", instanca.BazaUdaljena ?? string.Empty);
                // These come from the instance object, filled either by DohvatiInfoInstance or by
                // the default-instance branch of DohvatiInstance.
                cmd.Parameters.AddWithValue("@verzijaCashit", instanca.VerzijaCashit ?? string.Empty);
                cmd.Parameters.AddWithValue("@verzijaSinhro", instanca.VerzijaSinhro ?? string.Empty);
                cmd.Parameters.AddWithValue("@verzijaRabbit", instanca.VerzijaRabbit ?? string.Empty);
                cmd.Parameters.AddWithValue("@menadzer", ConfigReader.RabbitConfig.GUID ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // Null is passed so this failure is not written back into the database that just
            // failed; it still goes to ILogger and the log service.
            await UpisiLog(null, LogLevel.Critical, "Greska pri updejtu baze: "+ex.Message);
        }


    }
    // prijavljuje menadzera serveru i u baze instanci koje server vrati upisuje ovog menadzera
    public async Task Prijava()
    {
        // The outer catch covers payload preparation; the HTTP call and each database write have
        // their own catches.
        try
        {
            await UpisiLog(null, LogLevel.Information, "Pripremam prijavu za slanje");
            // dohvatanje potrebnih informacija o menadzeru
            var menadzerVerzija = Assembly.GetExecutingAssembly().GetName().Version!.ToString();
            var ipAdrese = ConfigReader.DohvatiAdrese();
            // Formatted once, so every database written in the loop below gets the same IZMENA
            // value.
            var izmena = DateTime.Now.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture);
            string jsonString;

            // The stream is read only after the inner writer block closes, for the same flushing
            // reason as in PrijavaInstance.
            await using (var ms = new MemoryStream())
            {

                await using (Utf8JsonWriter writer = new Utf8JsonWriter(ms))
                {
                    writer.WriteStartObject();
                    writer.WriteStartArray("info");

                    writer.WriteStartObject();
                    writer.WriteString("GUID", ConfigReader.RabbitConfig.GUID);
                    writer.WriteString("IP_ADRESE", ipAdrese);
                    writer.WriteString("NAZIV_RACUNARA", Environment.MachineName);
                    writer.WriteString("VERZIJA", menadzerVerzija);
                    writer.WriteString("IZMENA", izmena);
                    writer.WriteEndObject();

                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                await UpisiLog(null, LogLevel.Debug, "Podaci za prijavu spremni za slanje");
                jsonString = Encoding.UTF8.GetString(ms.ToArray());

            }

            // formiranje HTTP POST zahteva prema mikroservisu serveru
            using var httpClient = new HttpClient();
            // cuvanje JSON-a u StringContent objektu koji prosledjujemo
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            // Declared outside the try so the database loop sees whatever was parsed before a
            // failure; if the POST fails it stays empty and no database is written.
            List<OsnoviPayload> payloadList = new List<OsnoviPayload>();
            try
            {
                // saljemo zahtev mikroservisu
                var response = await httpClient.PostAsync(ConfigReader.PrijavaREST, content);
                // Logged after the request has already been sent and answered.
                await UpisiLog(null, LogLevel.Debug, "Saljem prijavu");
                // ukoliko odgovor nije OK baca izuetak
                response.EnsureSuccessStatusCode();
                await UpisiLog(null, LogLevel.Debug, "Prijava prosla");
                var responseString = await response.Content.ReadAsStringAsync();

                // inicijalizacija liste primljenih instanci
                using var doc = JsonDocument.Parse(responseString);
                // The response must be a JSON array; any other root throws and is caught below.
                var arr = doc.RootElement.EnumerateArray();
                foreach (var element in arr)
                {
                    // GetProperty throws when "guid" or "baza" is missing, which stops the loop
                    // and skips JSONParser.Update, leaving only the elements added so far.
                    string? guid = element.GetProperty("guid").GetString();
                    string? baza = element.GetProperty("baza").GetString();
                    // A JSON null in either field skips that element without error.
                    if (guid != null && baza != null)
                    {
                        payloadList.Add(new() { GUID = guid, Podaci = baza });
                    }
                }
                // Reached only when the whole array parsed.
                JSONParser.Update(payloadList);

            }
            catch (Exception ex) { await UpisiLog(null, LogLevel.Error, "Ne mogu da parsiarm odgovor od servera na prijavu: "+ex.Message); _logger.LogError("Neuspeh: {greska}", ex.Message); }
           

            // u bazu svake primljene instance upisuje menadzera
            foreach(var payloadInstance in payloadList)
            {
                // an unreachable database is logged and the other instances still get the manager
                try
                {
                    // Podaci holds the connection string of the instance database from "baza".
                    using (var conn = new FbConnection(payloadInstance.Podaci))
                    {
                        conn.Open();
                        // SQL za unos ili azuriranje menadzera u bazi instance
                        var menadzerSql =
                            "UPDATE OR INSERT INTO tbl_menadzeri (GUID, IZMENA, IP_ADRESE, NAZIV_RACUNARA, VERZIJA) " +
                            $"VALUES (@guid, '{izmena}', @ipAdrese, @nazivRacunara, @verzija) " +
                             " MATCHING (GUID);";

                        using (var cmd = new FbCommand(menadzerSql, conn))
                        {
                            cmd.Parameters.AddWithValue("@guid", ConfigReader.RabbitConfig.GUID ?? string.Empty);
                            cmd.Parameters.AddWithValue("@ipAdrese", ipAdrese ?? string.Empty);
                            cmd.Parameters.AddWithValue("@nazivRacunara", Environment.MachineName);
                            cmd.Parameters.AddWithValue("@verzija", menadzerVerzija);
                            cmd.ExecuteNonQuery();
                        }


                        // Only an existing instance row is re-pointed; if no row has that GUID,
                        // nothing is inserted.
                        var instanceSql = "UPDATE TBL_INSTANCE SET MENADZER = @menadzer WHERE GUID = @guid;";

                        using (var cmd = new FbCommand(instanceSql, conn))
                        {
                            cmd.Parameters.AddWithValue("@menadzer", ConfigReader.RabbitConfig.GUID ?? string.Empty);
                            cmd.Parameters.AddWithValue("@guid", payloadInstance.GUID ?? string.Empty);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    await UpisiLog(null, LogLevel.Critical, "Greska pri upisu menadzera u bazu instance: " + ex.Message);
                }
            }

            // Logged even when the server call failed and no instance database was written.
            await UpisiLog(null, LogLevel.Information, "Prijava zavrsena.");

        }
        catch (Exception ex)
        {
            // Reached only for failures outside the inner catches, such as building the payload.
            await UpisiLog(null,LogLevel.Critical, "Prijava nije prosla: "+ex.Message);
        }


    }

    // dohvata instance sa servera, a ako ih server ne vrati dodaje podrazumevanu lokalnu instancu
    public async Task<List<Instanca>> DohvatiInstance()
    {
        using MemoryStream ms = new MemoryStream();

        // The request body carries only this manager's GUID.
        await using (Utf8JsonWriter writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("info");

            writer.WriteStartObject();
            writer.WriteString("GUID", ConfigReader.RabbitConfig.GUID);
            writer.WriteEndObject();

            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        string jsonString = Encoding.UTF8.GetString(ms.ToArray());

        // prosledjivanje POST zahteva
        using var httpClient = new HttpClient();
        // cuvanje JSON-a u StringContent objektu koji prosledjujemo
        var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
        // Stays empty when the request or parsing fails, which sends the method into the
        // default-instance branch.
        List<OsnoviPayload> payloadList = new List<OsnoviPayload>();
        try
        {
            // saljemo zahtev mikroservisu
            var response = await httpClient.PostAsync(ConfigReader.InstanceREST, content);

            // ukoliko odgovor nije OK baca izuzetak
            response.EnsureSuccessStatusCode();

            // Response format: an array of objects, each with "guid" and "baza".
            var responseString = await response.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(responseString);

            var arr = doc.RootElement.EnumerateArray();

            // dohvata sve item u nizu i ukoliko sadrze guid i bazu dodaje ih u payloadList
            foreach (var element in arr)
            {
                // A missing property throws here, so a partly parsed list can still reach the
                // branch below with Count greater than zero.
                string? guid = element.GetProperty("guid").GetString();
                string? baza = element.GetProperty("baza").GetString();
                if (guid != null && baza != null)
                {
                    // Podaci carries the connection string for the instance's database.
                    payloadList.Add(new() { GUID = guid, Podaci = baza });
                }
            }

            // azuriranje pristiglim guid-ovima
            JSONParser.Update(payloadList);

        }
        catch (Exception ex)
        {
            //greska
            await UpisiLog(null, LogLevel.Error, $"Ne mogu da parsiram odgovor od servera: {ex.Message}");
        }


        // Starts empty, so the default branch can return it unchanged when the default instance
        // does not pass its checks.
        List<Instanca> listaInstanci = new List<Instanca>();
        if (payloadList.Count > 0)
        {
            // iz liste primljenih parova kreira se lista instanci
            listaInstanci = payloadList.Select(par => new Instanca { GUID = par.GUID, Baza = par.Podaci }).ToList();

            // AzurirajLokalnuKonfiguraciju is async void, so ForEach starts each fill-and-register
            // without waiting for it to complete.
            listaInstanci.ForEach(AzurirajLokalnuKonfiguraciju);
        }
        else  // ako je lista payload-ova prazna, dodajemo podrazumevanu instacu
        {
            // The default instance is looked up only in this fixed directory.
            string dir = "c:\\bus\\c11";
            await UpisiLog(null, LogLevel.Information, "Krece dodavanje podrazumevane instance");

            string guid = string.Empty;
            try
            {
                // A failure to read the guid ends the method with an empty list instead of an
                // exception.
                guid = ConfigReader.ReadGuid(dir);
            }
            catch (Exception ex)
            {
                await UpisiLog(null, LogLevel.Warning,"Neuspeh pri citanju guid-a: " +ex.Message);
                return new();
            }

            // Like the guid, a dbx that cannot be read returns an empty list.
            InfoDBX? dbx = null;
            try
            {
                dbx = ConfigReader.ProcitajDbx(dir);
            }
            catch (Exception ex)
            {
                await UpisiLog(null, LogLevel.Warning, "Neuspeh pri citanju dbx-a: "+ ex.Message);
                return new();
            }


            // A dbx that is null or an empty guid is treated as unreadable default data.
            if (dbx != null && !string.IsNullOrEmpty(guid))
            {
                await UpisiLog(null, LogLevel.Debug, "Spremam podatke");

                // The same three files whose write times are used as version strings elsewhere.
                string cashPath = Path.Combine(dir, "CashIT.exe");
                string psPath = Path.Combine(dir, "pSlanjePodataka.exe");
                string rwPath = Path.Combine(dir, "RabbitWrap.dll");

                // test konekcije

                if (File.Exists(cashPath))
                {
                    // No CashIT.exe in the directory means no default instance, and the list is
                    // returned empty without a warning.
                    await UpisiLog(null, LogLevel.Debug, "Konektujem se na lokal");
                    var pibLokal = TestDb(dbx.ConnStringLokalni);
                    var pibUdaljen = TestDb(dbx.ConnStringUdaljeni);

                    // Both databases must answer and agree: local "123" with remote "123" passes,
                    // while a remote that cannot be reached yields "" and fails. The comparison
                    // ignores case.
                    if (!string.IsNullOrEmpty(pibLokal) && !string.IsNullOrEmpty(pibUdaljen) && pibLokal.Equals(pibUdaljen, StringComparison.OrdinalIgnoreCase))
                    {
                        await UpisiLog(null, LogLevel.Debug, "Konekcija ok, spremam instancu");
                        // Unlike server instances, this one is built directly from the dbx, local
                        // files and the local database, without DohvatiInfoInstance.
                        Instanca instanca = new Instanca
                        {
                            Baza = dbx.ConnStringLokalni,
                            BazaUdaljena=dbx.UdaljenaBaza,
                            Dir = dir,
                            PIB = pibLokal,
                            IPAdrese = ConfigReader.DohvatiAdrese(),
                            NazivRacunara = Environment.MachineName,
                            GUID = ConfigReader.ReadGuid(dir),
                            VerzijaCashit = File.GetLastWriteTime(cashPath).ToString("yyyyMMdd"),
                            VerzijaSinhro = File.Exists(psPath) ? File.GetLastWriteTime(psPath).ToString("yyyyMMdd") : "",
                            VerzijaRabbit = File.Exists(rwPath) ? File.GetLastWriteTime(rwPath).ToString("yyyyMMdd") : "",
                            Magacin = Magacin(dbx.ConnStringLokalni)
                        };
                        listaInstanci.Add(instanca);
                        // Passing the instance writes this message into its local tbl_log_poruke
                        // as well.
                        await UpisiLog(instanca, LogLevel.Information, "Dodata nova instanca");
                    }
                }
            }
            else
            {
                await UpisiLog(null, LogLevel.Warning, "Neuspeh pri citanju podataka o podrazumevanoj instanci");
                return new();
            }
        }

        // prijava svih instanci
        listaInstanci.ForEach(PonovoPrijaviInstancu);
        // Server instances are already going through PrijavaInstance via
        // AzurirajLokalnuKonfiguraciju, so the ForEach above registers them a second time.
        return listaInstanci;

    }

    // dohvata naziv podrazumevanog magacina iz baze
    public string Magacin(string connString)
    {
        // Returns empty on failure, when the query has no row, or when the column is null, because
        // DBNull.ToString() is empty.
        string magacin = string.Empty;
        try
        {
            // The Task returned by UpisiLog is not awaited, so the query runs while the log is
            // still being sent.
            UpisiLog(null, LogLevel.Debug, "Krece citanje magacina");
            using var conn = new FbConnection(connString);
            conn.Open();

            // The right join keeps the hp_fiskal row even when no warehouse code matches, giving a
            // null name; only the first row is read.
            using var cmd = new FbCommand("select m.magacin from tblmagacin m right join hp_fiskal f on m.sifra_magacina = f.def_mp_mg;", conn);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                magacin = reader["magacin"].ToString();
            }
            conn.Close();
            UpisiLog(null, LogLevel.Debug, "Magacin procitan ok");
        }
        catch (Exception ex)
        {
            UpisiLog(null, LogLevel.Critical, "Citanje magacina: "+ex.Message);
        }

        return magacin;
    }

    // dohvata PIB iz udaljene ili lokalne baze
    public string TestDb(string connString)
    {
        // Empty PIB is the "failed" result that the PIB comparison in DohvatiInstance relies on.
        string pib = string.Empty;
        try
        {
            UpisiLog(null, LogLevel.Debug, "Test baze pocinje");
            using var conn = new FbConnection(connString);
            conn.Open();

            // first 1 limits the result to one row; the PIB of the first tblhost row is taken as
            // the database's identity.
            using var cmd = new FbCommand("select first 1 h.pib from tblhost h;", conn);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // A null PIB reads as an empty string and counts as a failed test.
                pib = reader["PIB"].ToString();
            }
            conn.Close();
            UpisiLog(null, LogLevel.Debug, "Provera baze ok");
        }
        catch (Exception ex)
        {
            // Open or query errors are swallowed here; callers only see the empty string.
            UpisiLog(null, LogLevel.Critical, "Greska pri proveri baze: "+ex.Message);
        }

        return pib;
    }

    // dopunjuje podatke instance iz njene lokalne baze podataka
    public void DohvatiInfoInstance(Instanca instanca)
    {
        // Exceptions are logged with the instance, so the message is also attempted in the same
        // database that may have just failed.
        try
        {
            // konektovanje na firebird bazu instance
            using var conn = new FbConnection(instanca.Baza);
            conn.Open();
            // The transaction is used only for this one read.
            using var tran = conn.BeginTransaction();
            // query u okviru transakcije za instancu
            using var cmd = new FbCommand("SELECT * FROM TBL_INSTANCE INST WHERE INST.GUID = @guid;", conn, tran);
            cmd.Parameters.AddWithValue("@guid", instanca.GUID ?? string.Empty);
            // If no row matches the GUID, the instance keeps its current values.
            using var reader = cmd.ExecuteReader();

            // ukoliko firebird query(reader) ne vraca prazan rezultat
            if (reader.Read())
            {
                // popuni instancu vrednostima iz baze
                instanca.PIB = reader["PIB"].ToString();
                instanca.NazivRacunara = reader["NAZIV_RACUNARA"].ToString();
                instanca.IPAdrese = reader["IP_ADRESE"].ToString();
                instanca.Nadimak = reader["NADIMAK"].ToString();
                instanca.Magacin = reader["MAGACIN"].ToString();
                instanca.Dir = reader["DIR"].ToString();
                instanca.BazaUdaljena = reader["BAZA_UDALJENA"].ToString();

                // the file paths are built from the Dir read above
                string pathCashIt = Path.Combine(instanca.Dir, "CashIT.exe");
                // If DIR was null it is now "", so Path.Combine yields a bare "CashIT.exe"
                // relative to the current directory.
                string pathPSlanje = Path.Combine(instanca.Dir, "pSlanjePodataka.exe");
                string pathRabbitWrap = Path.Combine(instanca.Dir, "RabbitWrap.dll");

                // These version strings are what the tbl_instance upsert in PrijavaInstance later
                // stores.
                instanca.VerzijaCashit = File.Exists(pathCashIt) ? File.GetLastWriteTime(pathCashIt).ToString("yyyyMMdd") : "";
                instanca.VerzijaSinhro = File.Exists(pathPSlanje) ? File.GetLastWriteTime(pathPSlanje).ToString("yyyyMMdd") : "";
                instanca.VerzijaRabbit = File.Exists(pathRabbitWrap) ? File.GetLastWriteTime(pathRabbitWrap).ToString("yyyyMMdd") : "";

            }
        }
        catch (Exception ex)
        {
            UpisiLog(instanca, LogLevel.Critical, "Unhandled exception in DohvatiInfoInstance: "+ex.Message);
        }

    }

    /// <summary>
    /// Writes a message to ILogger, optionally to the instance's tbl_log_poruke, and posts it to
    /// the log service, marking the local row as transferred once the post succeeds. Failures in
    /// the database and HTTP steps go only to ILogger.
    /// </summary>
    public async Task UpisiLog(Instanca? instanca,LogLevel severitet, string poruka)
    {
        // Lokalni log
        _logger.Log(severitet,poruka);

        // Taken from GetManagerGUID here, while other methods use RabbitConfig.GUID for the
        // manager.
        var menadzerGuid = ConfigReader.GetManagerGUID();
        // Includes seconds, unlike the minute-only IZMENA timestamps, and is used both in the SQL
        // text and in the JSON.
        var vreme = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        byte[]? idPoruke = null;

        // Without an instance there is no database to write to, so only the HTTP post follows.
        if (instanca != null)
        {
            try
            {
                using var conn = new FbConnection(instanca.Baza);
                conn.Open();
                // The row starts with PRENETO_NA_SERVER = 0; severity is the numeric LogLevel, for
                // example Critical is 5 and Debug is 1.
                var insertCmd = $"INSERT INTO tbl_log_poruke (MENADZER_ID, KLIJENT_ID, SEVERITET, PRENETO_NA_SERVER, VREME, PORUKA) " +
                                $"VALUES (@menadzerId, @klijentId, {(int)severitet}, 0, '{vreme}', @poruka) RETURNING ID";

                using var cmd = new FbCommand(insertCmd, conn);
                cmd.Parameters.AddWithValue("@menadzerId", menadzerGuid ?? string.Empty);
                cmd.Parameters.AddWithValue("@klijentId", instanca.GUID ?? string.Empty);
                cmd.Parameters.AddWithValue("@poruka", poruka ?? string.Empty);
                var id = cmd.ExecuteScalar();
                // The returned ID is treated as a Guid and turned into 16 big-endian bytes, the
                // form later bound as a Binary(16) parameter to find the row.
                idPoruke = ((Guid)id!).ToByteArray(bigEndian: true);
                conn.Close();
            }
            catch (Exception ex)
            {
                // If the insert fails, idPoruke stays null and the mark-as-sent step is skipped,
                // but the post below still happens.
                _logger.LogError("Greska pri lokalnom upisu loga: {err}", ex.Message);
            }

        }
        // The post is attempted whether or not the local insert worked.
        try
        {
            using MemoryStream ms = new MemoryStream();
            await using (Utf8JsonWriter writer = new Utf8JsonWriter(ms))
            {

                writer.WriteStartObject();
                writer.WriteStartArray("info");

                writer.WriteStartObject();
                writer.WriteString("MENADZER_ID", menadzerGuid);
                // INSTANCA_ID is omitted entirely for manager-level messages, not sent as null.
                if (instanca != null)
                {
                    writer.WriteString("INSTANCA_ID", instanca.GUID);
                }
                // The same numeric LogLevel that was stored locally.
                writer.WriteNumber("SEVERITET", ((int)severitet));

                          
                writer.WriteString("VREME", vreme);
                writer.WriteString("PORUKA", poruka);

                writer.WriteEndObject();

                writer.WriteEndArray();
                writer.WriteEndObject();

            }
            _logger.LogInformation("Pripremio log za slanje");
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());
            // Sent to ConfigReader.LogREST as a JSON POST.
            var logUrl = ConfigReader.LogREST;

            // prosledjivanje POST zahteva
            using var httpClient = new HttpClient();
           
                // cuvanje JSON-a u StringContent objektu koji prosledjujemo
                var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync(logUrl, content);
                // A non-success status throws here, skipping the update, so the local row stays at
                // 0.
                response.EnsureSuccessStatusCode();
                _logger.LogInformation("Poslao log");

                // Azuriranje lokalnog loga
                if (instanca!=null && idPoruke!=null)
                {
                    try
                    {
                        using var conn = new FbConnection(instanca.Baza);
                        conn.Open();
            
                        // Marks only the row inserted by this call, matched by its 16-byte ID.
                        var updateQuery = new FbCommand($"UPDATE tbl_log_poruke log SET log.PRENETO_NA_SERVER = 1 WHERE log.ID = @idPoruke", conn);
                        // Bound as 16 bytes of binary, matching the big-endian bytes produced
                        // above.
                        updateQuery.Parameters.Add("@idPoruke", FbDbType.Binary, 16).Value = idPoruke;
                        updateQuery.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Greska pri updejtu stanja lokalnog loga: {err}", ex.Message);
                    }
                }
            
        }
        catch (Exception ex)
        {
            // Catches JSON, HTTP and status errors from the post.
            _logger.LogError("Greska pri slanju loga: {err}", ex.Message);
        }
    }

    /// <summary>
    /// async void so it can be passed to List.ForEach; the database fill runs before the
    /// registration, so PrijavaInstance sends the values just read.
    /// </summary>
    private async void AzurirajLokalnuKonfiguraciju(Instanca i)
    {
        // Runs synchronously before the first await, so the instance is filled before control
        // returns to ForEach.
        DohvatiInfoInstance(i);
        await PrijavaInstance(i);
    }

    /// <summary>
    /// Wraps PrijavaInstance as an Action for ForEach; callers do not wait for the registration to
    /// finish.
    /// </summary>
    private async void PonovoPrijaviInstancu(Instanca instanca)
    {
        await PrijavaInstance(instanca);
    } 

}
