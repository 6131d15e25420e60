// Stand-in for LitJson's JsonWriter, which no package registry here serves.
// Only the members RepoFileExporter calls; the writing is handed on to Newtonsoft.Json's JsonTextWriter.
// It writes compact JSON straight into the StringBuilder, and a comma only when the next value starts,
// so that the StringBuilder's length between calls gives the offsets BIMDataExporter records.
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace LitJson
{
    public class JsonWriter
    {
        private readonly JsonTextWriter writer;

        public JsonWriter(StringBuilder sb)
        {
            writer = new JsonTextWriter(new StringWriter(sb, CultureInfo.InvariantCulture));
        }

        public void WriteObjectStart() { writer.WriteStartObject(); }

        public void WriteObjectEnd() { writer.WriteEndObject(); }

        public void WriteArrayStart() { writer.WriteStartArray(); }

        public void WriteArrayEnd() { writer.WriteEndArray(); }

        public void WritePropertyName(string name) { writer.WritePropertyName(name); }

        public void Write(int number) { writer.WriteValue(number); }

        public void Write(long number) { writer.WriteValue(number); }

        public void Write(double number) { writer.WriteValue(number); }

        public void Write(bool boolean) { writer.WriteValue(boolean); }

        public void Write(string str) { writer.WriteValue(str); }
    }
}
