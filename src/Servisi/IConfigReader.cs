/*
 * Read-only access to configuration: Rabbit and FTP settings, the settings, CashIT, data-sending,
 * working and Swapper paths, REST endpoints, the Firebird connection string, addresses, and the
 * GUIDs of an app directory and of the manager.
 */
using BusManager.Modeli;

namespace BusManager.Servisi
{
    public interface IConfigReader
    {
        RabbitConfig RabbitConfig { get; }
        FTPConfig FTPConfig { get; }
        string SettingsIniPath { get; }
        string CashITPath { get; }
        string SlanjePodatakaPath { get; }
        string ReadGuid(string appDir);
        string FBConnectionString();
        string PrijavaREST { get; }
        string LogREST { get; }
        string InstanceREST { get; }
        string PrijavaInstanceRest { get; }
        string WorkingDir { get; }
        string SwapperPath { get; }
        string DohvatiAdrese();
        string GetManagerGUID();
        /// <summary>
        /// Returns an InfoDBX, which splits a local and a remote line into server, port and
        /// database and builds a connection string for each.
        /// </summary>
        InfoDBX ProcitajDbx(string putanja);
    }
}
