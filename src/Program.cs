/*
 * Builds and runs a generic host that runs as a Windows service. It loads appsettings.json from
 * the executable's folder and sends Serilog output to the console, the Windows event log and a
 * daily file. It registers the services as singletons and starts Worker as the background loop.
 * Main blocks in Run until the host stops.
 */
using BusManager.Servisi;
using Serilog;
using Serilog.Events;
using System.Diagnostics;

internal class Program
{
    static void Main(string[] args)
    {
        // On Windows the event source is created here, before the host starts, because the EventLog sink
        // below is told not to manage the source itself. Creating a source needs administrative
        // rights, so the first run must have them.
        if (OperatingSystem.IsWindows() && !EventLog.SourceExists("BusManager"))
        {
            EventLog.CreateEventSource("BusManager", "Application");
        }
        Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((hostingContext, config) =>
            {
                // Settings are looked up next to the executable, so they are found whatever the
                // process's current directory is.
                config.SetBasePath(AppContext.BaseDirectory);
                // The file is required, so startup fails without it. A reload only reaches values
                // that are read from configuration on each use; ConfigReader copies the RabbitMQ
                // and FTP values once.
                config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
            })
            .UseSerilog((context, services, configuration) => configuration
                .ReadFrom.Configuration(context.Configuration)
                .WriteTo.Console(LogEventLevel.Verbose, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.EventLog("BusManager", manageEventSource: false, outputTemplate: "{Message}{NewLine}{Exception}")
                .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "log.txt"), shared: false, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31),
                writeToProviders: false)
            .ConfigureServices((hostContext, services) =>
            {
                // Each service is a singleton, so ConfigReader's constructor runs once. It reads
                // the RabbitMQ and FTP settings and may create the guid file.
                services.AddSingleton<IConfigReader, ConfigReader>();
                services.AddSingleton<IJSONParser, JSONParser>();
                services.AddSingleton<ICompressor, Compressor>();
                services.AddSingleton<IProcessServices, ProcessServices>();
                services.AddSingleton<IProcMan, ProcMan>();
                services.AddSingleton<IFTPServis, FTPServis>();
                services.AddSingleton<IFirebirdServis, FirebirdServis>();
                services.AddSingleton<IRabbitServis, RabbitServis>();
                // Worker resolves its three dependencies from these singletons when the host
                // starts.
                services.AddHostedService<BusManager.Worker>();
            })
            .UseWindowsService()
            .Build().Run();
    }
}
