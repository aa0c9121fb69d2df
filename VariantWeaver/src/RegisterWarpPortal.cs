/*
 * Builds two networked prefabs when ZNetScene wakes. Each is a clone of an existing game model
 * with its behaviours and sounds stripped and a custom component added, and it is registered in
 * both the scene's prefab list and its name-hash lookup. The portal clone also gets a gold tint on
 * copied materials, which are tracked so a rebuild can destroy them. Visual makes a bare,
 * non-networked copy of it. RendererSuppression lets several owners hide a renderer at once and
 * puts back its earlier forceRenderingOff value only when the last owner lets go.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VariantWeaver
{
    /// <summary>
    /// Priority.Last places this postfix after other ZNetScene.Awake postfixes.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class RegisterWarpPortal
    {
        internal const string PrefabName = "VW_WarpPortal";
        /// <summary>
        /// This is an inactive, DontDestroyOnLoad parent. A clone placed under it stays inactive in
        /// the hierarchy while it is being stripped and after it is registered.
        /// </summary>
        static GameObject storage;
        /// <summary>
        /// Holds the material copies made by Tint, so the next rebuild can destroy them.
        /// </summary>
        static readonly List<Material> materials = new List<Material>();

        [HarmonyPriority(Priority.Last)]
        static void Postfix(ZNetScene __instance)
        {
            // A scene that already resolves this name is left alone.
            if (__instance.GetPrefab(PrefabName)) return;
            try
            {
                var model = __instance.GetPrefab("portal_wood");
                if (!model) throw new System.InvalidOperationException("The wooden portal model has not loaded.");
                // When a new ZNetScene wakes, the previous holder and material copies are
                // destroyed before rebuilding, so they do not pile up.
                if (storage) Object.Destroy(storage);
                foreach (var material in materials) if (material) Object.Destroy(material);
                materials.Clear();
                storage = new GameObject("WeaverEditor portal prefab");
                storage.SetActive(false);
                Object.DontDestroyOnLoad(storage);

                var prefab = Object.Instantiate(model, storage.transform, false);
                prefab.name = PrefabName;
                // ZNetView is kept so spawned portals stay networked. DestroyImmediate removes
                // each component at once; Destroy would defer removal, and the later
                // GetComponentsInChildren scans in this method would still see it.
                foreach (var behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(behaviour is ZNetView)) Object.DestroyImmediate(behaviour);
                foreach (var source in prefab.GetComponentsInChildren<AudioSource>(true))
                    Object.DestroyImmediate(source);
                // Only trigger colliders are removed, so solid colliders still block movement.
                foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
                    if (collider.isTrigger) Object.DestroyImmediate(collider);
                // Rigidbodies stay but become kinematic with no gravity, so the portal does not
                // fall or get pushed.
                foreach (var body in prefab.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.isKinematic = true;
                    body.useGravity = false;
                }
                // Children named Portal_destruction are turned off so the destruction effect stays
                // hidden.
                foreach (var transform in prefab.GetComponentsInChildren<Transform>(true))
                    if (transform.name.StartsWith("Portal_destruction", System.StringComparison.OrdinalIgnoreCase))
                        transform.gameObject.SetActive(false);
                Tint(prefab);
                WarpPortalModel.Build(prefab);

                var zone = prefab.GetComponent<ZNetView>();
                // The ZNetView is marked persistent, and its distant flag is turned off.
                zone.m_persistent = true;
                zone.m_distant = false;
                prefab.AddComponent<WeaverPortal>();
                // This sets only activeSelf. The prefab stays inactive under storage, but
                // instances spawned from it start active.
                prefab.SetActive(true);
                ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance))[PrefabName.GetStableHashCode()] = prefab;
                __instance.m_prefabs.Add(prefab);
            }
            catch (System.Exception error) { Plugin.Instance?.LogWarning("Portal registration: " + error.Message); }
        }

        /// <summary>
        /// Every shared material is copied before it is changed. The clone's renderers still
        /// reference the portal_wood materials, so editing them in place would recolour the
        /// original portal too.
        /// </summary>
        static void Tint(GameObject prefab)
        {
            var gold = new Color(1f, .78f, .25f, 1f);
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var shared = renderer.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    if (!shared[i]) continue;
                    var portalMaterial = new Material(shared[i]);
                    shared[i] = portalMaterial;
                    materials.Add(portalMaterial);
                    var name = portalMaterial.name.ToLowerInvariant();
                    // Particle renderers and materials whose name contains "rune" get full gold
                    // with strong emission. Everything else gets a pale gold with faint glow. For
                    // example, gold times 2.4 gives RGB (2.4, 1.872, 0.6), while times .08 gives
                    // (0.08, 0.0624, 0.02).
                    bool particle = renderer is ParticleSystemRenderer || name.Contains("rune");
                    if (portalMaterial.HasProperty("_Color")) portalMaterial.SetColor("_Color", particle ? gold : new Color(1f, .85f, .53f, 1f));
                    if (portalMaterial.HasProperty("_EmissionColor")) portalMaterial.SetColor("_EmissionColor", gold * (particle ? 2.4f : .08f));
                }
                // The sharedMaterials getter returns a fresh array, so the edited array must be
                // assigned back.
                renderer.sharedMaterials = shared;
                // Activating one object does not override an inactive ancestor, so anything under
                // the hidden destruction branch stays invisible.
                if (!renderer.name.StartsWith("Portal_destruction", System.StringComparison.OrdinalIgnoreCase)) renderer.gameObject.SetActive(true);
            }
            foreach (var particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                particles.gameObject.SetActive(true);
                var main = particles.main;
                main.startColor = gold;
                main.playOnAwake = true;
                // Only the "blue flames" system is toned down: 55% of its size and 60% of its
                // emission rate.
                if (particles.name == "blue flames") { main.startSizeMultiplier *= .55f; var emission = particles.emission; emission.rateOverTimeMultiplier *= .6f; }
            }
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.gameObject.SetActive(true);
                light.color = gold;
                // Brightness is capped, not set. An intensity of 3 becomes 1.4, while 0.8 stays
                // 0.8.
                light.intensity = Mathf.Min(light.intensity, 1.4f);
                light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Throws if the portal prefab is not registered yet. Every MonoBehaviour is removed here,
        /// ZNetView included, along with all colliders and audio, so the copy is purely visual.
        /// </summary>
        internal static GameObject Visual(GameObject parent)
        {
            var source = ZNetScene.instance?.GetPrefab(PrefabName);
            if (!source) throw new System.InvalidOperationException("The portal model has not loaded.");
            var visual = Object.Instantiate(source, parent.transform, false);
            visual.name = "Portal preview";
            foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(behaviour);
            foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            foreach (var audio in visual.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(audio);
            return visual;
        }
    }

    /// <summary>
    /// Follows the same pattern for the sign model, but it does not tint, keeps trigger colliders
    /// and leaves the distant flag unchanged.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class RegisterWorldDecoration
    {
        internal const string PrefabName = "VW_WorldDecoration";
        static GameObject storage;

        [HarmonyPriority(Priority.Last)]
        static void Postfix(ZNetScene __instance)
        {
            if (__instance.GetPrefab(PrefabName)) return;
            try
            {
                var source = __instance.GetPrefab("sign");
                if (!source) throw new System.InvalidOperationException("The wooden sign model has not loaded.");
                if (storage) Object.Destroy(storage);
                storage = new GameObject("WeaverEditor decoration prefab");
                storage.SetActive(false);
                Object.DontDestroyOnLoad(storage);
                var prefab = Object.Instantiate(source, storage.transform, false);
                prefab.name = PrefabName;
                foreach (var behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(behaviour is ZNetView)) Object.DestroyImmediate(behaviour);
                foreach (var audio in prefab.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(audio);
                // If the sign has no ZNetView, this throws. The catch below logs it and nothing is
                // registered.
                prefab.GetComponent<ZNetView>().m_persistent = true;
                prefab.AddComponent<WeaverWorldDecoration>();
                prefab.SetActive(true);
                ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance))[PrefabName.GetStableHashCode()] = prefab;
                __instance.m_prefabs.Add(prefab);
            }
            catch (System.Exception error) { Plugin.Instance?.LogWarning("World decoration registration: " + error.Message); }
        }
    }

    static class RendererSuppression
    {
        /// <summary>
        /// original is the renderer's forceRenderingOff value when the first owner arrived. owners
        /// is the set of objects currently hiding the renderer.
        /// </summary>
        sealed class Suppression { internal readonly bool original; internal readonly HashSet<object> owners = new HashSet<object>(); internal Suppression(bool original) { this.original = original; } }
        static readonly Dictionary<Renderer, Suppression> states = new Dictionary<Renderer, Suppression>();
        internal static void Hold(Renderer renderer, object owner)
        {
            if (!renderer || owner == null) return;
            Suppression state;
            // The original value is recorded only on the first hold. A later hold would otherwise
            // record the forced true value as the original.
            if (!states.TryGetValue(renderer, out state)) { state = new Suppression(renderer.forceRenderingOff); states.Add(renderer, state); }
            // owners is a set, so holding twice with the same owner counts once, and one Release
            // clears it.
            state.owners.Add(owner);
            renderer.forceRenderingOff = true;
        }
        internal static void Release(Renderer renderer, object owner)
        {
            // ReferenceEquals tests for a real null. The next check uses Unity's overloaded test,
            // which treats a destroyed renderer as null, and drops that renderer's stale entry.
            if (ReferenceEquals(renderer, null) || owner == null || !states.TryGetValue(renderer, out var state)) return;
            if (!renderer) { states.Remove(renderer); return; }
            if (!state.owners.Remove(owner)) return;
            // Example: the value was false, then owners A and B hold. When A releases, it stays
            // true. When B releases, false is restored and the entry is removed.
            if (state.owners.Count == 0) { renderer.forceRenderingOff = state.original; states.Remove(renderer); }
            else renderer.forceRenderingOff = true;
        }
    }
}
