/*
 * Loads the head mesh and texture from resources embedded in the assembly, building each once on
 * first access and keeping it in a static field. The mesh comes from a binary layout of a tag, two
 * counts, interleaved vertex data and 16-bit indices. The texture is decoded from JPEG bytes.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace TrumpParodyEmotes
{
    /// <summary>The embedded head model and its textures.</summary>
    internal static class HeadModel
    {
        private static Mesh mesh;
        private static Texture2D texture;

        /// <summary>
        /// Built lazily on first read. A destroyed Unity object compares equal to null, so it would
        /// be built again.
        /// </summary>
        internal static Mesh Mesh => mesh != null ? mesh : mesh = LoadMesh();
        internal static Texture2D Texture => texture != null ? texture : texture = LoadTexture();

        /// <summary>Reads a resource into memory.</summary>
        internal static byte[] Read(string name)
        {
            using (var stream = typeof(HeadModel).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new FileNotFoundException("Missing embedded file " + name);
                var bytes = new byte[stream.Length];
                int read = 0, n;
                // Stream.Read may return fewer bytes than asked, so the loop runs until the buffer
                // is full or the stream ends.
                while (read < bytes.Length && (n = stream.Read(bytes, read, bytes.Length - read)) > 0)
                    read += n;
                return bytes;
            }
        }

        private static Mesh LoadMesh()
        {
            using (var r = new BinaryReader(new MemoryStream(Read("head.bin"))))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "TPM1")
                    throw new InvalidDataException("head.bin is not a head mesh");
                // After the tag come the vertex count and index count as 32-bit ints. Then come
                // eight floats per vertex (position, normal, UV; 32 bytes), then the indices.
                int vertexCount = r.ReadInt32();
                int indexCount = r.ReadInt32();

                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uvs = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                var triangles = new int[indexCount];
                // Indices are stored as unsigned 16-bit values, so no vertex index can exceed
                // 65535.
                for (int i = 0; i < indexCount; i++) triangles[i] = r.ReadUInt16();

                var built = new Mesh();
                built.name = "TrumpParodyHead";
                built.hideFlags = HideFlags.HideAndDontSave;
                built.vertices = vertices;
                built.normals = normals;
                built.uv = uvs;
                built.triangles = triangles;
                // Tangents are derived from the normals and UVs just set, so they must come after
                // those assignments.
                built.RecalculateTangents();
                built.RecalculateBounds();
                return built;
            }
        }

        private static Texture2D LoadTexture()
        {
            // The 2x2 size is only a starting point: LoadImage resizes the texture to the JPEG's
            // dimensions. With markNonReadable true, LoadImage drops the CPU-side copy after
            // upload.
            var built = new Texture2D(2, 2, TextureFormat.RGB24, true);
            built.name = "TrumpParodyHead";
            built.hideFlags = HideFlags.HideAndDontSave;
            if (!ImageConversion.LoadImage(built, Read("head.jpg"), true))
                throw new InvalidDataException("head.jpg could not be read");
            return built;
        }
    }
}
