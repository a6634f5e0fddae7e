/*
 * Gathers the service's settings from IConfiguration and from files on disk. RabbitMQ and FTP
 * values are copied once into objects when the reader is constructed. Firebird and REST values are
 * read from configuration anew on every call. It also parses INI-style files of managed
 * installations line by line, and keeps a persistent identifier in a "guid" file beside the
 * executable, creating that file on first use.
 */
using BusManager.Modeli;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;

namespace BusManager.Servisi;

public class ConfigReader : IConfigReader
{
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Filled once by the constructor, so later configuration reloads do not change these values.
    /// </summary>
    public RabbitConfig RabbitConfig { get; set; }
    public FTPConfig FTPConfig { get; set; }
    private  ILogger<ConfigReader> Logger { get; init; }
    public string SettingsIniPath
    {
        get
        {
            return @"podesavanje\settings.ini";
        }
    }

    public string CashITPath
    {
        get
        {
            return "CashIT.exe";
        }
    }

    public string SlanjePodatakaPath
    {
        get
        {
            return "pSlanjePodataka.exe";
        }
    }

    public string SwapperPath
    {
        get
        {
            return @"swapper\swapper.exe";
        }
    }

    public ConfigReader(IConfiguration configuration, ILogger<ConfigReader> logger)
    {
        this._configuration = configuration;
        this.Logger = logger;
        RabbitConfig = new();
        FTPConfig = new();
        
        // GetRabbitData calls GetManagerGUID, so constructing this class can create the guid file
        // and throws if the working directory cannot be written.
        GetRabbitData();
        GetFTPData();
    }

    public string DohvatiAdrese()
    {
        var ipAddresses = NetworkInterface.GetAllNetworkInterfaces()
        .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                      && nic.OperationalStatus == OperationalStatus.Up)
        .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
        .Where(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        .Select(ip => ip.Address.ToString());
        return string.Join("|", ipAddresses);
    }    

    private void GetRabbitData()
    {
        var sekcija = _configuration.GetSection("RabbitMQ");
        // Missing text keys become empty strings, and a missing Port becomes 0.
        RabbitConfig.HostName = sekcija.GetValue("HostName", "");
        RabbitConfig.Port = sekcija.GetValue<int>("Port");
        RabbitConfig.UserName = sekcija.GetValue("UserName", "");
        RabbitConfig.Password = sekcija.GetValue("Password", "");
        RabbitConfig.GUID = GetManagerGUID();

    }

    private void GetFTPData()
    {
        var sekcija = _configuration.GetSection("FTP");
        FTPConfig.Server = sekcija.GetValue("Server", "");
        FTPConfig.Username = sekcija.GetValue("Username", "");
        FTPConfig.Password = sekcija.GetValue("Password", "");
    }


    /// <summary>
    /// Reads the Database= value of the section whose header contains "baza2006" or "bat_2006",
    /// ignoring case. Other sections are skipped, and a later Database= line overwrites an earlier
    /// one. A value that is never found stays an empty string.
    /// </summary>
    public InfoDBX ProcitajDbx(string putanja)
    {
        (string baza2006, string bat2006) = (string.Empty, string.Empty);

        var dbxpath = Path.Combine(putanja, @"dbxconnections.ini");
        if (!File.Exists(dbxpath))
        {
            throw new Exception("Nema dbx-a");
        }
        var linije = File.ReadAllLines(dbxpath);
        bool? isBaza = null;
        foreach (var line in linije)
        {
            // A header is recognised only when the line starts with '[', with no leading
            // whitespace.
            if (line.StartsWith("["))
            {
                if (line.Contains("baza2006", StringComparison.OrdinalIgnoreCase))
                {
                    isBaza = true;
                }
                else if (line.Contains("bat_2006", StringComparison.OrdinalIgnoreCase))
                {
                    isBaza = false;
                }
                else
                {
                    isBaza = null;
                }
            }
            else if (isBaza.HasValue && line.StartsWith("Database=", StringComparison.OrdinalIgnoreCase))
            {
                if (isBaza.Value)
                {
                    // Split takes only the text between the first and second '=', so
                    // "Database=a=b" yields "a".
                    baza2006 = line.Split('=')[1].Trim();
                }
                else
                {
                    bat2006 = line.Split('=')[1].Trim();
                }
            }
        }
        var sekcija = _configuration.GetSection("FB");
        // The database paths come from the INI file, but the user name and password come from the
        // application's "FB" section.
        return new InfoDBX(baza2006, bat2006, sekcija.GetValue<string>("UserName"), sekcija.GetValue<string>("Password"));
    }


    

    public string FBConnectionString()
    {
        var sekcija = _configuration.GetSection("FB");
        var Server = sekcija.GetValue<string>("Server");
        var Port = sekcija.GetValue<string>("Port");
        var Baza = sekcija.GetValue<string>("Baza");
        var UserName = sekcija.GetValue<string>("UserName");
        var Password = sekcija.GetValue<string>("Password");
        // Missing keys leave empty segments, and the charset is always WIN1250.
        return $"DataSource={Server};Port={Port};Database={Baza};user={UserName};password={Password};Charset=WIN1250;";
    }

    private string RestAPI()
    {
        var sekcija = _configuration.GetSection("RestAPI");
        var Server = sekcija.GetValue<string>("Server");
        var Port = sekcija.GetValue<string>("Port");
        return "http://" + Server + ":" + Port;
    }

    public string GetManagerGUID()
    {
        // The identifier lives in a file named "guid", with no extension, beside the executable,
        // so it survives restarts.
        var guidPath = Path.Combine(WorkingDir, @"guid");
        if (!File.Exists(guidPath))
        {
            // Written once in upper case. Later calls return the file's content as stored,
            // including any whitespace added by hand.
            File.WriteAllText(guidPath, Guid.NewGuid().ToString().ToUpper());
        }
        return File.ReadAllText(guidPath);
    }

    public string ReadGuid(string appDir)
    {
        var settingsPutanja = Path.Combine(appDir, @"podesavanje/settings.ini");
        if (!File.Exists(settingsPutanja))
        {
            throw new Exception("Nema guid-a za instancu");
        }
        var linije = File.ReadAllLines(settingsPutanja);
        var found = false;
        var guid = string.Empty;
        foreach (var line in linije)
        {
            // The flag is set by any line containing "Generalno", not only a header, and it stays
            // set. The GUID is taken from the first later line containing "GUID".
            if (line.Contains("Generalno", StringComparison.OrdinalIgnoreCase))
            {
                found = true;
            }
            if (found && line.Contains("GUID", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A matching line without '=' has no second element; the exception is caught
                    // and the search moves on. "GUID = abc" yields "abc".
                    guid = line.Split("=")[1].Trim();
                }
                catch
                {
                    continue;
                }
                break;
            }
        }
        // Throws when the file has no usable GUID line or the value is empty.
        if (string.IsNullOrEmpty(guid))
        {
            throw new Exception("Nema guid-a za instancu");
        }
        return guid;
    }

    public string PrijavaREST
    {
        get
        {
            // Each access rebuilds the URL from the current RestAPI settings.
            return RestAPI() + @"/prijavaMenadzer";
        }
    }

    public string InstanceREST
    {
        get
        {
            return RestAPI() + @"/instanceMenadzer";
        }
    }

    public string PrijavaInstanceRest
    {
        get
        {
            return RestAPI() + @"/prijava";
        }
    }

    public string LogREST
    {
        get
        {
            return RestAPI() + @"/upisiLog";
        }
    }

    public string WorkingDir
    {
        get
        {
            // For C:\BusManager\BusManager.exe this gives C:\BusManager.
            var path = Environment.ProcessPath;
            return Path.GetDirectoryName(path);
        }
    }

}
