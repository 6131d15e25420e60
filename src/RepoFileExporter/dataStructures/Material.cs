/*
 * Serializes one material's colour and surface properties as a single JSON object through LitJson,
 * with field defaults that apply whenever a value is left unset.
 */
using LitJson;
using RepoFileExporter.utility;
using System.Collections.Generic;

namespace RepoFileExporter.dataStructures
{
    class Material
    {
        private static readonly string LABEL_DIFFUSE = "diffuse";
        private static readonly string LABEL_AMBIENT = "ambient";
        private static readonly string LABEL_SPECULAR = "specular";
        private static readonly string LABEL_EMISSIVE = "emissive";
        private static readonly string LABEL_TRANSPARENCY = "transparency";
        private static readonly string LABEL_SHININESS = "shininess";
        private static readonly string LABEL_TEXTURE_ID = "texture";
        private static readonly string LABEL_LINE_WEIGHT = "lineWeight";

        /// <summary>
        /// -1 means no id has been assigned; WriteMaterial does not write this field at all.
        /// </summary>
        internal int materialId = -1;
        /// <summary>
        /// Colours are four floats; diffuse defaults to 0.5 in the first three components and 1 in
        /// the fourth, the other colours to all zeros.
        /// </summary>
        internal List<float> diffuse = new List<float>() { 0.5f, 0.5f, 0.5f, 1.0f };
        internal List<float> specular = new List<float>() { 0.0f, 0.0f, 0.0f, 0.0f };
        internal List<float> emissive = new List<float>() { 0.0f, 0.0f, 0.0f, 0.0f };
        internal List<float> ambient = new List<float>() { 0.0f, 0.0f, 0.0f, 0.0f };
        internal float transparency = 0;
        internal float shininess = 0;
        /// <summary>
        /// textureId and lineWeight use -1 to mean absent, and WriteMaterial emits them only when
        /// they are zero or greater.
        /// </summary>
        internal int textureId = -1;
        public int lineWeight = -1;

        internal void WriteMaterial(JsonWriter writer)
        {
            writer.WriteObjectStart();
            
            writer.WritePropertyName(LABEL_DIFFUSE);
            JsonHelper.WriteArray(writer, this.diffuse);
            
            writer.WritePropertyName(LABEL_AMBIENT);
            // Null ambient, specular or emissive lists are replaced by four zeros so those keys
            // always appear with an array; diffuse has no such fallback.
            JsonHelper.WriteArray(writer, this.ambient != null ? this.ambient : new List<float>() { 0, 0, 0, 0 });
            
            writer.WritePropertyName(LABEL_SPECULAR);
            JsonHelper.WriteArray(writer, this.specular != null ? this.specular : new List<float>() { 0, 0, 0, 0 });

            writer.WritePropertyName(LABEL_EMISSIVE);
            JsonHelper.WriteArray(writer, this.emissive != null ? this.emissive : new List<float>() { 0, 0, 0, 0 });
            
            writer.WritePropertyName(LABEL_TRANSPARENCY);
            writer.Write(this.transparency);

            writer.WritePropertyName(LABEL_SHININESS);
            writer.Write(this.shininess);

            // A lineWeight of 0 is still written; only negative values leave the key out.
            if (this.lineWeight >= 0)
            {
                writer.WritePropertyName(LABEL_LINE_WEIGHT);
                writer.Write(this.lineWeight);
            }

            if (this.textureId >= 0)
            {
                writer.WritePropertyName(LABEL_TEXTURE_ID);
                writer.Write(this.textureId);
            }

            writer.WriteObjectEnd();
        }
    }
}
