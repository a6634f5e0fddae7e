/*
 * Plain data for one instance: its GUID, computer name, PIB, IP addresses and nickname, its
 * warehouse, directory, local and remote database, and version strings for four programs.
 */
namespace BusManager.Modeli
{
    public class Instanca
    {
        /// <summary>
        /// Every property starts as an empty string rather than null.
        /// </summary>
        public string GUID { get; set; } = string.Empty;
        public string NazivRacunara { get; set; } = string.Empty;
        public string PIB { get; set; } = string.Empty;
        public string IPAdrese { get; set; } = string.Empty;
        public string Nadimak { get; set; } = string.Empty;
        public string Magacin { get; set; } = string.Empty;
        public string Dir { get; set; } = string.Empty;
        public string Baza { get; set; } = string.Empty;
        public string BazaUdaljena { get; set; } = string.Empty;
        public string VerzijaCashit { get; set; } = string.Empty;
        public string VerzijaSinhro { get; set; } = string.Empty;
        public string VerzijaRabbit { get; set; } = string.Empty;
        public string VerzijaSwapper { get; set; } = string.Empty;
    }
}
