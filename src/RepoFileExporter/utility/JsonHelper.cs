/*
 * Writes a list as a JSON array through LitJson, with one overload per element type so that each
 * value reaches the matching JsonWriter.Write overload. An empty list gives [] and a null list
 * throws when enumerated. GeometryRecord uses the long overload for its offset lists.
 */
using LitJson;
using System.Collections.Generic;

namespace RepoFileExporter.utility
{
    /// <summary>
    /// 
    /// JSON helper for serialising lists of primitive types
    /// 
    /// </summary>
    class JsonHelper
    {
        internal static void WriteArray(JsonWriter writer, List<int> array)
        {
            writer.WriteArrayStart();
            foreach (int el in array)
            {
                writer.Write(el);
            }
            writer.WriteArrayEnd();
        }

        internal static void WriteArray(JsonWriter writer, List<long> array)
        {
            writer.WriteArrayStart();
            foreach (long el in array)
            {
                writer.Write(el);
            }
            writer.WriteArrayEnd();
        }

        internal static void WriteArray(JsonWriter writer, List<float> array)
        {
            writer.WriteArrayStart();
            foreach (float el in array)
            {
                writer.Write(el);
            }
            writer.WriteArrayEnd();
        }

        internal static void WriteArray(JsonWriter writer, List<double> array)
        {
            writer.WriteArrayStart();
            foreach (double el in array)
            {
                writer.Write(el);
            }
            writer.WriteArrayEnd();
        }
    }
}
