/*
 * Builds, once the vanilla prefabs exist, the networked disk prefab that Casting.BallLanded
 * instantiates. It starts from an empty Jotunn prefab stripped of its placeholder parts and adds
 * three additive mesh layers: two on a shared ring of nested discs and one dim filled disc. It
 * also adds the ManaShieldDisk component and recoloured copies of the stock shield generator's
 * start, stop and hit effects. All materials come from one particle material found in a few stock
 * effect prefabs, or from a shader lookup; if neither yields one, the disk is built without
 * visuals. A ring mesh, a sphere mesh and two black-tinted materials are also kept for other code.
 * ShieldEffects plays effect lists scaled to a shield's radius and recentred on it.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ManaShield.Shield
{
    /// <summary>
    /// The disk the staff's shield becomes once the ball lands: a flat cyan glow built from a ring
    /// of nested discs, a noise layer and an interior fill disc, plus the game's own shield
    /// generator effects, recoloured.
    /// </summary>
    internal static class DiskPrefab
    {
        /// <summary>Name of the registered prefab.</summary>
        public const string PrefabName = "DS_ManaShieldDisk";

        /// <summary>The disk's edge colour, a light cyan.</summary>
        public static readonly Color EdgeCyan = new Color(0.2f, 0.9f, 1f, 1f);

        /// <summary>Brightness of the interior fill relative to the edge colour.</summary>
        public const float FillLevel = 0.05f;

        /// <summary>How strongly the glow's noise layer shows.</summary>
        public const float NoiseLevel = 0.7f;

        /// <summary>Radius of the ring's innermost disc, as a fraction of the outer one.</summary>
        private const float GlowInner = 0.82f;

        /// <summary>Number of steps between the ring's innermost and outermost disc.</summary>
        private const int GlowSteps = 10;

        /// <summary>The registered disk prefab, or null when creation failed.</summary>
        public static GameObject Prefab { get; private set; }

        /// <summary>The ring mesh of nested discs.</summary>
        public static Mesh OpenRing { get; private set; }

        /// <summary>Unit-diameter sphere mesh.</summary>
        public static Mesh OpenShellMesh { get; private set; }

        /// <summary>Additive rim material, tinted black.</summary>
        public static Material OpenRimMaterial { get; private set; }

        /// <summary>Additive shell material, tinted black.</summary>
        public static Material OpenShellMaterial { get; private set; }

        /// <summary>
        /// Queue the prefab for creation once Jotunn's <c>PrefabManager.OnVanillaPrefabsAvailable</c> fires.
        /// </summary>
        public static void Register()
        {
            // Must be called before the vanilla-prefabs event fires; Create unhooks itself, so the
            // prefab is built at most once.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        /// <summary>Build and register the disk prefab with its visuals and effects.</summary>
        private static void Create()
        {
            // Unsubscribing first means a later firing of the event won't build a second prefab,
            // even if this attempt throws.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                GameObject disk = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
                // Drop the empty prefab's placeholder collider and visuals.
                Object.DestroyImmediate(disk.GetComponent<Collider>());
                Object.DestroyImmediate(disk.GetComponent<MeshRenderer>());
                Object.DestroyImmediate(disk.GetComponent<MeshFilter>());

                // The disk isn't saved with the world.
                disk.GetComponent<ZNetView>().m_persistent = false;

                Material sourceMat = GlowSourceMaterial();
                if (sourceMat == null)
                {
                    // In this branch the Open* meshes and materials stay null.
                    Log.Warning("No particle material found for the disk's visuals; the disk is invisible but still blocks.");
                }
                else
                {
                    // Both ring layers share one 96-segment mesh and differ only in tint.
                    // Multiplying a Color scales alpha too, so the noise layer's EdgeCyan × 0.7
                    // gives (0.14, 0.63, 0.7, 0.7) and the fill's × 0.05 gives (0.01, 0.045, 0.05,
                    // 0.05).
                    Mesh ringMesh = RingMesh(96);
                    AddLayer(disk, "glow", ringMesh, Additive(sourceMat, "ds_ms_diskglow", EdgeCyan));
                    AddLayer(disk, "glownoise", ringMesh, Additive(sourceMat, "ds_ms_disknoise", EdgeCyan * NoiseLevel));
                    AddLayer(disk, "visual", DiscMesh(64), Additive(sourceMat, "ds_ms_diskfill", EdgeCyan * FillLevel));
                    OpenRing = ringMesh;
                    OpenRimMaterial = Additive(sourceMat, "ds_ms_openrim", Color.black);
                    OpenShellMaterial = Additive(sourceMat, "ds_ms_openshell", Color.black);
                    OpenShellMesh = SphereMesh(32, 16);
                }

                // The game's shield generator effects, recoloured for the disk.
                GameObject generator = PrefabManager.Instance.GetPrefab(BubblePrefab.BasePrefab);
                // If the generator prefab or its component is missing, the three effect lists keep
                // their empty initial values, so the log line below reports zero effects rather
                // than failing.
                ShieldGenerator stock = generator != null ? generator.GetComponent<ShieldGenerator>() : null;
                if (stock != null)
                {
                    HitEffects = Tint.RecolorEffects(stock.m_shieldHitEffects, false);
                    StartEffects = Tint.RecolorEffects(stock.m_shieldStart, false);
                    StopEffects = Tint.RecolorEffects(stock.m_shieldStop, false);
                }

                disk.AddComponent<ManaShieldDisk>();

                PrefabManager.Instance.AddPrefab(disk);
                // Prefab is set only after AddPrefab returns; any exception leaves it null, and
                // BallLanded checks for that before spawning.
                Prefab = disk;
                Log.Info($"Registered {PrefabName} ({HitEffects.m_effectPrefabs.Length} hit, {StartEffects.m_effectPrefabs.Length} start, {StopEffects.m_effectPrefabs.Length} stop effect(s)).");
            }
            catch (System.Exception e)
            {
                Log.Error("Creating the Mana Shield disk failed: " + e);
            }
        }

        /// <summary>One visual layer of the disk (child of the disk root).</summary>
        private static void AddLayer(GameObject root, string name, Mesh mesh, Material material)
        {
            // Each layer is a child kept at the root's origin (SetParent with worldPositionStays
            // false), so it moves, rotates and scales with the disk.
            GameObject layer = new GameObject(name);
            layer.transform.SetParent(root.transform, false);
            layer.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = layer.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = material;
        }

        /// <summary>A new material on <paramref name="source"/>'s shader: white texture, every colour handle set to <paramref name="color"/>, no emission, no culling, additive blending, no depth writes.</summary>
        private static Material Additive(Material source, string name, Color color)
        {
            // Only the shader is taken from the source material; its textures and colours are not
            // carried over. Every property is set only if the shader has it, and the set list just
            // records what was applied, for the log line.
            Material material = new Material(source.shader) { name = name };
            List<string> set = new List<string>();
            if (material.HasProperty("_MainTex"))
            {
                // A white main texture leaves the colour to the tint handles and the mesh's vertex
                // colours.
                material.SetTexture("_MainTex", Texture2D.whiteTexture);
                set.Add("_MainTex white");
            }
            foreach (string handle in new[] { "_Color", "_TintColor", "_BaseColor" })
            {
                if (!material.HasProperty(handle)) continue;
                material.SetColor(handle, color);
                set.Add(handle);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                // Both the emission keyword and the emission colour are cleared, so nothing glows
                // beyond the tint.
                material.DisableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", Color.black);
                set.Add("_EmissionColor off");
            }
            if (material.HasProperty("_Cull"))
            {
                material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
                set.Add("_Cull off");
            }
            if (material.HasProperty("_SrcBlend") && material.HasProperty("_DstBlend"))
            {
                // One/One blending adds the layer's colour to whatever is behind it, so darker
                // tints are fainter: the fill at 0.05 barely brightens the scene, while the edge
                // adds up to full cyan.
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                set.Add("additive");
            }
            // With no depth writes, overlapping layers don't hide one another. Queue 3010 sorts
            // after Unity's Transparent queue (3000).
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            material.renderQueue = 3010;
            Log.Info($"Disk material '{name}' on shader '{source.shader.name}' (from '{source.name}'): set " + string.Join(", ", set) + "; keywords [" + string.Join(" ", material.shaderKeywords) + "]");
            return material;
        }

        /// <summary>The particle material to derive from: the first particle renderer material of <see cref="GlowMaterialSources"/> on a Particles/Standard Unlit shader, else a new material on the Particles/Standard Unlit2 or Particles/Standard Unlit shader, else null.</summary>
        private static Material GlowSourceMaterial()
        {
            // Prefabs are tried in GlowMaterialSources order, with inactive children included. The
            // prefix test accepts any shader whose name starts with Particles/Standard Unlit,
            // Unlit2 included.
            foreach (string prefab in GlowMaterialSources)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(prefab);
                if (source == null) continue;
                foreach (ParticleSystemRenderer particles in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    Material material = particles.sharedMaterial;
                    if (material != null && material.shader != null && material.shader.name.StartsWith("Particles/Standard Unlit"))
                    {
                        Log.Info($"Disk materials: using the shader of '{prefab}/{particles.name}' material '{material.name}'");
                        return material;
                    }
                }
            }
            // Fallback: a bare material on a shader found by name, trying Unlit2 first.
            // Shader.Find returns null when the shader isn't loaded, and a null result here means
            // the disk gets no visuals.
            Shader shader = Shader.Find("Particles/Standard Unlit2") ?? Shader.Find("Particles/Standard Unlit");
            if (shader == null) return null;
            return new Material(shader) { name = "ds_ms_glowbase" };
        }

        /// <summary>The ring's disc radii, evenly spaced from <see cref="GlowInner"/> of the outer radius out to the unit-diameter edge.</summary>
        private static float[] BuildRadii()
        {
            float[] radii = new float[GlowSteps + 1];
            // Trace with GlowInner 0.82 and 10 steps: k = 0 gives 0.41, k = 5 gives 0.455 and k =
            // 10 gives 0.5. The 11 radii therefore cover the outer 18% of a unit-diameter disc.
            for (int k = 0; k <= GlowSteps; k++) radii[k] = 0.5f * Mathf.Lerp(GlowInner, 1f, k / (float)GlowSteps);
            return radii;
        }

        /// <summary>Brightness per ring disc: nothing at the innermost disc, rising to full at the edge.</summary>
        private static float[] BuildLight()
        {
            float[] light = new float[GlowSteps + 1];
            for (int k = 0; k <= GlowSteps; k++)
                light[k] = Mathf.Pow(k / (float)GlowSteps, 2.5f);
            return light;
        }

        /// <summary>The ring: a full circle of <paramref name="segments"/> spokes over the discs of <see cref="RingRadii"/>, vertex colour and alpha from <see cref="RingLight"/>, with triangles facing both ways.</summary>
        private static Mesh RingMesh(int segments)
        {
            // Vertices are laid out spoke by spoke, so spoke i, disc j sits at index i × discs +
            // j. An extra column repeats angle 0 at 2π, letting u run from 0 to 1 without
            // wrapping. With 96 segments and 11 discs that makes 97 × 11 = 1067 vertices, within
            // the default 16-bit index format.
            int discs = RingRadii.Length;
            int columns = segments + 1;
            Vector3[] vertices = new Vector3[columns * discs];
            Color[] colors = new Color[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            for (int i = 0; i < columns; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                Vector2 spoke = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                for (int j = 0; j < discs; j++)
                {
                    int v = i * discs + j;
                    vertices[v] = new Vector3(spoke.x * RingRadii[j], spoke.y * RingRadii[j], 0f);
                    float light = RingLight[j];
                    // Alpha follows brightness, so the innermost disc is transparent as well as
                    // black.
                    colors[v] = new Color(light, light, light, light);
                    // u runs around the ring; v runs from 0 at the inner disc to 1 at the edge.
                    uvs[v] = new Vector2(i / (float)segments, j / (float)(discs - 1));
                }
            }
            List<int> triangles = new List<int>();
            for (int i = 0; i < segments; i++)
                for (int j = 0; j < discs - 1; j++)
                {
                    int a = i * discs + j, b = i * discs + j + 1, c = (i + 1) * discs + j, d = (i + 1) * discs + j + 1;
                    // Each quad between neighbouring spokes and discs yields two triangles in one
                    // winding and the same two reversed, so the ring shows from both sides. 96 ×
                    // 10 quads give 3840 triangles.
                    triangles.AddRange(new[] { a, c, b, b, c, d, a, b, c, b, d, c });
                }
            Mesh mesh = new Mesh();
            mesh.name = "ds_ms_ring";
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.uv = uvs;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Latitude/longitude sphere of unit diameter, white vertex colours.</summary>
        private static Mesh SphereMesh(int segments, int rings)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<Vector2> uvs = new List<Vector2>();
            for (int ring = 0; ring <= rings; ring++)
            {
                // Latitude runs from 0 at the top pole (y = +0.5) to π at the bottom. Each row
                // holds segments + 1 vertices so the seam is duplicated; 32 × 16 gives 33 × 17 =
                // 561 vertices.
                float v = ring / (float)rings;
                float latitude = v * Mathf.PI;
                for (int segment = 0; segment <= segments; segment++)
                {
                    float u = segment / (float)segments;
                    float longitude = u * Mathf.PI * 2f;
                    // The factor 0.5 makes the diameter 1, so a uniform transform scale equals the
                    // diameter in world units.
                    vertices.Add(0.5f * new Vector3(Mathf.Sin(latitude) * Mathf.Cos(longitude), Mathf.Cos(latitude), Mathf.Sin(latitude) * Mathf.Sin(longitude)));
                    colors.Add(Color.white);
                    uvs.Add(new Vector2(u, v));
                }
            }
            List<int> triangles = new List<int>();
            int row = segments + 1;
            for (int ring = 0; ring < rings; ring++)
                for (int segment = 0; segment < segments; segment++)
                {
                    // a and b are neighbours in one row, and c and d sit in the same columns one
                    // row down. Unlike the ring and the disc, these triangles face one way only.
                    int a = ring * row + segment, b = a + 1, c = a + row, d = c + 1;
                    triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            Mesh mesh = new Mesh();
            mesh.name = "ds_ms_sphere";
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Unit-diameter flat disc in the XY plane, UVs centred on the disc, white vertex colours, triangles facing both ways.</summary>
        private static Mesh DiscMesh(int segments)
        {
            Vector3[] vertices = new Vector3[segments + 1];
            Vector2[] uvs = new Vector2[segments + 1];
            Color[] colors = new Color[segments + 1];
            // Vertex 0 is the centre. Rim vertices 1..segments have no duplicated seam because the
            // triangle indices wrap instead.
            vertices[0] = Vector3.zero;
            uvs[0] = new Vector2(0.5f, 0.5f);
            colors[0] = Color.white;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                Vector2 p = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.5f;
                vertices[i + 1] = new Vector3(p.x, p.y, 0f);
                uvs[i + 1] = p + new Vector2(0.5f, 0.5f);
                colors[i + 1] = Color.white;
            }
            int[] triangles = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                // Wraps the last rim vertex back to the first: with 64 segments, i = 63 gives next
                // = 64 % 64 + 1 = 1. Each slice is emitted in both windings, giving 128 triangles
                // over 65 vertices.
                int next = (i + 1) % segments + 1;
                triangles[i * 6 + 0] = 0;
                triangles[i * 6 + 1] = i + 1;
                triangles[i * 6 + 2] = next;
                triangles[i * 6 + 3] = 0;
                triangles[i * 6 + 4] = next;
                triangles[i * 6 + 5] = i + 1;
            }
            Mesh mesh = new Mesh();
            mesh.name = "ds_ms_disc";
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The game's own ShieldGenerator effect lists, recoloured, set by Create.</summary>
        public static EffectList StartEffects { get; private set; } = new EffectList();
        public static EffectList StopEffects { get; private set; } = new EffectList();
        public static EffectList HitEffects { get; private set; } = new EffectList();

        /// <summary>Prefabs whose particle renderer materials are candidate bases for the disk's materials (first Particles/Standard Unlit* shader found wins).</summary>
        private static readonly string[] GlowMaterialSources =
        {
            "fx_fireball_staff_explosion",
            "fx_iceshard_hit",
            "vfx_StaffShield"
        };

        /// <summary>Radii of the ring's nested discs.</summary>
        private static readonly float[] RingRadii = BuildRadii();

        /// <summary>Brightness of the ring's nested discs.</summary>
        private static readonly float[] RingLight = BuildLight();
    }

    /// <summary>Static particle effect spawning.</summary>
    internal static class ShieldEffects
    {
        /// <summary>Radius the stock effects are sized for.</summary>
        private const float EffectRadius = 12f;

        /// <summary>
        /// Spawn an effect sized for a shield area and centred on it: the effect is scaled, its
        /// particle systems scale with the hierarchy, and it is moved so the average of its
        /// emitter positions and non-particle renderer centres lands on the caller's point.
        /// </summary>
        /// <param name="list">Effect list created from prefabs.</param>
        /// <param name="center">Center of the effect sphere (world).</param>
        /// <param name="rotation">World rotation of the effect.</param>
        /// <param name="radius">Radius of the effect sphere (world units).</param>
        public static void PlayCentered(EffectList list, Vector3 center, Quaternion rotation, float radius)
        {
            // A null list, a list with no prefab array or an empty one plays nothing.
            if (list?.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0) return;
            // The stock effects are treated as sized for a 12 m radius, and the ratio is clamped
            // to 0.1..5. A 6 m shield gives 0.5; a 100 m one would give 8.3 but is held at 5; a
            // 0.5 m one is raised to 0.1.
            float factor = Mathf.Clamp(radius / EffectRadius, 0.1f, 5f);
            foreach (GameObject effect in list.Create(center, rotation))
            {
                if (effect == null) continue;
                // This multiplies whatever local scale the effect prefab already had.
                effect.transform.localScale *= factor;

                List<Vector3> positions = new List<Vector3>();
                foreach (ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particles.main;
                    // Hierarchy scaling makes each particle system follow the scaled transform.
                    // The emitter positions are sampled after the scale has been applied.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    positions.Add(particles.transform.position);
                }
                foreach (Renderer renderer in effect.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer is ParticleSystemRenderer) continue; // emitters are already counted by their position
                    // Other renderers contribute the world-space centre of their bounds.
                    positions.Add(renderer.bounds.center);
                }
                // An effect with neither emitters nor renderers stays where Create put it.
                if (positions.Count == 0) continue;
                Vector3 visualCenter = Vector3.zero;
                foreach (Vector3 p in positions) visualCenter += p;
                visualCenter /= positions.Count;

                // The whole effect moves by the gap between the requested centre and the averaged
                // positions. For example, samples at (0,2,0) and (0,4,0) average to (0,3,0), and a
                // centre of (0,0,0) moves the effect 3 m down.
                Vector3 shift = center - visualCenter;
                effect.transform.position += shift;
                if (!s_logged)
                {
                    s_logged = true;
                    Log.Info($"Start/stop effect '{effect.name}': scale {factor:0.##} for radius {radius:0.#}, visual centre was {visualCenter - center} from the shield centre; moved by {shift}");
                }
            }
        }

        /// <summary>
        /// Static and shared by every call, so only the first recentred effect of any list is ever
        /// logged.
        /// </summary>
        private static bool s_logged;
    }
}
