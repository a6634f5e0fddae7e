/*
 * Database work around Instanca: listing instances, registering an instance, writing log entries
 * at a LogLevel, and reading the warehouse or a test result through a given connection string.
 */
using BusManager.Modeli;
using Microsoft.Extensions.Logging;

namespace BusManager.Servisi
{
    public interface IFirebirdServis
    {
        void DohvatiInfoInstance(Instanca instanca);
        Task Prijava();        
        Task<List<Instanca>> DohvatiInstance();
        string Magacin(string connString);
        string TestDb(string connString);
        Task PrijavaInstance(Instanca instanca);
        Task UpisiLog(Instanca instanca, LogLevel severitet, string poruka);
    }
}
