using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BusManager.Servisi;

/// <summary>
/// A service runs in session 0, so on Windows a program is started in the signed-in user's
/// session, with that user's token and environment. Where that API is missing the program is
/// started under the current user.
/// </summary>
public class ProcessServices : IProcessServices
{
    public bool StartProcessAsCurrentUser(string processCommandLine, string? processWorkingDirectory = null, Process? userProcess = null)
    {
        try
        {
            return OperatingSystem.IsWindows()
                ? PokreniUSesiji(processCommandLine, processWorkingDirectory, userProcess)
                : PokreniLokalno(processCommandLine, processWorkingDirectory);
        }
        catch
        {
            return false;
        }
    }

    private static bool PokreniLokalno(string komandnaLinija, string? radniDir)
    {
        // The command line may carry arguments after the program, split at the first space.
        var delovi = File.Exists(komandnaLinija) ? [komandnaLinija] : komandnaLinija.Split(' ', 2);
        using var proces = Process.Start(new ProcessStartInfo(delovi[0], delovi.ElementAtOrDefault(1) ?? "") { WorkingDirectory = radniDir ?? "", UseShellExecute = false });
        return proces != null;
    }

    private static bool PokreniUSesiji(string komandnaLinija, string? radniDir, Process? korisnickiProces)
    {
        var sesija = korisnickiProces != null ? (uint)korisnickiProces.SessionId : WTSGetActiveConsoleSessionId();
        if (!WTSQueryUserToken(sesija, out var token)) return false;
        var okruzenje = IntPtr.Zero;
        try
        {
            if (!CreateEnvironmentBlock(out okruzenje, token, false)) return false;
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUser(token, null, new StringBuilder(komandnaLinija), IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT | CREATE_NEW_CONSOLE, okruzenje, radniDir, ref si, out var pi))
                return false;
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return true;
        }
        finally
        {
            if (okruzenje != IntPtr.Zero) DestroyEnvironmentBlock(okruzenje);
            CloseHandle(token);
        }
    }

    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NEW_CONSOLE = 0x00000010;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
        string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
