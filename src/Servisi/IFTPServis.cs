/*
 * Downloads or uploads a single file by name and returns whether it succeeded.
 */
namespace BusManager.Servisi
{
    public interface IFTPServis
    {
        bool Download(string filename);
        bool Upload(string filename);
    }
}
