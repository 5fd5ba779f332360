/*
 * Runs in flight and every half second puts the texture of each kerbal's equipped suit tier onto
 * their suit materials, for EVA kerbals and for seated IVA kerbal models alike, and removes it
 * when no tier is equipped. The change is made through a per-material-slot MaterialPropertyBlock,
 * so shared materials stay untouched. The block that was on each slot before the first change is
 * saved in visualStates, keyed by the root's instance ID, and is put back on restore and when this
 * addon is destroyed. Renderers and materials are chosen by name and shader substrings, which keep
 * faces, hair, visors, lights, jetpacks, flags and effect materials out. Each tier's texture is
 * loaded once and cached statically.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NovaHazmatSuits
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class KerbalSuitTextures : MonoBehaviour
    {
        private const string Tag = "[HazmatSuits] ";
        private const float ScanInterval = 0.5f;

        /// <summary>
        /// Compared against unscaled time, so the cadence does not depend on the game's time scale,
        /// even when that scale is zero.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Counts completed scans. Every 60th scan, about every 30 seconds at 0.5 s, prunes
        /// destroyed roots.
        /// </summary>
        private int scanCount;
        /// <summary>
        /// Indexed directly by tier after clamping to 1..MaxTier, so slot 0 is never filled. A null entry
        /// is looked up again on the next request.
        /// </summary>
        private static readonly Texture2D[] cache = new Texture2D[SuitInfo.MaxTier + 1];
        /// <summary>
        /// A key is present exactly while that root carries overrides and its original blocks are
        /// saved. The dictionary is static, so it outlives a single addon instance until RestoreAll
        /// clears it.
        /// </summary>
        private static readonly Dictionary<int, RootVisualState> visualStates =
            new Dictionary<int, RootVisualState>();

        /// <summary>
        /// Keeps the root reference so Prune can detect a destroyed root through Unity's null
        /// check.
        /// </summary>
        private sealed class RootVisualState
        {
            public GameObject root;
            public readonly List<RendererVisualState> renderers =
                new List<RendererVisualState>();
        }

        private sealed class RendererVisualState
        {
            public Renderer renderer;
            public readonly List<MaterialSlotState> slots =
                new List<MaterialSlotState>();
        }

        /// <summary>
        /// The index is the material slot passed to the per-material Get/SetPropertyBlock calls.
        /// originalBlock is that slot's block as it was before the first override.
        /// </summary>
        private sealed class MaterialSlotState
        {
            public int index;
            public int texturePropertyId;
            public MaterialPropertyBlock originalBlock;
        }

        private void Update()
        {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + ScanInterval;
            try { Scan(); }
            catch (Exception e)
            { Debug.LogError(Tag + "Suit texture scan failed: " + e); nextScan = Time.unscaledTime + 5f; }
        }

        /// <summary>
        /// Puts the saved blocks back on any renderers that still exist when the flight scene ends.
        /// </summary>
        private void OnDestroy()
        { RestoreAll(); }

        private void Scan()
        {
            if (FlightGlobals.fetch == null || FlightGlobals.VesselsLoaded == null) return;
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;

            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel vessel = vessels[i];
                if (vessel == null || !vessel.loaded) continue;

                // An EVA vessel's own GameObject is the kerbal model, and its first crew member
                // decides the suit. With no crew, any override is undone.
                if (vessel.isEVA)
                {
                    List<ProtoCrewMember> crew = vessel.GetVesselCrew();
                    if (crew == null || crew.Count == 0) RestoreRootIfModified(vessel.gameObject);
                    else ApplySelectedSuitOrRestore(vessel.gameObject, crew[0].name);
                }
                else ScanIVA(vessel);
            }

            // The pre-increment means the first prune comes on the 60th scan, not the first.
            if ((++scanCount % 60) == 0) Prune();
        }

        /// <summary>
        /// Only seats that have both an assigned crew member and a spawned kerbal model are
        /// processed.
        /// </summary>
        private static void ScanIVA(Vessel vessel)
        {
            if (vessel.parts == null) return;
            for (int p = 0; p < vessel.parts.Count; p++)
            {
                Part part = vessel.parts[p];
                if (part == null || part.internalModel == null || part.internalModel.seats == null) continue;
                List<InternalSeat> seats = part.internalModel.seats;
                for (int s = 0; s < seats.Count; s++)
                {
                    InternalSeat seat = seats[s];
                    if (seat == null || seat.crew == null || seat.kerbalRef == null) continue;
                    ApplySelectedSuitOrRestore(seat.kerbalRef.gameObject, seat.crew.name);
                }
            }
        }

        private static void ApplySelectedSuitOrRestore(GameObject root, string kerbalName)
        {
            if (root == null) return;
            // A tier of zero or below means nothing is equipped, so the root goes back to its
            // originals.
            int tier = SuitProgress.GetEquipped(kerbalName);
            if (tier > 0) ApplySelectedTexture(root, tier);
            else RestoreRootIfModified(root);
        }

        private static void ApplySelectedTexture(GameObject root, int tier)
        {
            if (root == null || tier <= 0) return;
            Texture2D texture = GetTexture(tier);
            // With no texture for the tier, the root is restored rather than left showing an older
            // tier.
            if (texture == null) { RestoreRootIfModified(root); return; }

            int rootId = root.GetInstanceID();
            RootVisualState state;
            // The renderer and slot list is captured once, at the first application for a root.
            // Later scans and tier changes only rewrite the texture on those saved slots.
            if (visualStates.TryGetValue(rootId, out state)) { ApplyTextureToSavedSlots(state, texture); return; }

            state = new RootVisualState { root = root };
            // Passing true also gathers renderers on inactive children, so parts hidden at capture
            // time are covered.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                if (!IsSuitRenderer(renderer, root.transform)) continue;

                // Indices into sharedMaterials line up with the per-material property block index
                // stored in each slot.
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0) continue;

                RendererVisualState rendererState = new RendererVisualState { renderer = renderer };
                for (int m = 0; m < materials.Length; m++)
                {
                    Material material = materials[m];
                    int texturePropertyId = GetMainTexturePropertyId(material);
                    // Zero from GetMainTexturePropertyId means no usable main texture property was
                    // found.
                    if (texturePropertyId == 0 || !ShouldReplaceMaterial(material)) continue;

                    // The existing block is copied before any change, so restoring returns every
                    // property it held, not just the texture.
                    MaterialPropertyBlock originalBlock = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(originalBlock, m);
                    rendererState.slots.Add(new MaterialSlotState
                    {
                        index = m,
                        texturePropertyId = texturePropertyId,
                        originalBlock = originalBlock
                    });
                }

                if (rendererState.slots.Count > 0) state.renderers.Add(rendererState);
            }

            // A root with no replaceable slot is not recorded, so it is examined again on every
            // scan.
            if (state.renderers.Count == 0) return;
            visualStates[rootId] = state;
            ApplyTextureToSavedSlots(state, texture);
        }

        private static void ApplyTextureToSavedSlots(RootVisualState state, Texture2D texture)
        {
            if (state == null || texture == null) return;
            for (int r = 0; r < state.renderers.Count; r++)
            {
                RendererVisualState rendererState = state.renderers[r];
                Renderer renderer = rendererState.renderer;
                if (renderer == null) continue;
                for (int s = 0; s < rendererState.slots.Count; s++)
                {
                    MaterialSlotState slot = rendererState.slots[s];
                    // Reads the slot's current block and sets only the texture, keeping any other
                    // properties in it. Reapplying each scan puts the texture back if the block
                    // was reset in between.
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(block, slot.index);
                    block.SetTexture(slot.texturePropertyId, texture);
                    renderer.SetPropertyBlock(block, slot.index);
                }
            }
        }

        private static int GetMainTexturePropertyId(Material material)
        {
            // A material with no main texture assigned is never a candidate.
            if (material == null || material.mainTexture == null || material.shader == null) return 0;
            // The fixed names are tried in order, and the first one the material has wins. A
            // material with both _MainTex and _BaseMap gives _MainTex.
            string[] common = { "_MainTex", "_BaseMap", "_BaseColorMap", "_DiffuseMap", "_Albedo" };
            for (int i = 0; i < common.Length; i++)
                if (material.HasProperty(common[i])) return Shader.PropertyToID(common[i]);
            // As a fallback, the first texture property whose lowercased name contains main, base,
            // diffuse or albedo is taken. For example, _DetailAlbedoMap would match.
            string[] names = material.GetTexturePropertyNames();
            for (int i = 0; i < names.Length; i++)
            {
                string lower = names[i].ToLowerInvariant();
                if (lower.Contains("main") || lower.Contains("base") || lower.Contains("diffuse") || lower.Contains("albedo"))
                    return Shader.PropertyToID(names[i]);
            }
            return 0;
        }

        /// <summary>
        /// The checks run from cheapest to costliest: component type name, light-related ancestors,
        /// small non-skinned meshes, then head or skin names up to the root.
        /// </summary>
        private static bool IsSuitRenderer(Renderer renderer, Transform root)
        {
            if (renderer == null) return false;
            string typeName = renderer.GetType().Name;
            if (typeName == "ParticleSystemRenderer" || typeName == "TrailRenderer" || typeName == "LineRenderer") return false;
            if (IsUnderLightObject(renderer.transform, root) || IsTinyQuad(renderer)) return false;
            if (IsSkinOrHeadObject(renderer.transform, root)) return false;
            return true;
        }

        /// <summary>
        /// Walks from the renderer's transform up to and including the root. At each level the
        /// helmet test comes first, so a lower helmet-named node decides the result before any
        /// head-named ancestor is reached. Matching is by substring, so a short key such as ear
        /// matches any name containing those letters.
        /// </summary>
        private static bool IsSkinOrHeadObject(Transform transform, Transform root)
        {
            while (transform != null)
            {
                string name = transform.name.ToLowerInvariant();
                // Exception: helmet visor is a mask/visor, not actual skin. Apply suit there.
                if (name.Contains("helmet")) return false;
                if (name.Contains("head")  || name.Contains("face")  || name.Contains("skin")
                 || name.Contains("eye")   || name.Contains("brow") || name.Contains("mouth")
                 || name.Contains("jaw")   || name.Contains("ear")  || name.Contains("nose")
                 || name.Contains("hair")  || name.Contains("ponytail") || name.Contains("visor"))
                    return true;
                // Stopping at the root means the root's own name is tested, but not its parents'.
                if (transform == root) break;
                transform = transform.parent;
            }
            return false;
        }

        /// <summary>
        /// Both the material name and its main texture's name must avoid the face and equipment
        /// keywords.
        /// </summary>
        private static bool ShouldReplaceMaterial(Material material)
        {
            if (material == null || IsEffectMaterial(material) || material.mainTexture == null) return false;
            string materialName = material.name.ToLowerInvariant();
            if (IsFacePart(materialName)) return false;
            string textureName = material.mainTexture.name.ToLowerInvariant();
            return !IsFacePart(textureName);
        }

        private static bool IsFacePart(string name)
        {
            return name.Contains("visor")    || name.Contains("glass")  || name.Contains("eye")
                || name.Contains("pupil")    || name.Contains("teeth")  || name.Contains("tongue")
                || name.Contains("head")     || name.Contains("face")   || name.Contains("pack")
                || name.Contains("jet")      || name.Contains("lamp")   || name.Contains("lens")
                || name.Contains("bulb")     || name.Contains("beam")   || name.Contains("flare")
                || name.Contains("ponytail") || name.Contains("hair")   || name.Contains("flag");
        }

        /// <summary>
        /// Unlike IsSkinOrHeadObject, this excludes the root itself, so a root name containing
        /// light does not exclude every renderer.
        /// </summary>
        private static bool IsUnderLightObject(Transform transform, Transform root)
        {
            while (transform != null && transform != root)
            {
                string name = transform.name.ToLowerInvariant();
                if (name.Contains("lamp") || name.Contains("light") || name.Contains("lens")
                    || name.Contains("bulb") || name.Contains("beam") || name.Contains("flare"))
                    return true;
                transform = transform.parent;
            }
            return false;
        }

        private static bool IsEffectMaterial(Material material)
        {
            if (material == null || material.shader == null) return true;
            // A render queue of 3000 or more is Unity's transparent range, so such materials are
            // treated as effects whatever their shader name.
            if (material.renderQueue >= 3000) return true;
            string shaderName = material.shader.name.ToLowerInvariant();
            return shaderName.Contains("particle") || shaderName.Contains("additive")
                || shaderName.Contains("alpha")    || shaderName.Contains("transparent")
                || shaderName.Contains("unlit")    || shaderName.Contains("sprite")
                || shaderName.Contains("blend")    || shaderName.Contains("multiply")
                || shaderName.Contains("glow")     || shaderName.Contains("halo")
                || shaderName.Contains("flare");
        }

        /// <summary>
        /// A skinned mesh is never counted as tiny. A renderer without a MeshFilter or mesh is not
        /// either. A mesh of 8 or fewer vertices, such as a 4-vertex quad, is treated as a card or
        /// billboard.
        /// </summary>
        private static bool IsTinyQuad(Renderer renderer)
        {
            if (renderer is SkinnedMeshRenderer) return false;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null && filter.sharedMesh.vertexCount <= 8;
        }

        private static void RestoreRootIfModified(GameObject root)
        {
            if (root == null) return;
            int id = root.GetInstanceID();
            RootVisualState state;
            if (!visualStates.TryGetValue(id, out state)) return;
            // The entry is removed before restoring, so a root is restored at most once per
            // application.
            visualStates.Remove(id);
            RestoreState(state);
        }

        private static void RestoreState(RootVisualState state)
        {
            if (state == null) return;
            for (int r = 0; r < state.renderers.Count; r++)
            {
                RendererVisualState rendererState = state.renderers[r];
                Renderer renderer = rendererState.renderer;
                if (renderer == null) continue;
                for (int s = 0; s < rendererState.slots.Count; s++)
                {
                    MaterialSlotState slot = rendererState.slots[s];
                    MaterialPropertyBlock original = slot.originalBlock;
                    // An empty saved block is applied as null, which clears the slot's
                    // per-material block entirely.
                    renderer.SetPropertyBlock(original == null || original.isEmpty ? null : original, slot.index);
                }
            }
        }

        private static void RestoreAll()
        {
            foreach (RootVisualState state in visualStates.Values) RestoreState(state);
            visualStates.Clear();
        }

        /// <summary>
        /// Keys are gathered first because the dictionary cannot be changed during enumeration.
        /// Destroyed roots are only dropped, since their renderers are gone.
        /// </summary>
        private static void Prune()
        {
            List<int> remove = null;
            foreach (KeyValuePair<int, RootVisualState> pair in visualStates)
            {
                if (pair.Value == null || pair.Value.root == null)
                {
                    if (remove == null) remove = new List<int>();
                    remove.Add(pair.Key);
                }
            }
            if (remove == null) return;
            for (int i = 0; i < remove.Count; i++) visualStates.Remove(remove[i]);
        }

        private static Texture2D GetTexture(int tier)
        {
            // Tiers above MaxTier use the top tier's texture.
            tier = Mathf.Clamp(tier, 1, SuitInfo.MaxTier);
            // Only a non-null cached texture is returned. A tier that failed to load is retried,
            // and warned about, on each request.
            if (cache[tier] != null) return cache[tier];
            Texture2D texture = null;
            try
            {
                // The texture is first looked up in the game database by its URL without
                // extension. If that fails, a .png file under GameData is read directly.
                if (GameDatabase.Instance != null)
                    texture = GameDatabase.Instance.GetTexture(
                        SuitInfo.Textures[tier], false);

                if (texture == null)
                {
                    string path = System.IO.Path.Combine(
                        KSPUtil.ApplicationRootPath,
                        "GameData/" + SuitInfo.Textures[tier] + ".png"
                    );
                    if (System.IO.File.Exists(path))
                    {
                        // The 2x2 size is a placeholder, because LoadImage resizes the texture to
                        // the image. A file that is not an image gives no texture.
                        texture = new Texture2D(2, 2, TextureFormat.ARGB32, true);
                        if (!ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(path))) texture = null;
                    }
                }
            }
            catch (Exception e)
            { Debug.LogError(Tag + "Texture load failed for tier " + tier + ": " + e); }

            if (texture == null) Debug.LogWarning(Tag + "Missing suit texture: " + SuitInfo.Textures[tier]);
            cache[tier] = texture;
            return texture;
        }
    }
}
