/*
 * Holds the data for one log entry as mutable properties with defaults: Information level, empty
 * strings, success true, Rabbit off and no Instanca.
 */
using BusManager.Modeli;
using BusManager;
using Microsoft.Extensions.Logging;

namespace BusManager.Servisi;

public class LogArgs
{
    public bool Rabbit { get; set; } = false;

    public LogLevel Severity { get; set; } = LogLevel.Information;

    public string Poruka { get; set; } = string.Empty;

    public string StartStop { get; set; } = string.Empty;

    public bool Uspeh { get; set; } = true;

    public Instanca? Instanca { get; set; } 

    public string RabbitGuidZa { get; set; } = string.Empty;
}
