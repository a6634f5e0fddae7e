/*
 * Wraps the 7za.exe tool that sits in the working directory. It packs one file into a .7z archive
 * there and unpacks an archive into an "arch" subfolder. Both methods start the tool with a hidden
 * window, block until it exits and treat exit code 0 as success. An exception while waiting is
 * swallowed and reported as failure. An exception from Process.Start itself is outside the try
 * block and reaches the caller.
 */
using System.Diagnostics;
using System.Linq;

namespace BusManager.Servisi
{
    public class Compressor : ICompressor
    {
        public Compressor(IConfigReader configReader)
        {
            this.ConfigReader = configReader;
        }

        private IConfigReader ConfigReader { get; init; }
        public (bool success, string putanjaKrajnjegFajla) Compress(string fajl)
        {
            // Only the extension is replaced. For example, "D:\in\report.txt" becomes "report.7z"
            // in the working directory. The 7-Zip "a" command adds to an archive of that name if
            // one already exists.
            var imeFajla = Path.GetFileNameWithoutExtension(fajl) + ".7z";
            var destinacija = Path.Combine(ConfigReader.WorkingDir, imeFajla);
            var startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = Path.Combine(ConfigReader.WorkingDir, "7za.exe");
            // ArgumentList passes each entry as a separate argument, so paths with spaces need no
            // manual quoting.
            startInfo.ArgumentList.Add("a");
            startInfo.ArgumentList.Add(destinacija);
            startInfo.ArgumentList.Add(fajl);

            // Process.Start may return null, and that case falls through to the failure result
            // below.
            using (var exeProcess = Process.Start(startInfo))
            {
                if (exeProcess != null)
                {
                    try
                    {
                        // The method waits with no timeout. Success is returned only when the
                        // tool exits with code 0.
                        exeProcess.WaitForExit();
                        return exeProcess.ExitCode == 0 ? (true, destinacija) : (false, "");
                    }
                    catch { }
                }
                // On failure the path is an empty string, not null.
                return (false, "");
            }
        }

        public bool Decompress(string archiveFilename)
        {
            // Extraction always goes to the same "arch" folder under the working directory.
            var destinacija = Path.Combine(ConfigReader.WorkingDir, "arch");
            if (Directory.Exists(destinacija))
            {
                // Only the files directly in "arch" are deleted, so stale output from an earlier
                // run does not mix with the new one. Subfolders and their contents stay.
                Directory.GetFiles(destinacija).ToList().ForEach(File.Delete);
            }
            var startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = Path.Combine(ConfigReader.WorkingDir, "7za.exe");
            startInfo.ArgumentList.Add("x");
            startInfo.ArgumentList.Add(archiveFilename);
            // 7-Zip expects the output folder glued to the -o switch, with no space.
            startInfo.ArgumentList.Add("-o" + destinacija);

            using (var exeProcess = Process.Start(startInfo))
            {
                if (exeProcess != null)
                {
                    try
                    {
                        exeProcess.WaitForExit();
                        // A failed extraction keeps the archive.
                        if (exeProcess.ExitCode != 0)
                        {
                            return false;
                        }
                        // If archiveFilename is absolute, Path.Combine returns it unchanged. A
                        // relative name is resolved against the working directory.
                        File.Delete(Path.Combine(ConfigReader.WorkingDir, archiveFilename));
                        return true;
                    }
                    catch { }
                }
                return false;
            }
        }
    }
}
