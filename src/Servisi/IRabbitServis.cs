/*
 * Connect opens the Rabbit link; PosaljiInfo sends a GUID's start or stop state, an ok flag and
 * text; Loguj sends log entries.
 */
using BusManager.Modeli;

namespace BusManager.Servisi
{
    public interface IRabbitServis
    {
        Task Connect();
        Task PosaljiInfo(string guid, string startStop, bool ok, string tekst);
        Task Loguj(LogArgs args);
    }
}
