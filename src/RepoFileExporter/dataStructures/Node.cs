/*
 * Writes one scene-tree node as a JSON object: id, name and optional parent, a bounding box, an
 * optional transformation, optional typed metadata and an optional geometry record. The
 * GeometryRecord is passed in rather than built from the node's geometry field, so the caller must
 * have added that geometry to the binary buffer first to have its offsets. Metadata values are
 * wrapped in RepoVariant subclasses, one per supported type, whose single-letter key prefix tells
 * a reader how to read each value back.
 */
using LitJson;
using RepoFileExporter.utility;
using System.Collections.Generic;

namespace RepoFileExporter.dataStructures
{
    class Node
    {
        private const string LABEL_ID = "id";
        private const string LABEL_PARENT = "parent";
        private const string LABEL_NAME = "name";
        private const string LABEL_UNITS = "units";
        private const string LABEL_BOUNDING_BOX = "bbox";
        private const string LABEL_BOUNDING_BOX_MIN = "min";
        private const string LABEL_BOUNDING_BOX_MAX = "max";
        private const string LABEL_TRANSFORMATION = "transformation";
        private const string LABEL_GEOMETRY = "geometry";
        private const string LABEL_METADATA = "metadata";

        /// <summary>
        /// A parent of -1 marks a root node, which gets the extra user-to-repo transform and no
        /// parent key.
        /// </summary>
        internal int ID;
        internal int parent = -1;
        internal string Name;
        internal List<double> transformation;
        internal Geometry geometry;
        internal Dictionary<string, RepoVariant> metadata;

        internal void WriteNode(JsonWriter writer, GeometryRecord geometryRecord)
        {
            // Properties are written in a fixed order: id, name, parent, bbox, transformation,
            // metadata, geometry.
            writer.WriteObjectStart();
            this.WriteGeneralProperties(writer);
            this.WriteBoundingBox(writer);
            this.WriteTransformation(writer);
            this.WriteMetadata(writer);
            this.WriteGeometry(writer, geometryRecord);
            
            writer.WriteObjectEnd();
        }

        private void WriteMetadata(JsonWriter writer)
        {
            // The metadata object is left out entirely when the dictionary is null or empty.
            if (this.metadata != null && this.metadata.Count > 0)
            {
                writer.WritePropertyName(LABEL_METADATA);
                writer.WriteObjectStart();
                foreach (KeyValuePair<string, RepoVariant> meta in this.metadata)
                {
                    // Entries with a null value are skipped, so the written object can be empty
                    // even when the dictionary was not.
                    if (meta.Value != null && meta.Key != null)
                    {
                        // The key gets its type letter in front, e.g. key Area with a RepoDouble
                        // becomes DArea and Flag with a RepoBool becomes BFlag.
                        writer.WritePropertyName(meta.Value.KeyPrefix() + meta.Key);
                        RepoVariant val = meta.Value;
                        if (val is RepoInt repoInt)
                        {
                            writer.Write(repoInt.value);
                        } else if (val is RepoString repoString)
                        {
                            writer.Write(repoString.value);
                        } else if (val is RepoDouble repoDouble)
                        {
                            writer.Write(repoDouble.value);
                        } else if (val is RepoBool repoBool)
                        {
                            writer.Write(repoBool.value);
                        }
                        
                    }
                }
                writer.WriteObjectEnd();
            }
        }

        private void WriteGeometry(JsonWriter writer, GeometryRecord geometryRecord)
        {
            // A null record, e.g. for a node without geometry, leaves out the geometry key.
            if (geometryRecord != null)
            {
                writer.WritePropertyName(LABEL_GEOMETRY);
                geometryRecord.WriteGeometry(writer);
            }
        }

        private void WriteGeneralProperties(JsonWriter writer)
        {
            writer.WritePropertyName(LABEL_ID);
            writer.Write(this.ID);
            writer.WritePropertyName(LABEL_NAME);
            writer.Write(this.Name);
            // Only parents of 0 or greater are written, so a root produces no parent key.
            if(this.parent >= 0)
            {
                writer.WritePropertyName(LABEL_PARENT);
                writer.Write(this.parent);
            }
        }

        private void WriteTransformation(JsonWriter writer)
        {
            List<double> transform = this.transformation;
            // Roots combine their own transformation with MathFuncs.userToRepoTransform through
            // MatMult, or use userToRepoTransform alone when they have none; other nodes keep
            // their own transformation unchanged.
            if (this.parent == -1)
            {
                transform = transform == null ? MathFuncs.userToRepoTransform : MathFuncs.MatMult(this.transformation, MathFuncs.userToRepoTransform);
            }
            // A non-root node with no transformation writes no transformation key.
            if (transform != null)
            {
                writer.WritePropertyName(LABEL_TRANSFORMATION);
                JsonHelper.WriteArray(writer, transform);
            }
        }

        private void WriteBoundingBox(JsonWriter jsonWriter)
        {
            jsonWriter.WritePropertyName(LABEL_BOUNDING_BOX);
            jsonWriter.WriteObjectStart();
            jsonWriter.WritePropertyName(LABEL_BOUNDING_BOX_MIN);
            // The bounding box is always the constant min (0, 0, 0) and max (1, 1, 1), whatever
            // the node's geometry.
            JsonHelper.WriteArray(jsonWriter, new List<float>() { 0.0f, 0.0f, 0.0f });
            jsonWriter.WritePropertyName(LABEL_BOUNDING_BOX_MAX);
            JsonHelper.WriteArray(jsonWriter, new List<float>() { 1.0f, 1.0f, 1.0f});
            jsonWriter.WriteObjectEnd();
        }
    }

    /// <summary>
    /// Typed metadata value; the static factories are how code outside this assembly can build one,
    /// since the subclasses and their constructors are internal.
    /// </summary>
    public abstract class RepoVariant
    {

        public static RepoVariant Int(int value)
        {
            return new RepoInt(value);
        }

        public static RepoVariant String(string value)
        {
            return new RepoString(value);
        }
        
        public static RepoVariant Boolean(bool value)
        {
            return new RepoBool(value);
        }
        
        public static RepoVariant Double(double value)
        {
            return new RepoDouble(value);
        }

        /// <summary>
        /// One letter per subtype (D, B, S, I), which WriteMetadata puts in front of the key.
        /// </summary>
        internal abstract string KeyPrefix();
    }

    class RepoDouble : RepoVariant
    {
        internal readonly double value;

        internal RepoDouble(double value)
        {
            this.value = value;
        }

        internal override string KeyPrefix()
        {
            return "D";
        }
    }

    class RepoBool : RepoVariant
    {
        internal readonly bool value;

        internal RepoBool(bool value)
        {
            this.value = value;
        }

        internal override string KeyPrefix()
        {
            return "B";
        }
    }

    class RepoString : RepoVariant
    {
        internal readonly string value;

        internal RepoString(string value)
        {
            this.value = value;
        }

        internal override string KeyPrefix()
        {
            return "S";
        }
    }

    class RepoInt : RepoVariant
    {
        internal readonly int value;

        internal RepoInt(int value)
        {
            this.value = value;
        }

        internal override string KeyPrefix()
        {
            return "I";
        }

    }
}
