/*
 * Hooks into the game through Harmony patches. Both ObjectDB load points and ZNetScene startup
 * call into GearRegistrar, fireplaces are held at full fuel, and player visuals get extra handling
 * while either of two helmets is worn. For those helmets, DarkHelmetAppearancePatch tints the
 * player's skin colour and DarkHelmetGaze adds a glowing red iris overlay mesh. Per-player state
 * lives in components added to the player's object and in static dictionaries keyed by its
 * VisEquipment; each component's OnDestroy undoes its visual change and removes its own dictionary
 * entry. The two Cleanup methods restore every tint and destroy all components, meshes and the
 * shared material.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace NewFactionGearMod
{
    /// <summary>
    /// ObjectDB is reached here through its static instance. Together with the Awake postfix below,
    /// this means OnObjectDatabaseReady can run more than once per session.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ZalvovioObjectDatabaseCopyPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            GearRegistrar.OnObjectDatabaseReady(ObjectDB.instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ZalvovioObjectDatabasePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ObjectDB __instance)
        {
            GearRegistrar.OnObjectDatabaseReady(__instance);
        }
    }

    /// <summary>
    /// Passes the scene to GearRegistrar once ZNetScene has finished its own Awake.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZalvovioScenePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance)
        {
            GearRegistrar.OnSceneReady(__instance);
        }
    }

    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    internal static class ZalvovioFireplacePatch
    {
        // Keeps every fireplace topped up to its maximum fuel.
        [HarmonyPrefix]
        private static void Prefix(Fireplace __instance, ZNetView ___m_nview)
        {
            // Skips fireplaces whose network view is missing or no longer valid, because the ZDO
            // can only be reached through a valid view.
            if (__instance == null || ___m_nview == null || !___m_nview.IsValid())
            {
                return;
            }

            // As a prefix, this runs before each UpdateFireplace call, so the original update
            // always sees the stored fuel at m_maxFuel.
            ___m_nview.GetZDO().Set("fuel", __instance.m_maxFuel);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals))]
    internal static class DarkHelmetAppearancePatch
    {
        /// <summary>
        /// The shader property that is read and written on the player's body material; CharcoalSkin
        /// replaces its value while a listed helmet is worn.
        /// </summary>
        internal static readonly int SkinColorId = Shader.PropertyToID("_SkinColor");
        internal static readonly Color CharcoalSkin = new Color(0.12f, 0.12f, 0.12f, 1.0f);

        /// <summary>
        /// Stable string hashes, compared against VisEquipment's current helmet item hash.
        /// </summary>
        private static readonly int DarkHelmetHash = "DarkHelmet".GetStableHashCode();
        private static readonly int FenrirAltHelmetHash = "HelmetFenrirAlt".GetStableHashCode();
        /// <summary>
        /// States holds one skin component per player, created at the first tint and kept for
        /// reuse; ActiveStates holds only those currently tinted, which Cleanup restores.
        /// </summary>
        private static readonly Dictionary<VisEquipment, DarkHelmetSkinState> States = new Dictionary<VisEquipment, DarkHelmetSkinState>();
        private static readonly HashSet<DarkHelmetSkinState> ActiveStates = new HashSet<DarkHelmetSkinState>();

        /// <summary>
        /// Runs after vanilla UpdateVisuals has applied equipment, and reads the private helmet
        /// hash and helmet instance through Harmony's triple-underscore field injection.
        /// </summary>
        private static void Postfix(VisEquipment __instance, int ___m_currentHelmetItemHash, GameObject ___m_helmetItemInstance)
        {
            if (__instance == null || !__instance.m_isPlayer || __instance.m_isArmorStand)
            {
                return;
            }

            // Either helmet counts; any other helmet, or none, goes to the untint branch.
            bool equipped = ___m_currentHelmetItemHash == DarkHelmetHash
                || ___m_currentHelmetItemHash == FenrirAltHelmetHash;
            States.TryGetValue(__instance, out DarkHelmetSkinState state);
            if (equipped && __instance.m_bodyModel != null)
            {
                Material material = __instance.m_bodyModel.material;
                if (material != null && material.HasProperty(SkinColorId))
                {
                    // The component is added to the player's object so that its OnDestroy restores
                    // the colour and unregisters it when that object is destroyed.
                    if (state == null)
                    {
                        state = __instance.gameObject.AddComponent<DarkHelmetSkinState>();
                        state.Owner = __instance;
                        States[__instance] = state;
                    }

                    if (!state.IsTinted)
                    {
                        ActiveStates.Add(state);
                    }

                    // ApplySkin runs on every update while the helmet is worn; each time, it
                    // records the colour present at that moment before writing charcoal.
                    state.ApplySkin(material);
                }
                else if (state != null && state.IsTinted)
                {
                    // The body material no longer has the property, so the saved colour is written
                    // back where possible and tracking stops.
                    state.RestoreSkin();
                    ActiveStates.Remove(state);
                }
            }
            else if (state != null && state.IsTinted)
            {
                // If the helmet is still worn but there is no body model, the saved colour is
                // written back; once the helmet is off, only tracking is cleared and no colour is
                // written here.
                if (equipped) state.RestoreSkin();
                else state.FinishVanillaRestore();
                ActiveStates.Remove(state);
            }

            // The iris overlay is updated on every call, including calls without the helmet, so
            // that it can be hidden.
            DarkHelmetGaze.Apply(__instance, equipped, ___m_helmetItemInstance);
        }

        /// <summary>
        /// Called from the component's OnDestroy. ReferenceEquals tests the plain reference, so a
        /// VisEquipment that Unity already reports as destroyed still works as the dictionary key,
        /// and the entry is removed only if it still maps to this same component.
        /// </summary>
        internal static void Forget(DarkHelmetSkinState state)
        {
            ActiveStates.Remove(state);
            VisEquipment owner = state.Owner;
            if (!ReferenceEquals(owner, null) && States.TryGetValue(owner, out DarkHelmetSkinState current) && current == state)
            {
                States.Remove(owner);
            }
        }

        /// <summary>
        /// Restores every tinted skin before destroying the components; States is copied and
        /// cleared first, so the Forget calls from their OnDestroy find nothing left to remove.
        /// </summary>
        internal static void Cleanup()
        {
            foreach (DarkHelmetSkinState state in ActiveStates)
            {
                if (state != null) state.RestoreSkin();
            }
            ActiveStates.Clear();

            var states = new List<DarkHelmetSkinState>(States.Values);
            States.Clear();
            foreach (DarkHelmetSkinState state in states)
            {
                if (state != null) Object.Destroy(state);
            }

            DarkHelmetGaze.Cleanup();
        }
    }

    internal sealed class DarkHelmetSkinState : MonoBehaviour
    {
        internal VisEquipment Owner;
        private Material _bodyMaterial;
        private Color _normalSkinColor;

        internal bool IsTinted { get; private set; }

        internal void ApplySkin(Material material)
        {
            // Switching to a different material first writes the saved colour back to the old one,
            // so that material does not stay charcoal without being tracked.
            if (IsTinted && _bodyMaterial != material)
            {
                RestoreSkin();
            }

            _bodyMaterial = material;
            _normalSkinColor = material.GetColor(DarkHelmetAppearancePatch.SkinColorId);
            material.SetColor(DarkHelmetAppearancePatch.SkinColorId, DarkHelmetAppearancePatch.CharcoalSkin);
            IsTinted = true;
        }

        internal void RestoreSkin()
        {
            // Writes the colour back only while tinted and while the material still exists and has
            // the property; tracking is cleared in every case.
            if (IsTinted && _bodyMaterial != null && _bodyMaterial.HasProperty(DarkHelmetAppearancePatch.SkinColorId))
            {
                _bodyMaterial.SetColor(DarkHelmetAppearancePatch.SkinColorId, _normalSkinColor);
            }
            FinishVanillaRestore();
        }

        /// <summary>
        /// Clears tracking without touching any material.
        /// </summary>
        internal void FinishVanillaRestore()
        {
            _bodyMaterial = null;
            IsTinted = false;
        }

        private void OnDestroy()
        {
            RestoreSkin();
            DarkHelmetAppearancePatch.Forget(this);
        }
    }

    internal static class DarkHelmetGaze
    {
        /// <summary>
        /// GazeMeshes caches one generated overlay per source body mesh, so players who share a
        /// mesh share the overlay. _glowMaterial is a single material shared by all, and
        /// _loggedUnavailable limits the warnings below to the first one logged.
        /// </summary>
        private static readonly Dictionary<VisEquipment, DarkHelmetGazeState> States = new Dictionary<VisEquipment, DarkHelmetGazeState>();
        private static readonly Dictionary<Mesh, Mesh> GazeMeshes = new Dictionary<Mesh, Mesh>();
        private static Material _glowMaterial;
        private static bool _loggedUnavailable;

        internal static void Apply(VisEquipment owner, bool enabled, GameObject helmet)
        {
            if (owner == null)
            {
                return;
            }

            States.TryGetValue(owner, out DarkHelmetGazeState state);
            // Disabling only hides the overlay; the component and its object stay for reuse when
            // the helmet is worn again.
            if (!enabled)
            {
                if (state != null) state.Hide();
                return;
            }

            if (state == null)
            {
                state = owner.gameObject.AddComponent<DarkHelmetGazeState>();
                state.Owner = owner;
                States[owner] = state;
            }

            state.Show(owner.m_bodyModel, helmet);
        }

        /// <summary>
        /// Needs a CPU-readable mesh so that vertex data can be read. A null result from
        /// CreateGazeMesh is cached too, so a mesh that fails is not scanned again.
        /// </summary>
        internal static Mesh GetGazeMesh(Mesh source)
        {
            if (source == null || !source.isReadable)
            {
                LogUnavailable("The player body mesh is not readable; the faction helmet red iris layer could not be created.");
                return null;
            }

            if (GazeMeshes.TryGetValue(source, out Mesh existing))
            {
                return existing;
            }

            Mesh generated = CreateGazeMesh(source);
            GazeMeshes[source] = generated;
            return generated;
        }

        /// <summary>
        /// Builds a skinned overlay from submesh 0 holding only the triangles whose three UVs all
        /// fall in IsIrisUv's rectangle, copying shared vertices once through remap. For example, a
        /// triangle with UVs (0.47, 0.91), (0.48, 0.91) and (0.47, 0.92) is kept, but one with a
        /// corner at (0.51, 0.91) is skipped.
        /// </summary>
        private static Mesh CreateGazeMesh(Mesh source)
        {
            if (source.subMeshCount == 0)
            {
                return null;
            }

            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            Vector2[] uv = source.uv;
            BoneWeight[] boneWeights = source.boneWeights;
            // Every vertex needs a UV, a normal and a bone weight, because each copied vertex
            // takes all three.
            if (uv.Length != vertices.Length || normals.Length != vertices.Length || boneWeights.Length != vertices.Length)
            {
                LogUnavailable("The player body mesh has no compatible skinning data for the faction helmet red iris layer.");
                return null;
            }

            int[] sourceTriangles = source.GetTriangles(0);
            var remap = new Dictionary<int, int>();
            var newVertices = new List<Vector3>(8);
            var newNormals = new List<Vector3>(8);
            var newUv = new List<Vector2>(8);
            var newBoneWeights = new List<BoneWeight>(8);
            var newTriangles = new List<int>(12);

            for (int tri = 0; tri + 2 < sourceTriangles.Length; tri += 3)
            {
                int i0 = sourceTriangles[tri];
                int i1 = sourceTriangles[tri + 1];
                int i2 = sourceTriangles[tri + 2];
                if (!IsIrisUv(uv[i0]) || !IsIrisUv(uv[i1]) || !IsIrisUv(uv[i2]))
                {
                    continue;
                }

                foreach (int oldIndex in new[] { i0, i1, i2 })
                {
                    if (!remap.TryGetValue(oldIndex, out int newIndex))
                    {
                        newIndex = newVertices.Count;
                        remap[oldIndex] = newIndex;
                        // Each copied vertex is moved outward along its normal by 8.4e-06 units,
                        // so the overlay sits just in front of the body surface it duplicates.
                        newVertices.Add(vertices[oldIndex] + normals[oldIndex].normalized * 8.4e-06f);
                        newNormals.Add(normals[oldIndex]);
                        newUv.Add(uv[oldIndex]);
                        newBoneWeights.Add(boneWeights[oldIndex]);
                    }
                    newTriangles.Add(newIndex);
                }
            }

            // Only exactly 8 vertices and 4 triangles (12 indices) are accepted; any other count
            // is treated as an unexpected mesh.
            if (newVertices.Count != 8 || newTriangles.Count != 12)
            {
                LogUnavailable("The player mesh does not contain the stock iris layout for the faction helmet red iris layer.");
                return null;
            }

            var mesh = new Mesh();
            mesh.name = "NewFactionGear_DarkHelmetGazeMesh";
            mesh.vertices = newVertices.ToArray();
            mesh.normals = newNormals.ToArray();
            mesh.uv = newUv.ToArray();
            mesh.boneWeights = newBoneWeights.ToArray();
            // Reusing the source bind poses lets the overlay be skinned with the body's bone array
            // in DarkHelmetGazeState.Show.
            mesh.bindposes = source.bindposes;
            mesh.triangles = newTriangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static bool IsIrisUv(Vector2 uv)
        {
            // The ranges are inclusive: x from 0.46 to 0.50 and y from 0.902 to 0.922.
            return uv.x >= 0.46f && uv.x <= 0.50f && uv.y >= 0.902f && uv.y <= 0.922f;
        }


        /// <summary>
        /// The material is built once, from whichever helmet reaches here first, and is reused for
        /// every player after that until Cleanup destroys it.
        /// </summary>
        internal static Material GetGlowMaterial(GameObject helmet)
        {
            if (_glowMaterial != null)
            {
                return _glowMaterial;
            }

            Shader source = FindHelmetShader(helmet);
            if (source == null)
            {
                LogUnavailable("The equipped faction helmet has no loaded color shader for its red iris material.");
                return null;
            }

            var material = new Material(source);
            material.name = "NewFactionGear_DarkHelmetGlow";
            _glowMaterial = material;

            var irisColour = new Color(0.85f, 0.008f, 0.004f, 1f);
            var emissionColour = new Color(0.9f, 0.003f, 0.002f, 1f);
            _glowMaterial.SetColor("_Color", irisColour);
            // A white main texture leaves the colour property as the only source of the iris tint.
            _glowMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
            // Emission is set only when the chosen shader supports it; the keyword switches
            // emission on, and the illumination flags keep it out of global illumination.
            if (_glowMaterial.HasProperty("_EmissionColor"))
            {
                _glowMaterial.SetColor("_EmissionColor", emissionColour);
                if (_glowMaterial.HasProperty("_EmissionMap"))
                {
                    _glowMaterial.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                }
                _glowMaterial.EnableKeyword("_EMISSION");
                _glowMaterial.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            if (_glowMaterial.HasProperty("_Glossiness"))
            {
                _glowMaterial.SetFloat("_Glossiness", 0f);
            }
            if (_glowMaterial.HasProperty("_Metallic"))
            {
                _glowMaterial.SetFloat("_Metallic", 0f);
            }

            Plugin.Log.LogInfo("Faction helmet red irises use the loaded helmet shader '" + source.name + "'.");
            return _glowMaterial;
        }

        /// <summary>
        /// Searches all renderers, inactive ones included, and returns the first shader that has
        /// _Color, _MainTex and _EmissionColor. Without one, it returns the last shader seen with
        /// _Color and _MainTex, or null if there is none.
        /// </summary>
        private static Shader FindHelmetShader(GameObject helmet)
        {
            if (helmet == null)
            {
                return null;
            }

            Shader fallback = null;
            foreach (Renderer renderer in helmet.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null || material.shader == null
                        || !material.HasProperty("_Color") || !material.HasProperty("_MainTex"))
                    {
                        continue;
                    }
                    if (material.HasProperty("_EmissionColor"))
                    {
                        return material.shader;
                    }
                    fallback = material.shader;
                }
            }

            return fallback;
        }

        internal static void Forget(VisEquipment owner, DarkHelmetGazeState state)
        {
            // Uses the same null and identity checks as the skin state's Forget, so an entry that
            // belongs to a replacement component is kept.
            if (!ReferenceEquals(owner, null) && States.TryGetValue(owner, out DarkHelmetGazeState current) && current == state)
            {
                States.Remove(owner);
            }
        }

        private static void LogUnavailable(string message)
        {
            if (!_loggedUnavailable)
            {
                _loggedUnavailable = true;
                Plugin.Log.LogWarning(message);
            }
        }

        /// <summary>
        /// Releases each overlay object before destroying its component, then destroys the cached
        /// meshes and the shared material so that the next use rebuilds them.
        /// </summary>
        internal static void Cleanup()
        {
            var states = new List<DarkHelmetGazeState>(States.Values);
            States.Clear();
            foreach (DarkHelmetGazeState state in states)
            {
                if (state != null)
                {
                    state.Release();
                    Object.Destroy(state);
                }
            }

            foreach (Mesh gazeMesh in GazeMeshes.Values)
            {
                if (gazeMesh != null)
                {
                    Object.Destroy(gazeMesh);
                }
            }
            GazeMeshes.Clear();

            if (_glowMaterial != null)
            {
                Object.Destroy(_glowMaterial);
                _glowMaterial = null;
            }
        }
    }

    internal sealed class DarkHelmetGazeState : MonoBehaviour
    {
        internal VisEquipment Owner;
        private SkinnedMeshRenderer _body;
        private Mesh _sourceMesh;
        private GameObject _helmet;
        private GameObject _gazeObject;
        private SkinnedMeshRenderer _gazeRenderer;
        /// <summary>
        /// Set when mesh or material creation failed, so Show does not retry on every update for
        /// the same body, mesh and helmet.
        /// </summary>
        private bool _setupFailed;

        internal void Show(SkinnedMeshRenderer body, GameObject helmet)
        {
            // The overlay is hidden if the body, its mesh or the helmet is missing.
            if (body == null || body.sharedMesh == null || helmet == null)
            {
                Hide();
                return;
            }

            // Rebuilds when the body, its mesh or the helmet has changed, or when no overlay
            // exists yet and setup has not already failed.
            if (_body != body || _sourceMesh != body.sharedMesh || _helmet != helmet || (_gazeRenderer == null && !_setupFailed))
            {
                Release();
                _body = body;
                _sourceMesh = body.sharedMesh;
                _helmet = helmet;

                Mesh gazeMesh = DarkHelmetGaze.GetGazeMesh(_sourceMesh);
                Material glowMaterial = DarkHelmetGaze.GetGlowMaterial(helmet);
                if (gazeMesh == null || glowMaterial == null)
                {
                    _setupFailed = true;
                    return;
                }

                _gazeObject = new GameObject("NewFactionGear_DarkHelmetGaze");
                // DontSave marks the runtime object as not saved with the scene. Parenting it to
                // the body and copying the body's layer, bones and root bone makes the overlay
                // deform and render together with the body.
                _gazeObject.hideFlags = HideFlags.DontSave;
                _gazeObject.layer = body.gameObject.layer;
                _gazeObject.transform.SetParent(body.transform, false);
                _gazeRenderer = _gazeObject.AddComponent<SkinnedMeshRenderer>();
                _gazeRenderer.sharedMesh = gazeMesh;
                _gazeRenderer.sharedMaterial = glowMaterial;
                _gazeRenderer.bones = body.bones;
                _gazeRenderer.rootBone = body.rootBone;
                _gazeRenderer.quality = body.quality;
                _gazeRenderer.localBounds = body.localBounds;
                _gazeRenderer.updateWhenOffscreen = body.updateWhenOffscreen;
                // The thin overlay casts no shadows and ignores light and reflection probes.
                _gazeRenderer.shadowCastingMode = ShadowCastingMode.Off;
                _gazeRenderer.receiveShadows = false;
                _gazeRenderer.lightProbeUsage = LightProbeUsage.Off;
                _gazeRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }

            if (_gazeRenderer != null)
            {
                if (!_gazeObject.activeSelf) _gazeObject.SetActive(true);
                // The overlay is drawn only while the body itself is drawn; a body set to shadows
                // only shows no irises.
                _gazeRenderer.enabled = body.enabled && !body.forceRenderingOff
                    && body.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
            }
        }

        internal void Hide()
        {
            if (_gazeObject != null && _gazeObject.activeSelf) _gazeObject.SetActive(false);
        }

        internal void Release()
        {
            if (_gazeObject != null)
            {
                // Deactivated first because Destroy takes effect at the end of the frame, so the
                // overlay disappears at once.
                _gazeObject.SetActive(false);
                Object.Destroy(_gazeObject);
            }

            _gazeObject = null;
            _gazeRenderer = null;
            _body = null;
            _sourceMesh = null;
            _helmet = null;
            // Clearing the failure flag lets the next Show try setup again.
            _setupFailed = false;
        }

        /// <summary>
        /// Removes the overlay and this component's dictionary entry when the player's object is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Release();
            DarkHelmetGaze.Forget(Owner, this);
        }
    }
}
