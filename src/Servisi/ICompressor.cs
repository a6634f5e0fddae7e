/*
 * Compress returns a success flag together with the path of the file it produced.
 */
namespace BusManager.Servisi
{
    public interface ICompressor
    {
        (bool success, string putanjaKrajnjegFajla) Compress(string filename);
        bool Decompress(string archiveFilename);
    }
}
