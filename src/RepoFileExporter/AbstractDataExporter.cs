using System.Collections.Generic;
using System.Drawing;
using System.IO;
using RepoFileExporter.dataStructures;

namespace RepoFileExporter
{
    /// <summary>
    /// Abstract class against which to build model file exporters.
    /// 
    /// The exporter itself (be it a .obj, .bim or anything else) 
    /// should inherit from this base class in order to build up common structures and information
    /// while exporting. 
    /// 
    /// </summary>
    public abstract class AbstractDataExporter
    {
        /// <summary>
        /// Set by the first node added with parentId -1 and never cleared, so each exporter has
        /// exactly one root.
        /// </summary>
        protected bool rootNodeEstablished;

        /// <summary>
        /// An ID is the item's index in its list. Items are only ever appended, so an issued ID
        /// stays valid and equals the count at the time it was added.
        /// </summary>
        internal readonly List<Node> nodes = new List<Node>();
        internal readonly List<Material> materials = new List<Material>();
        internal readonly List<Texture> textures = new List<Texture>();
        /// <summary>
        /// Stays -1 until a geometry without a material is added. From then on it holds the index
        /// of the single shared default material.
        /// </summary>
        protected int defaultMatID = -1;

        /// <summary>
        /// Exports the file to the specified filePath
        /// </summary>
        /// <param name="filePath"> Path to export file </param>
        public abstract void ExportToFile(string filePath);

        /// <summary>
        /// Add a node to the scene structure. A node can have any combination, including none of:
        /// - Transformation
        /// - Geometry (mesh)
        /// - Metadata
        /// 
        /// Nodes in RepoFileExporter are always in a tree type structure - therefore a the parent
        /// of a given node must be specified. 
        /// </summary>
        /// <param name="name"> Name of the node </param>
        /// <param name="parentId"> ID of its parent </param>
        /// <param name="transformation"> List of 16 doubles representing the homogenous transformation </param>
        /// <param name="geometry"> The geometry </param>
        /// <param name="metadata"> And metadata for the node </param>
        /// <returns> Returns the id of the node. This id can be used to establish parent-child relations, or create cross-references. </returns>
        public int AddNode(string name
                                    , int parentId = -1
                                    , List<double> transformation = null
                                    , Geometry geometry = null
                                    , Dictionary<string, RepoVariant> metadata = null)
        {
            // A parentId of -1 marks the root. A second root is rejected.
            if (parentId == -1)
            {
                if (rootNodeEstablished)
                {
                    throw new RepoInvalidDataException("Root node has already been established.");
                }
                rootNodeEstablished = true;
            }
            else if (parentId >= nodes.Count)
            {
                // A parent must already exist. Parents therefore always have a lower ID than their
                // children.
                throw new RepoInvalidDataException("Unrecognised Parent ID");
            }

            // A 4x4 matrix flattened to 16 values. Null means the node adds no transform of its
            // own.
            if (transformation != null && transformation.Count != 16)
            {
                throw new RepoInvalidDataException("Transformation has to be null or of length 16");
            }

            // -1 means no material yet and is accepted. Any other ID must refer to a material that
            // has already been added.
            if (geometry != null && geometry.materialID != -1 && geometry.materialID >= materials.Count)
            {
                throw new RepoInvalidDataException("Unrecognised material");
            }

            // The node ID is taken before the default material may be created. Only the materials
            // list grows there, so the ID is unaffected.
            int id = nodes.Count;

            // This writes the default material's ID into the caller's geometry object itself.
            if (geometry != null && geometry.materialID == -1)
            {
                geometry.materialID = GetDefaultMaterialID();
            }

            nodes.Add(new Node
            {
                ID = id,
                Name = name,
                parent = parentId,
                transformation = transformation,
                metadata = metadata,
                geometry = geometry
            });
            return id;
        }

        /// <summary>
        /// Create a material and return its ID
        /// </summary>
        /// <param name="diffuse"> List of 4 floats representing RGBA (A being transparency) </param>
        /// <param name="specular"> [Optional] List of 3 floats representing RGB </param>
        /// <param name="emissive"> [Optional] List of 3 floats representing RGB </param>
        /// <param name="ambient"> [Optional] List of 3 floats representing RGB </param>
        /// <param name="transparency"> [Optional] float representing transparency. avoid using this </param>
        /// <param name="shininess"> [Optional] float representing shininess. avoid using this </param>
        /// <param name="textureId"> [Optional] If there is a texture to be applied, put the texture id here </param>
        /// <param name="lineWeight"> [Optional] If rendering lines, then specify the line weight here. </param>
        /// <returns> THe ID of the created material </returns>
        public int AddMaterial(List<float> diffuse,
                               List<float> specular = null,
                               List<float> emissive = null,
                               List<float> ambient = null,
                               float transparency = 0.0f,
                               float shininess = 0.0f,
                               int textureId = -1,
                               int lineWeight = -1)
        {
            // Diffuse is the only required colour and must hold r, g, b, a. The other colours are
            // stored without length checks.
            if (diffuse == null || diffuse.Count != 4)
            {
                throw new RepoInvalidDataException("Invalid diffuse colour, it should be list of count 4 (r, g, b, a)");
            }
            // Textures must be added first, so that the material can point at an existing index.
            if (textureId != -1 && textureId >= textures.Count)
            {
                throw new RepoInvalidDataException("Invalid texture ID. Please ensure you have created the texture before referencing it");
            }

            int id = materials.Count;
            materials.Add(new Material
            {
                diffuse = diffuse,
                specular = specular,
                emissive = emissive,
                ambient = ambient,
                transparency = transparency,
                shininess = shininess,
                materialId = id,
                lineWeight = lineWeight,
                textureId = textureId
            });

            return id;
        }

        /// <summary>
        /// Create a texture, passing in its raw data, and return the ID of the created texture.
        /// </summary>
        /// <param name="filePath"> Needed for generating an OBJ file from the created export options. </param>
        /// <param name="data"> The raw texture data. </param>
        /// <param name="width"> Width of the texture </param>
        /// <param name="height"> Height of the Texture </param>
        /// <returns></returns>
        public int AddTexture(string filePath, byte[] data, int width, int height)
        {
            // Width, height and data are stored as given. The data length is not checked against
            // width * height.
            if (data == null || data.Length == 0)
            {
                throw new RepoInvalidDataException("data array cannot be empty");
            }
            if (width < 1 || height < 1)
            {
                throw new RepoInvalidDataException("Invalid width or height. They cannot be less than 1.");
            }

            int id = textures.Count;
            var texture = new Texture(id, filePath, width, height, data);

            textures.Add(texture);
            return id;
        }

        /// <summary>
        /// Create a texture, filling its raw data in from some file (must be supported by GDIPlus)
        /// </summary>
        /// <returns> the ID of the created texture </returns>
        /// <param name="filePath"> Path to texture file </param>
        public int AddTexture(string filePath)
        {
            // If the Bitmap cannot be loaded, the exception is thrown before anything is added, so
            // the reserved ID is not consumed.
            int id = textures.Count;
            using (var gdiImage = new Bitmap(filePath))
            using (var ms = new MemoryStream())
            {
                // Re-encodes the image in its own file format. The stored bytes are therefore
                // encoded image data, not raw pixels.
                gdiImage.Save(ms, gdiImage.RawFormat);
                var data = ms.ToArray();
                textures.Add(new Texture(id, filePath, gdiImage.Width, gdiImage.Height, data));
            }

            return id;
        }

        /// <summary>
        /// Creates the default material lazily on first use. It has only an ID and no colours, and
        /// later calls return the same ID.
        /// </summary>
        private int GetDefaultMaterialID()
        {
            if (defaultMatID >= 0) return defaultMatID;
            defaultMatID = materials.Count;
            var defMat = new Material
            {
                materialId = defaultMatID
            };
            materials.Add(defMat);
            return defaultMatID;
        }

    }
}
