/*
 * ParseJson returns a list of OsnoviPayload, and Update takes a new list.
 */
using BusManager.Modeli;

namespace BusManager.Servisi
{
    public interface IJSONParser
    {
        void Update(List<OsnoviPayload> noveInstance);
        List<OsnoviPayload> ParseJson();
    }
}
