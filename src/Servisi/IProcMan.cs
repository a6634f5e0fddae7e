/*
 * Counts and kills processes matched by part of their name, and starts a process from a given
 * location.
 */
using BusManager.Modeli;
using System.Net.NetworkInformation;

namespace BusManager.Servisi
{
    public interface IProcMan
    {
        int BrojProcesa(string deoNaziva);
        void UbijProces(string deoNaziva, Instanca instanca, bool sve);
        bool PokreniProces(string lokacija, string proces);
    }
}
