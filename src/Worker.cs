/*
 * Runs the service's main loop until the host's stop token is cancelled. On each pass it signs in
 * through the Firebird service, reloads the instance list into a static field and connects to
 * RabbitMQ. An exception in any step is logged as critical and the loop goes on. Passes repeat
 * after a ten-minute wait.
 */
using BusManager.Modeli;
using BusManager.Servisi;
using FluentFTP;
using FluentFTP.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection.Metadata;
using System.Text.Json;
using System.Threading.Tasks;

namespace BusManager;

public class Worker : BackgroundService
{
    public Worker(IRabbitServis rabbitServis, IFirebirdServis firebirdServis, IConfigReader configReader)
    {
        RabbitServis = rabbitServis;
        FirebirdServis = firebirdServis;
        ConfigReader = configReader;
    }

    private IRabbitServis RabbitServis { get; init; }
    private IFirebirdServis FirebirdServis { get; init; }
    private IConfigReader ConfigReader { get; init; }
    /// <summary>
    /// Replaced by a new list on each successful pass, so readers elsewhere see a whole list
    /// swapped in.
    /// </summary>
    public static List<Instanca> Instance = new List<Instanca>();


    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Relative paths used later in the process resolve against the executable's folder.
        Directory.SetCurrentDirectory(ConfigReader.WorkingDir);
        var prvi = true;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await FirebirdServis.Prijava();
                Instance = await FirebirdServis.DohvatiInstance();
                await RabbitServis.Connect();

                // The flag is cleared only after a pass without exceptions, so the start message
                // follows the first successful pass.
                if (prvi) {
                    await RabbitServis.Loguj(new LogArgs {Poruka = "Servis se pokrece", Rabbit = true});
                    prvi = false;
                }
            }
            catch(Exception ex)
            {
                await RabbitServis.Loguj(new LogArgs { Poruka = "Greska u servisu: "+ex.Message, Rabbit = true, Severity = Microsoft.Extensions.Logging.LogLevel.Critical });
            }
            // 600000 ms is ten minutes. Cancellation during this wait throws outside the try
            // block, which ends ExecuteAsync when the host stops.
            await Task.Delay(600000, stoppingToken);

            await RabbitServis.Loguj(new LogArgs { Poruka = "Servis ulazi u proveru", Severity = Microsoft.Extensions.Logging.LogLevel.Debug });
        }
    }

    
}
