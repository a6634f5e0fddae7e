/*
 * Counts, kills and starts operating-system processes, matching running processes by a
 * case-insensitive substring of their name. Killing can be limited to processes whose executable
 * path lies under a given instance's directory. Starting goes through the injected
 * IProcessServices.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using BusManager;
using BusManager.Modeli;

namespace BusManager.Servisi;

[SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "<Pending>")]
public class ProcMan : IProcMan
{
    public ProcMan(IProcessServices processServices)
    {
        this.ProcessServices = processServices;
    }

    private IProcessServices ProcessServices { get; init; }

    

    public int BrojProcesa(string deoNaziva)
    {

        // Each call takes a fresh snapshot of the running processes.
        return DajProcese(deoNaziva).Count();
    }

    public void UbijProces(string deoNaziva, Instanca? instanca, bool sve)
    {
        //instanca bi trebalo da nikad ne bude null, ali ovu metodu koristimo i u izvodjenju i u adminu

        DajProcese(deoNaziva).ToList().ForEach(proc =>
            {
                // A matching process is killed when sve is true, when its main module path
                // contains instanca.Dir, or, with no instanca, when the path contains c:\bus\c11\.
                // For example, with sve false and instanca null, C:\Bus\C11\x.exe is killed
                // because case is ignored.
                if ((proc.MainModule != null && ((instanca != null && proc.MainModule.FileName.Contains(instanca.Dir, StringComparison.OrdinalIgnoreCase))
                    || (instanca == null && proc.MainModule.FileName.Contains("c:\\bus\\c11\\", StringComparison.OrdinalIgnoreCase)))) || sve)
                    proc.Kill();
            }
        );
    }

    private static IEnumerable<Process> DajProcese(string deoNaziva)
    {
        return Process.GetProcesses().Where(p => p.ProcessName.Contains(deoNaziva, StringComparison.OrdinalIgnoreCase));
    }

    public bool PokreniProces(string lokacija, string proces)
    {
        bool ok = ProcessServices.StartProcessAsCurrentUser(Path.Combine(lokacija, proces), lokacija, null);
        // If starting from lokacija fails, the same executable name is tried once more from
        // c:\bus\c11, using that folder for both path arguments.
        if (!ok) ok = ProcessServices.StartProcessAsCurrentUser(Path.Combine("c:\\bus\\c11", proces), "c:\\bus\\c11", null);
        return ok;
    }
}
