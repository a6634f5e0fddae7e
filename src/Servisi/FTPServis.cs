/*
 * Moves single files between the configured working directory and the /AutoUpdater folder on an
 * FTP server. Server, user name and password are read from the injected config reader on every
 * call. Download and Upload each open their own connection and log their progress. They report
 * failure by returning false rather than throwing, and the finally block disconnects any client
 * that was created, so no connection outlives a call.
 */
using BusManager;
using FluentFTP;
using Microsoft.Extensions.Logging;

namespace BusManager.Servisi;

public class FTPServis : IFTPServis
{
    public FTPServis(IConfigReader configReader, ILogger<FTPServis> logger)
    {
        this.ConfigReader = configReader;
        this.Logger = logger;
    }


    private IConfigReader ConfigReader {get;init;}
    private ILogger<FTPServis> Logger { get; init; }

    public bool Download(string filename)
    {
        FtpClient? client = null;
        try
        {
            this.Logger.LogInformation("Pravim ftp konekciju");
            client = new (this.ConfigReader.FTPConfig.Server,
                this.ConfigReader.FTPConfig.Username, this.ConfigReader.FTPConfig.Password);
            client.Connect();
            this.Logger.LogInformation("Konektovan na ftp");
            // The remote file is always read from /AutoUpdater and written into WorkingDir under
            // the same name, replacing any local copy. A copy that still fails verification after
            // the retries throws, so it is reported as false.
            client.DownloadFile(Path.Combine(this.ConfigReader.WorkingDir, filename), 
                $"/AutoUpdater/{filename}", FtpLocalExists.Overwrite, FtpVerify.Retry | FtpVerify.Throw);
            this.Logger.LogInformation("Download uspesan");
        }
        catch (Exception e)
        {
            // Only the exception message is logged, not the stack trace.
            this.Logger.LogError("Greska pri downloadu {greska}", e.Message);
            return false;
        }
        finally
        {
            // The client is still null if building it threw, so the null-conditional call skips
            // Disconnect in that case.
            client?.Disconnect();
        }

        this.Logger.LogInformation("Download updejta ok");

        return true;
    }

    public bool Upload(string filename)
    {
        FtpClient? client = null;
        try
        {
            this.Logger.LogInformation("Pravim ftp konekciju");
            client = new (this.ConfigReader.FTPConfig.Server,
                this.ConfigReader.FTPConfig.Username, this.ConfigReader.FTPConfig.Password);
            client.Connect();
            this.Logger.LogInformation("Konektovan na ftp");
            // The remote file of the same name is replaced, and missing remote directories are
            // created because the true argument asks for that. Nothing is verified, so a transfer
            // that completes counts as success.
            client.UploadFile(Path.Combine(this.ConfigReader.WorkingDir, filename), 
                $"/AutoUpdater/{filename}", FtpRemoteExists.Overwrite, true, FtpVerify.None);
            this.Logger.LogInformation("Upload uspesan");
        }
        catch (Exception e)
        {
            this.Logger.LogError("Greska pri uploadu {greska}", e.Message);
            return false;
        }
        finally
        {
            client?.Disconnect();
        }

        this.Logger.LogInformation("Upload updejta ok");

        return true;
    }
}
