/*
 * Pairs a GUID with its data, which is carried as one serializable string.
 */
namespace BusManager.Modeli
{

  [Serializable]
  public class OsnoviPayload
  {
    public string GUID { get; set; } = string.Empty;
        public string Podaci { get; set; } = string.Empty;
    }

}
