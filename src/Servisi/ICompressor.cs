namespace BusManager.Servisi
{
    public interface ICompressor
    {
        (bool, string) Compress(string filename);
        bool Decompress(string archiveFilename);
    }
}
