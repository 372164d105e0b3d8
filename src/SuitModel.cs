/*
 * Loads a skinned suit mesh from the embedded "suit.bin" data and refits it onto whatever player
 * body renderer it is given. Load reads the bone names, the reference joint positions and, for
 * each vertex, a position, a normal and four bone weights, then a colour and a triangle list for
 * each material. Create measures the target body's rest pose from its bind poses and builds one
 * Segment per suit bone that maps suit-space points onto the body. It then blends each vertex
 * through its weighted segments and returns a new SkinnedMeshRenderer bound to the body's own bone
 * transforms. Spine and shoulder bones share one Torso mapping, while limbs are turned and
 * stretched along their child bone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace TrumpParodyEmotes
{
    // The suit as authored against the vanilla body, fitted onto whatever body is in use.
    internal class SuitModel
    {
        // Joint positions measured on the vanilla player body; the suit's bones sit there.
        private readonly Dictionary<string, Vector3> joints = new Dictionary<string, Vector3>();
        
        /// <summary>
        /// Suit bone names in the order that the vertex bone indices refer to; Create requires each
        /// of them to exist on the target body.
        /// </summary>
        private string[] bones;
        private Vector3[] positions;
        private Vector3[] normals;
        private BoneWeight[] weights;
        private Color[] colors;
        /// <summary>
        /// One triangle list per material, parallel to colors; each list becomes one submesh.
        /// </summary>
        private int[][] triangles;

        /// <summary>
        /// Makes sure the fit diagnostics are logged only once, not for every suit that is built.
        /// </summary>
        private static bool logged;
        private static SuitModel instance;

        /// <summary>
        /// Parsed lazily on first use and then shared; if the parse throws, instance stays null and
        /// the next access tries again.
        /// </summary>
        internal static SuitModel Instance => instance ?? (instance = Load());
        
        internal Color[] Colors => colors;

        private static SuitModel Load()
        {
            var model = new SuitModel();
            using (var reader = new BinaryReader(new MemoryStream(HeadModel.Read("suit.bin")), Encoding.ASCII))
            {
                // The layout is the magic "TPS1", then the bone names, the joint name and position
                // pairs, the vertices and the materials, with every count stored as a 32-bit int.
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "TPS1")
                    throw new InvalidDataException("suit.bin is not a suit");

                model.bones = new string[reader.ReadInt32()];
                for (var i = 0; i < model.bones.Length; i++) model.bones[i] = Name(reader);
                
                for (var count = reader.ReadInt32(); count > 0; count--)
                    model.joints[Name(reader)] = Vector(reader);

                var vertices = reader.ReadInt32();
                model.positions = new Vector3[vertices];
                model.normals = new Vector3[vertices];
                model.weights = new BoneWeight[vertices];
                
                for (var i = 0; i < vertices; i++)
                {
                    model.positions[i] = Vector(reader);
                    model.normals[i] = Vector(reader);
                    
                    // Bone indices are single bytes, so the format can address at most 256 bones.
                    var index = reader.ReadBytes(4);
                    model.weights[i] = new BoneWeight
                    {
                        boneIndex0 = index[0], boneIndex1 = index[1], boneIndex2 = index[2], boneIndex3 = index[3],
                        weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(),
                        weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle()
                    };
                }

                var materials = reader.ReadInt32();
                model.colors = new Color[materials];
                model.triangles = new int[materials][];
                
                for (var i = 0; i < materials; i++)
                {
                    var rgb = Vector(reader);
                    // Stored as displayed, so convert to the space the renderer works in
                    model.colors[i] = new Color(rgb.x, rgb.y, rgb.z).linear;
                    
                    model.triangles[i] = new int[reader.ReadInt32()];
                    // Indices are read as unsigned 16-bit values, so a material can only refer to
                    // the first 65536 vertices.
                    for (var t = 0; t < model.triangles[i].Length; t++) model.triangles[i][t] = reader.ReadUInt16();
                }
            }
            return model;
        }

        private static string Name(BinaryReader r)
        {
            // Names carry a one-byte length prefix, so a name holds at most 255 ASCII characters.
            return Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte()));
        }

        private static Vector3 Vector(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        // A joint's child along the body, so the suit's pieces follow the body's bones. The tips have none.
        private static string Child(string bone)
        {
            switch (bone)
            {
                case "spine":     return "spine.001";
                case "spine.001": return "spine.002";
                case "spine.002": return "spine.003";
                case "spine.003": return "spine.004";
            }
            
            // Any bone whose name does not contain ".L" is treated as right-side.
            var side = bone.Contains(".L") ? "L" : "R";
            
            if (bone.StartsWith("shoulder")) return "arm." + side + "_upper";
            if (bone.EndsWith("_upper"))      return "arm." + side + "_lower";
            if (bone.EndsWith("_lower"))      return "hand." + side;
            if (bone.StartsWith("thigh"))     return "shin." + side;
            if (bone.StartsWith("shin"))      return "foot." + side;
            if (bone.StartsWith("foot"))      return "toe." + side;

            // Create leaves a bone with no child unaligned, except hands, which take the forearm's
            // direction instead.
            return null;
        }

        /// <summary>
        /// Maps one suit bone's region onto the body. A point is measured from the suit joint From,
        /// its part along Along is scaled by Stretch and the rest by Girth, and the result is
        /// turned by Turn and placed at the body joint To. When Torso is set, that shared mapping
        /// is used instead.
        /// </summary>
        private struct Segment
        {
            public Vector3 From;
            public Vector3 To;
            public Vector3 Along;
            public Quaternion Turn;
            public float Stretch;
            public float Girth;
            public Torso Torso;

            public Vector3 Point(Vector3 p)
            {
                if (Torso != null) return Torso.Point(p);
                
                var v = p - From;
                var along = Vector3.Dot(v, Along);
                // Example: with From at the origin, Along up, Stretch 2, Girth 1.5 and Turn
                // identity, p = (0.1, 0.3, 0) maps to To + (0.15, 0.6, 0).
                return To + Turn * (Along * along * Stretch + (v - Along * along) * Girth);
            }
        }
        
        // The torso is mapped as one piece: height follows the spine, and the width is blended from the hips
        // to the shoulders and on into the neck.
        private class Torso
        {
            private static readonly string[] Spine = { "spine", "spine.001", "spine.002", "spine.003", "spine.004" };
            
            private readonly Vector3[] from;
            private readonly Vector3[] to;
            private readonly float size;
            private readonly float girth;
            private readonly float hipY, shoulderY, neckY;
            private readonly float hipWide, shoulderWide, neckWide;

            public Torso(Dictionary<string, Vector3> suit, Dictionary<string, Vector3> game, float size, float girth)
            {
                from = new Vector3[Spine.Length];
                to = new Vector3[Spine.Length];
                
                this.size = size;
                this.girth = girth;
                
                for (var i = 0; i < Spine.Length; i++)
                {
                    // This throws if either pose lacks one of the five spine joints, so both the
                    // suit data and the body must carry all of them.
                    from[i] = suit[Spine[i]];
                    to[i] = game[Spine[i]];
                    // Keeps the body's spine heights non-decreasing, so the interpolation in Point
                    // never runs backwards.
                    if (i > 0 && to[i].y < to[i - 1].y) to[i].y = to[i - 1].y;
                }
                
                // Each width is the body's joint spread divided by the suit's, clamped to a band
                // around the overall size; for example, size 1 with suit hips twice as wide as the
                // body's gives 0.5, which is raised to the 0.9 floor.
                hipWide = Wide("thigh.L", "thigh.R", 0.9f, 1.6f);
                shoulderWide = Wide("arm.L_upper", "arm.R_upper", 0.8f, 2f);
                neckWide = size * 1.05f;
                
                hipY = suit["thigh.L"].y;
                shoulderY = suit["arm.L_upper"].y;
                neckY = suit["spine.004"].y;

                float Wide(string l, string r, float min, float max)
                {
                    return Mathf.Clamp((game[r].x - game[l].x) / (suit[r].x - suit[l].x), size * min, size * max);
                }
            }

            public Vector3 Point(Vector3 p)
            {
                var last = from.Length - 1;
                float y, oldZ, newZ;
                
                // Below the lowest or above the highest suit spine joint, the height is
                // extrapolated linearly by the overall size and the depth reference is taken from
                // that end joint.
                if (p.y <= from[0].y)         { y = to[0].y    + (p.y - from[0].y)    * size; oldZ = from[0].z;    newZ = to[0].z; }
                else if (p.y >= from[last].y) { y = to[last].y + (p.y - from[last].y) * size; oldZ = from[last].z; newZ = to[last].z; }
                else
                {
                    // The loop finds the first suit spine joint above p.y, and the bounds checks
                    // above keep it within the array. With heights 1.0 and 1.2 and p.y 1.05, f is
                    // 0.25.
                    var i = 1;
                    while (p.y > from[i].y) i++;
                    
                    var f = Mathf.InverseLerp(from[i - 1].y, from[i].y, p.y);
                    y = Mathf.Lerp(to[i - 1].y, to[i].y, f);
                    oldZ = Mathf.Lerp(from[i - 1].z, from[i].z, f);
                    newZ = Mathf.Lerp(to[i - 1].z, to[i].z, f);
                }
                
                // Below shoulder height the width blends from the hips to the shoulders, and above
                // it from the shoulders to the neck. InverseLerp clamps, so points below the hips
                // get the hip width and points above the neck get the neck width.
                var wide = p.y <= shoulderY
                    ? Mathf.Lerp(hipWide, shoulderWide, Mathf.InverseLerp(hipY, shoulderY, p.y))
                    : Mathf.Lerp(shoulderWide, neckWide, Mathf.InverseLerp(shoulderY, neckY, p.y));
                    
                // Depth is measured against the spine's interpolated depth, so the torso bends
                // with the body's spine, while x is scaled about the centre line at zero.
                return new Vector3(p.x * wide, y, newZ + (p.z - oldZ) * size * girth);
            }
        }

        internal SkinnedMeshRenderer Create(SkinnedMeshRenderer body, float girth)
        {
            // Height runs from the mean foot height up to the top spine joint; the body's height
            // divided by the suit's gives the uniform size factor.
            float Tall(Dictionary<string, Vector3> pose) => pose["spine.004"].y - (pose["foot.L"].y + pose["foot.R"].y) * 0.5f;
            
            var bodyBones = body.bones;
            var bodyBinds = body.sharedMesh.bindposes;
            
            if (bodyBones.Length != bodyBinds.Length) throw new InvalidOperationException("bone and bind pose counts differ");

            var index = new Dictionary<string, int>();
            for (var i = 0; i < bodyBones.Length; i++)
                if (bodyBones[i] != null && !index.ContainsKey(bodyBones[i].name)) index[bodyBones[i].name] = i;
            
            foreach (var bone in bones)
                if (!index.ContainsKey(bone)) throw new InvalidOperationException("player has no skinned bone '" + bone + "'");
            
            // Rest positions come from the inverse bind poses, which give each bone's origin in
            // mesh space at bind time; up points from the spine joint to the midpoint of the upper
            // arms.
            var up = ((Rest("arm.L_upper") + Rest("arm.R_upper")) * 0.5f - Rest("spine")).normalized;
            
            Vector3 Rest(string b) => bodyBinds[index[b]].inverse.MultiplyPoint3x4(Vector3.zero);
            
            var right = Rest("arm.R_upper") - Rest("arm.L_upper");
            // right is made perpendicular to up and forward completes the frame, so ToBody and
            // FromBody are inverse rotations between mesh space and the frame in which suit joints
            // are compared.
            right = (right - up * Vector3.Dot(right, up)).normalized;
            var forward = Vector3.Cross(right, up);
            Vector3 ToBody(Vector3 meshVector) => new Vector3(Vector3.Dot(meshVector, right), Vector3.Dot(meshVector, up), Vector3.Dot(meshVector, forward));
            Vector3 FromBody(Vector3 bodyVector) => right * bodyVector.x + up * bodyVector.y + forward * bodyVector.z;

            var game = new Dictionary<string, Vector3>();
            foreach (var name in joints.Keys)
                if (index.ContainsKey(name)) game[name] = ToBody(Rest(name));
            
            // Stretch tall, girth wide
            var size = Tall(game) / Tall(joints);
            // The negated comparison also rejects NaN, for example when the suit height is zero
            // and the ratio is 0/0.
            if (!(size > 0) || float.IsInfinity(size)) throw new InvalidOperationException("odd player proportions");
            var torso = new Torso(joints, game, size, girth);

            if (!logged)
            {
                logged = true;
                var text = new StringBuilder("Suit fit, size " + size.ToString("F4") + ":");
                // Joint positions are divided by size, so the log shows the body as if it were
                // scaled to the suit's height.
                foreach (var kv in game) text.Append(' ').Append(kv.Key).Append('=').Append((kv.Value / size).ToString("F3"));
                Plugin.Log.LogInfo(text.ToString());
            }
            
            var segments = new Segment[bones.Length];
            
            for (var i = 0; i < bones.Length; i++)
            {
                var name = bones[i];
                var child = Child(name);
                
                var segment = new Segment
                    {
                        From = joints[name], To = game[name], Turn = Quaternion.identity, Along = Vector3.up,
                        Stretch = size, Girth = size * girth
                    };
                
                var aligned = child != null && joints.ContainsKey(child) && game.ContainsKey(child);
                var a = aligned ? joints[child] - joints[name] : Vector3.zero;
                var b = aligned ? game[child] - game[name] : Vector3.zero;

                // All spine and shoulder vertices go through the shared Torso, so the trunk stays
                // continuous instead of bending piece by piece.
                if (name.StartsWith("spine") || name.StartsWith("shoulder"))
                {
                    segment.Torso = torso;
                }
                else if (aligned && a.sqrMagnitude > 1e-6f && b.sqrMagnitude > 1e-12f)
                {
                    // Limbs turn the suit bone's direction onto the body bone's and stretch by
                    // their length ratio, clamped to 0.4 to 2.5 times size; with size 1, a suit
                    // upper arm of 0.3 and a body upper arm of 0.33 give a stretch of 1.1.
                    // Near-zero vectors are skipped so that FromToRotation has a real direction to
                    // work with.
                    segment.Along = a.normalized;
                    segment.Turn = Quaternion.FromToRotation(a, b);
                    segment.Stretch = Mathf.Clamp(b.magnitude / a.magnitude, size * 0.4f, size * 2.5f);
                }
                // The hand follows the forearm's direction
                else if (name.StartsWith("hand"))
                {
                    // Substring(5) takes the side letter after "hand.", so "hand.L" uses
                    // "arm.L_lower".
                    var arm = "arm." + name.Substring(5) + "_lower";
                    segment.Stretch = segment.Girth = size * 0.9f;
                    segment.Along = (joints[name] - joints[arm]).normalized;
                    segment.Turn = Quaternion.FromToRotation(joints[name] - joints[arm], game[name] - game[arm]);
                }

                // Any other unaligned bone, such as a toe, keeps the defaults: no turn and uniform
                // size scaling, moved from its suit joint to its body joint.
                segments[i] = segment;
            }
            
            var vertices = new Vector3[positions.Length];
            var outwards = new Vector3[positions.Length];
            
            for (var i = 0; i < positions.Length; i++)
            {
                var p = Vector3.zero;
                var n = Vector3.zero;
                var w = weights[i];
                
                // Each vertex is the weighted sum of where its bones' segments place it, with zero
                // weights skipped in Blend; normals are turned but not stretched, then
                // renormalised.
                Blend(ref p, ref n, segments, i, w.boneIndex0, w.weight0);
                Blend(ref p, ref n, segments, i, w.boneIndex1, w.weight1);
                Blend(ref p, ref n, segments, i, w.boneIndex2, w.weight2);
                Blend(ref p, ref n, segments, i, w.boneIndex3, w.weight3);
                
                // Converts the result from the body frame back into the body mesh's space.
                vertices[i] = FromBody(p);
                outwards[i] = FromBody(n).normalized;
            }

            var mesh = new Mesh { name = "TrumpParodySuit", hideFlags = HideFlags.HideAndDontSave };
            mesh.vertices = vertices;
            mesh.normals = outwards;
            // The suit's own weights are reused; they index the suit bone list, and the transforms
            // and binds arrays below follow that same order.
            mesh.boneWeights = weights;
            
            var transforms = new Transform[bones.Length];
            var binds = new Matrix4x4[bones.Length];
            for (var i = 0; i < bones.Length; i++)
            {
                transforms[i] = bodyBones[index[bones[i]]];
                // Using the body's bind poses and bone transforms makes the suit deform together
                // with the body when it is animated.
                binds[i] = bodyBinds[index[bones[i]]];
            }
            
            mesh.bindposes = binds;
            mesh.subMeshCount = triangles.Length;
            
            for (var i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
            
            mesh.RecalculateBounds();

            var suit = new GameObject("TrumpParodySuit");
            // The suit is made a sibling of the body with the same local transform, so both live
            // in the same space.
            suit.transform.SetParent(body.transform.parent, false);
            suit.transform.localPosition = body.transform.localPosition;
            suit.transform.localRotation = body.transform.localRotation;
            suit.transform.localScale = body.transform.localScale;
            
            var renderer = suit.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = transforms;
            renderer.rootBone = body.rootBone;
            // The bounds are copied from the body rather than computed from the suit mesh.
            renderer.localBounds = body.localBounds;
            
            return renderer;
        }

        private void Blend(ref Vector3 p, ref Vector3 n, Segment[] segments, int vertex, int bone, float weight)
        {
            if (weight <= 0) return;
            p += segments[bone].Point(positions[vertex]) * weight;
            n += segments[bone].Turn * normals[vertex] * weight;
        }
    }
}
