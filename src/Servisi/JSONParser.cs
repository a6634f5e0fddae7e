/*
 * Keeps a list of GUID-keyed payloads in instance.json inside the working directory. Update merges
 * incoming payloads into what ParseJson reads back, matching on GUID, and then rewrites the whole
 * file. ParseJson reads the file token by token. On disk each payload is an object with a "GUID"
 * string and its Podaci value under the key "Baza", so both methods must keep those two names in
 * step.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using BusManager;
using BusManager.Modeli;

namespace BusManager.Servisi;

public class JSONParser : IJSONParser
{
    public JSONParser(IConfigReader configReader)
    {
        this.ConfigReader = configReader;
    }

    private IConfigReader ConfigReader { get; init; }

    public void Update(List<OsnoviPayload> noveInstance)
    {
        // ParseJson gives an empty list when instance.json does not exist yet.
        var postojeceInstance = ParseJson();
        string filePath = Path.Combine(this.ConfigReader.WorkingDir, "instance.json");

        
        foreach (var instanca in noveInstance)
        {
          // Find returns the first match, so only the first of any duplicate GUIDs already in the
          // file is updated. Incoming duplicates collapse: if two new payloads share GUID "a", the
          // first is appended and the second overwrites its Podaci.
          var postojeca = postojeceInstance.Find(p => p.GUID == instanca.GUID);
          if (postojeca!=null)
          {
            postojeca.Podaci = instanca.Podaci;
          }
          else
          {
            postojeceInstance.Add(instanca);
          }
        }
        // FileMode.Create truncates the file, so the array written below replaces the old contents
        // entirely. The writer is declared later and is disposed before the stream, which flushes
        // the JSON into it.
        using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        writer.WriteStartArray();
        foreach (var instanca in postojeceInstance)
        {
            writer.WriteStartObject();

            writer.WriteString("GUID", instanca.GUID);
            // Podaci is stored under the key "Baza", the name ParseJson looks for.
            writer.WriteString("Baza", instanca.Podaci);


            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    public List<OsnoviPayload> ParseJson()
    {
        string filePath = Path.Combine(this.ConfigReader.WorkingDir, "instance.json");
        var instance = new List<OsnoviPayload>();
        string jsonString;
        if (File.Exists(filePath))
        {
            jsonString = File.ReadAllText(filePath);
        }
        else
        {
            return new List<OsnoviPayload>();
        }
        // Utf8JsonReader works on UTF-8 bytes, so the text read above is encoded again before
        // parsing.
        var buffer = Encoding.UTF8.GetBytes(jsonString);
        var reader = new Utf8JsonReader(buffer);


        while (reader.Read())
        {
            // Each object start begins a new payload, and the inner loop fills it until the next
            // EndObject. A payload lacking GUID or Baza keeps whatever OsnoviPayload sets by
            // default.
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                var instanca = new OsnoviPayload();

                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    if (reader.TokenType == JsonTokenType.PropertyName)
                    {
                        var propertyName = reader.GetString();
                        if (propertyName != null)
                        {
      
                            reader.Read(); // Move to the value

                            if (propertyName == "GUID")
                                {
                                    // A JSON null yields null and leaves the field unchanged,
                                    // while a non-string value makes GetString throw.
                                    var guidText = reader.GetString();
                                    if (guidText != null)
                                        instanca.GUID = guidText;
                                }
                            if (propertyName == "Baza")
                            {
                                    var podatak = reader.GetString();
                                    if (podatak != null)
                                    {
                                        instanca.Podaci = podatak;
                                    }
                            }
                            
                        }
                    }
                }
                instance.Add(instanca);
            }
        }
        return instance;
    }
}
