/*
 * Starts a command line as the current user, optionally in a given working directory, and reports
 * success as a bool.
 */
using System.Diagnostics;

namespace BusManager.Servisi
{
    public interface IProcessServices
    {
        public bool StartProcessAsCurrentUser(
        string processCommandLine,   // e.g. "notepad.exe" or "pwsh.exe -Command ..."
        string? processWorkingDirectory = null,
        Process? userProcess = null
    );
    }
}
