using BusManager.Modeli;
using BusManager.Servisi;

namespace BusManager.Tests;

public class ProcManTests
{
    private readonly ProcMan procMan = new(new ProcessServices());

    /// <summary>A folder holding a copy of sleep named like an installation's program.</summary>
    private static string FolderSaProgramom()
    {
        var dir = Directory.CreateTempSubdirectory("procman").FullName;
        File.Copy("/bin/sleep", Path.Combine(dir, "CashIT.exe"));
        return dir;
    }

    [Fact]
    public void PokreniBrojiIUbij_PoFolderuInstanceIliSve()
    {
        var dir = FolderSaProgramom();
        var drugi = FolderSaProgramom();
        Assert.True(procMan.PokreniProces(dir, "CashIT.exe 600"));
        Assert.True(procMan.PokreniProces(drugi, "CashIT.exe 600"));
        Assert.True(BusManagerProces.Cekaj(() => procMan.BrojProcesa("cashit") == 2));

        procMan.UbijProces("CashIT", new Instanca { Dir = dir }, false);
        Assert.True(BusManagerProces.Cekaj(() => procMan.BrojProcesa("CashIT") == 1));
        procMan.UbijProces("CashIT", new Instanca { Dir = dir }, true);
        Assert.True(BusManagerProces.Cekaj(() => procMan.BrojProcesa("CashIT") == 0));
        Directory.Delete(dir, true);
        Directory.Delete(drugi, true);
    }

    [Fact]
    public void PokreniProces_ProgramKogaNemaNiUJednomFolderu_VracaFalse()
    {
        var dir = Directory.CreateTempSubdirectory("procman").FullName;
        Assert.False(procMan.PokreniProces(dir, "NePostoji.exe"));
    }
}
