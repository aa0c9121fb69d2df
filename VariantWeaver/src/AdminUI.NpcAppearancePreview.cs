/*
 * Renders an NPC's configured look offscreen by cloning the player prefab's "Visual" hierarchy
 * under a hidden root and dressing it with cloned item parts. The portrait is drawn by a disabled
 * orthographic camera into a 360×360 render texture. BuildNpcAppearancePreview creates the root,
 * model, camera, texture and light, and sets npcPreviewRender last. FrameNpcAppearancePreview aims
 * the camera using the stored bounds and yaw. DisposeNpcPreview destroys all of it, including
 * every material copy recorded in npcPreviewMaterials. The same partial class also draws NPC
 * routine controls and handles placement: aimed height, grid and anchor, duplicating drafts, and
 * the hint box with axis handles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class AdminUI
{
    /// <summary>
    /// Disposes the warp portal preview once the menu closes or leaves the Travel tab. The NPC
    /// preview is torn down when nothing needs it, when the preview option is off (dialogue
    /// portraits ignore that option), or when it has not been drawn for over 0.75 s of unscaled
    /// time. For example, a last draw at 10.0 and a current time of 10.8 disposes it.
    /// </summary>
    public void UpdateNpcPreviewVisibility()
    {
        if ((bool)warpPortalPreviewRoot
            && (!Open || tab != "Travel")) DisposeWarpPortalPreview();
        bool dialoguePortrait = ShowingDialoguePortrait;
        bool required = dialoguePortrait || VendorAppearanceVisible
            || (Open && !ShowingPlayerMenu && tab == "NPCs");
        if (!npcPreviewRoot) return;
        if (!required || !dialoguePortrait && !p.ShowNpcPreview.Value
            || Time.unscaledTime - npcPreviewLastDraw > .75f) DisposeNpcPreview();
    }
    private void BuildNpcAppearancePreview(Npc config)
    {
        // False keeps the signature, error and portrait fields, so a rebuild does not wipe caller
        // state.
        DisposeNpcPreview(false);
        // A template root avoids spawning, saving or simulating a creature for
        // the portrait. Its Player renderers are copied into a passive child.
        var template = ZNetScene.instance?.GetPrefab("Player")
            ?? throw new InvalidOperationException("Player model has not loaded.");
        var visuals = template.GetComponent<VisEquipment>();
        if (!visuals || !visuals.m_bodyModel) throw new InvalidOperationException("Player appearance is unavailable.");
        var visual = template.transform.Find("Visual")
            ?? throw new InvalidOperationException("Player visual model is unavailable.");
        npcPreviewRoot = new GameObject("WeaverEditor appearance preview") { hideFlags = HideFlags.HideAndDontSave };
        npcPreviewRoot.SetActive(false); // stop Unity Awake/OnEnable from running yet
        // The root sits far from the play area, and the private layer set below keeps real cameras
        // from seeing it.
        npcPreviewRoot.transform.position = new Vector3(100_000f, 10_000f, 100_000f);
        // Instantiating under the inactive root leaves the clone inactive until it is stripped.
        npcPreviewModel = UnityEngine.Object.Instantiate(visual.gameObject, npcPreviewRoot.transform, false);
        npcPreviewModel.name = "Appearance model";
        npcPreviewModel.transform.localPosition = Vector3.zero;
        npcPreviewModel.transform.localRotation = Quaternion.identity;
        npcPreviewModel.transform.localScale = Vector3.one;
        var clone = npcPreviewModel.transform;
        // Maps the template's body model to the same relative path in the clone. Without a
        // SkinnedMeshRenderer there, the whole build fails.
        var body = PreviewCloneJoint(visual, clone, visuals.m_bodyModel.transform)
            ?.GetComponent<SkinnedMeshRenderer>()
            ?? throw new InvalidOperationException("Player body model is unavailable.");
        var models = visuals.m_models;
        // These joints may be null; AddNpcPreviewItem then adds nothing for that slot.
        var helmetJoint = PreviewCloneJoint(visual, clone, visuals.m_helmet);
        var leftJoint = PreviewCloneJoint(visual, clone, visuals.m_leftHand);
        var rightJoint = PreviewCloneJoint(visual, clone, visuals.m_rightHand);
        // Stripping runs before copying, so copies are made only for the Mesh and Skinned
        // renderers that survive.
        StripNpcPreviewComponents(npcPreviewModel);
        CopyNpcPreviewMaterials(npcPreviewModel);
        if (models.Length > 0) {
            // The index is clamped into range. With two models, a config.model of 5 picks 1 and -1
            // picks 0.
            var selected = models[Mathf.Clamp(config.model, 0, models.Length - 1)];
            body.sharedMesh = selected.m_mesh;
            // body.sharedMaterials[0] is already a preview copy, so these textures never touch the
            // prefab's material.
            foreach (var property in new[] { "_MainTex", "_SkinBumpMap", "_ChestTex", "_ChestBumpMap", "_LegsTex", "_LegsBumpMap" })
                CopyPreviewTexture(body.sharedMaterials[0], selected.m_baseMaterial, property);
        }
        if (body.sharedMaterials.Length > 0 && body.sharedMaterials[0])
            body.sharedMaterials[0].SetColor("_SkinColor", new Color(config.skin.x, config.skin.y, config.skin.z));
        if (body.sharedMaterials.Length > 1 && body.sharedMaterials[1])
            body.sharedMaterials[1].SetColor("_SkinColor", new Color(config.hairColor.x, config.hairColor.y, config.hairColor.z));
        // Chest and legs pass a texture prefix so their armor textures land on the body material.
        // The cape passes "" and only gets its attach children.
        AddNpcPreviewArmor(config.chest, body, clone, "_Chest");
        AddNpcPreviewArmor(config.legs, body, clone, "_Legs");
        AddNpcPreviewArmor(config.cape, body, clone, "");
        AddNpcPreviewItem(config.helmet, helmetJoint, body);
        AddNpcPreviewItem(config.left, leftJoint, body);
        AddNpcPreviewItem(config.right, rightJoint, body);
        // Hair and beard come after the helmet so the helmet's hide rules decide what is shown.
        AddNpcPreviewHair(config.hair, config.helmet, false, helmetJoint, body, config.hairColor);
        AddNpcPreviewHair(config.beard, config.helmet, true, helmetJoint, body, config.hairColor);
        // Forces the most detailed LOD however small the portrait is.
        foreach (var lod in npcPreviewModel.GetComponentsInChildren<LODGroup>(true)) lod.ForceLOD(0);
        // Runs after every part is attached, so all descendants share the private layer.
        SetNpcPreviewLayer(npcPreviewRoot);
        npcPreviewRoot.SetActive(true); npcPreviewModel.SetActive(true);
        foreach (var animator in npcPreviewModel.GetComponentsInChildren<Animator>(true))
            ApplyNpcPreviewPose(animator, config.pose);
        // Bounds cover only enabled renderers. With none, a 1×2×1 box centered one unit above the
        // root is used instead.
        var renderers = npcPreviewModel.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
        npcPreviewBounds = renderers.Length > 0 ? renderers[0].bounds
            : new Bounds(npcPreviewRoot.transform.position + Vector3.up, new Vector3(1, 2, 1));
        foreach (var renderer in renderers.Skip(1)) npcPreviewBounds.Encapsulate(renderer.bounds);
        var cameraObject = new GameObject("Preview camera");
        cameraObject.transform.SetParent(npcPreviewRoot.transform, false);
        npcPreviewCamera = cameraObject.AddComponent<Camera>();
        // A disabled camera draws nothing each frame on its own; npcPreviewRender is the flag that
        // a portrait render is wanted.
        npcPreviewCamera.enabled = false;
        npcPreviewCamera.orthographic = true;
        npcPreviewCamera.clearFlags = CameraClearFlags.SolidColor;
        npcPreviewCamera.backgroundColor = Theme.Panel;
        // The mask holds just the preview layer bit, so world objects never appear in the
        // portrait.
        npcPreviewCamera.cullingMask = 1 << NpcPreviewLayer;
        npcPreviewCamera.nearClipPlane = .01f; npcPreviewCamera.farClipPlane = 30f;
        npcPreviewCamera.allowHDR = false; npcPreviewCamera.allowMSAA = false;
        npcPreviewCamera.stereoTargetEye = StereoTargetEyeMask.None;
        // 16-bit depth buffer; HideAndDontSave keeps the texture out of scene saving.
        npcPreviewTexture = new RenderTexture(360, 360, 16, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave };
        npcPreviewTexture.Create(); npcPreviewCamera.targetTexture = npcPreviewTexture;
        var lightObject = new GameObject("Preview light");
        lightObject.transform.SetParent(npcPreviewRoot.transform, false);
        lightObject.transform.localRotation = Quaternion.Euler(25f, 145f, 0f);
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Directional;
        // The light only affects the preview layer, so it cannot light the world.
        light.cullingMask = 1 << NpcPreviewLayer;
        light.color = new Color(1f, .94f, .84f); light.intensity = 1.4f;
        light.shadows = LightShadows.None;
        // Set only after every step succeeded. The early dispose already left it false.
        npcPreviewRender = true;
    }
    /// <summary>
    /// DestroyImmediate is used because the stripped clone is configured and posed in the same
    /// frame. Renderers other than MeshRenderer and SkinnedMeshRenderer are removed. Animators stay
    /// but are disabled, so they advance only when ApplyNpcPreviewPose calls Update, and root
    /// motion cannot move the model.
    /// </summary>
    private static void StripNpcPreviewComponents(GameObject model)
    {
        // The model can still run Unity logic when parented to an inactive
        // preview root. Remove everything that reacts to game/world state.
        foreach (var script in model.GetComponentsInChildren<MonoBehaviour>(true))
            UnityEngine.Object.DestroyImmediate(script);
        foreach (var collider in model.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(collider);
        foreach (var body in model.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(body);
        foreach (var audio in model.GetComponentsInChildren<AudioSource>(true))
            UnityEngine.Object.DestroyImmediate(audio);
        foreach (var light in model.GetComponentsInChildren<Light>(true))
            UnityEngine.Object.DestroyImmediate(light);
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            if (renderer is not MeshRenderer and not SkinnedMeshRenderer)
                UnityEngine.Object.DestroyImmediate(renderer);
        foreach (var particles in model.GetComponentsInChildren<ParticleSystem>(true))
            UnityEngine.Object.DestroyImmediate(particles);
        foreach (var animator in model.GetComponentsInChildren<Animator>(true)) {
            animator.enabled = false; animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
    }
    /// <summary>
    /// Each non-null material slot is swapped for a new instance and recorded so DisposeNpcPreview
    /// can destroy it. Null slots stay null. Shadows are off because the preview light casts none.
    /// </summary>
    private void CopyNpcPreviewMaterials(GameObject model)
    {
        // Preview-only materials never borrow live item/player materials and
        // cannot modify a shared prefab after the preview is disposed.
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++) if (materials[i]) {
                materials[i] = new Material(materials[i]) { hideFlags = HideFlags.HideAndDontSave };
                npcPreviewMaterials.Add(materials[i]);
            }
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }
    /// <summary>
    /// Does nothing if either material is missing or either lacks the property.
    /// </summary>
    private static void CopyPreviewTexture(Material? destination, Material? source, string property)
    {
        if (destination && source && destination.HasProperty(property) && source.HasProperty(property))
            destination.SetTexture(property, source.GetTexture(property));
    }
    /// <summary>
    /// An empty id, or no ObjectDB yet, yields null.
    /// </summary>
    private GameObject? PreviewItemPrefab(string id) =>
        string.IsNullOrEmpty(id) ? null : ObjectDB.instance?.GetItemPrefab(id);
    /// <summary>
    /// With the prefix "_Chest", the body material receives "_ChestTex", "_ChestBumpMap" and
    /// "_ChestMetal" from the item's armor material. Each direct child named attach_X is then
    /// cloned onto the joint named X in the preview clone. "attach_skin" goes on the body's parent
    /// and is re-skinned to the body's bones.
    /// </summary>
    private void AddNpcPreviewArmor(string id, SkinnedMeshRenderer body, Transform visual, string prefix)
    {
        var prefab = PreviewItemPrefab(id);
        if (!prefab) return;
        var armorMaterial = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_armorMaterial;
        if (prefix.Length > 0 && body.sharedMaterials.Length > 0)
            foreach (var suffix in new[] { "Tex", "BumpMap", "Metal" })
                CopyPreviewTexture(body.sharedMaterials[0], armorMaterial, prefix + suffix);
        foreach (Transform attach in prefab.transform) {
            if (!attach.name.StartsWith("attach_", StringComparison.Ordinal)) continue;
            // Drops the seven characters of "attach_": "attach_Hips" becomes "Hips".
            var jointName = attach.name[7..];
            var target = jointName == "skin" ? body.transform.parent : FindPreviewJoint(visual, jointName);
            if (target) CloneNpcPreviewPart(attach.gameObject, target, body, jointName == "skin");
        }
    }
    /// <summary>
    /// A child named "attach" is preferred over "attach_skin". An equipoffset child adds its
    /// position and rotation on top of the zero local placement. Returns null when the prefab,
    /// joint or attach child is missing.
    /// </summary>
    private GameObject? AddNpcPreviewItem(string id, Transform? joint, SkinnedMeshRenderer body)
    {
        var prefab = PreviewItemPrefab(id);
        if (!prefab || !joint) return null;
        var attach = prefab.transform.Find("attach") ?? prefab.transform.Find("attach_skin");
        if (!attach) return null;
        bool skin = attach.name == "attach_skin";
        var item = CloneNpcPreviewPart(attach.gameObject, skin ? body.transform.parent : joint, body, skin);
        var offset = prefab.transform.Find("equipoffset");
        if (offset) { item.transform.localPosition += offset.position; item.transform.localRotation *= offset.rotation; }
        return item;
    }
    /// <summary>
    /// A helmet set to Hidden suppresses the hair or beard entirely. Any other non-Default type
    /// swaps the id for the hair item's prefab that matches that type, or "" if none matches, which
    /// adds nothing. The added hair's materials are preview copies and get tinted with the hair
    /// colour.
    /// </summary>
    private void AddNpcPreviewHair(string id, string helmetId, bool beard, Transform? joint,
        SkinnedMeshRenderer body, Vec color)
    {
        var helmet = PreviewItemPrefab(helmetId)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        var hide = helmet is null ? ItemDrop.ItemData.HelmetHairType.Default
            : beard ? helmet.m_helmetHideBeard : helmet.m_helmetHideHair;
        if (hide == ItemDrop.ItemData.HelmetHairType.Hidden) return;
        if (hide != ItemDrop.ItemData.HelmetHairType.Default) {
            var shared = PreviewItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            var settings = beard ? shared?.m_helmetBeardSettings : shared?.m_helmetHairSettings;
            id = settings?.FirstOrDefault(s => s.m_setting == hide)?.m_hairPrefab?.name ?? "";
        }
        var hair = AddNpcPreviewItem(id, joint, body);
        if (!hair) return;
        foreach (var renderer in hair.GetComponentsInChildren<Renderer>(true))
            foreach (var material in renderer.sharedMaterials)
                if (material && material.HasProperty("_SkinColor"))
                    material.SetColor("_SkinColor", new Color(color.x, color.y, color.z));
    }
    /// <summary>
    /// Clones sit at the parent's origin with identity rotation. Skinned clones are rebound to the
    /// body's root bone and bone array so they deform with the preview skeleton. SetActive(true)
    /// only takes visible effect once the root is active.
    /// </summary>
    private GameObject CloneNpcPreviewPart(GameObject source, Transform parent, SkinnedMeshRenderer body, bool skin)
    {
        var part = UnityEngine.Object.Instantiate(source, parent, false);
        part.transform.localPosition = Vector3.zero;
        part.transform.localRotation = Quaternion.identity;
        StripNpcPreviewComponents(part);
        CopyNpcPreviewMaterials(part);
        if (skin) foreach (var renderer in part.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            renderer.rootBone = body.rootBone;
            renderer.bones = body.bones;
        }
        part.SetActive(true);
        return part;
    }
    /// <summary>
    /// Depth-first search that includes parent itself; the first match in child order wins.
    /// </summary>
    private static Transform? FindPreviewJoint(Transform parent, string name)
    {
        if (parent.name == name) return parent;
        foreach (Transform child in parent) if (FindPreviewJoint(child, name) is { } match) return match;
        return null;
    }
    /// <summary>
    /// Walks up from joint to original collecting names, then reverses them into a path. A joint at
    /// Visual/Armature/Hips gives "Armature/Hips", which is looked up in the clone. Returns null if
    /// joint is not under original.
    /// </summary>
    private static Transform? PreviewCloneJoint(Transform original, Transform clone, Transform? joint)
    {
        if (!joint) return null;
        if (joint == original) return clone;
        var path = new List<string>();
        var current = joint;
        while (current && current != original) { path.Add(current.name); current = current.parent; }
        if (current != original) return null;
        path.Reverse();
        return clone.Find(string.Join("/", path));
    }
    /// <summary>
    /// Also marks every object HideAndDontSave so none of it is saved or listed.
    /// </summary>
    private static void SetNpcPreviewLayer(GameObject root)
    {
        // A private render layer keeps the portrait out of every real camera.
        foreach (var transform in root.GetComponentsInChildren<Transform>(true)) {
            transform.gameObject.layer = NpcPreviewLayer;
            transform.gameObject.hideFlags = HideFlags.HideAndDontSave;
        }
    }
    /// <summary>
    /// Rebind resets the animator, then known parameters are set. "sit" sets the emote_sit bool,
    /// "work" sets crafting to 1, and a trigger fires only if one named "emote_" + pose exists,
    /// e.g. "emote_wave". A state with the pose's name is played from 20 % in. Update(.25f) then
    /// evaluates the pose at once, since the animator is disabled.
    /// </summary>
    private static void ApplyNpcPreviewPose(Animator animator, string pose)
    {
        if (!animator.runtimeAnimatorController) return;
        animator.Rebind();
        foreach (var parameter in animator.parameters) {
            if (parameter.name == "forward_speed" && parameter.type == AnimatorControllerParameterType.Float)
                animator.SetFloat(parameter.name, 0f);
            if (parameter.name == "emote_sit" && parameter.type == AnimatorControllerParameterType.Bool)
                animator.SetBool(parameter.name, pose == "sit");
            if (parameter.name == "crafting" && parameter.type == AnimatorControllerParameterType.Int)
                animator.SetInteger(parameter.name, pose == "work" ? 1 : 0);
            if (pose != "" && parameter.type == AnimatorControllerParameterType.Trigger
                && parameter.name == "emote_" + pose)
                animator.SetTrigger(parameter.name);
        }
        if (!string.IsNullOrEmpty(pose) && animator.HasState(0, Animator.StringToHash(pose)))
            animator.Play(Animator.StringToHash(pose), 0, .2f);
        animator.Update(.25f);
    }
    /// <summary>
    /// The size is 0.85 × the bounds' half-diagonal, with a floor of 1.1. Extents of (0.5, 1, 0.5)
    /// have magnitude ≈1.22, giving ≈1.04 and so 1.1. The camera sits 8 units behind the center on
    /// −z, inside the 30-unit far clip. Bounds were measured once at build, so yaw does not resize
    /// them.
    /// </summary>
    private void FrameNpcAppearancePreview()
    {
        var center = npcPreviewBounds.center;
        npcPreviewModel!.transform.localRotation = Quaternion.Euler(0f, npcPreviewYaw, 0f);
        npcPreviewCamera!.orthographicSize = Mathf.Max(1.1f,
            npcPreviewBounds.extents.magnitude * .85f);
        npcPreviewCamera.transform.position = center + new Vector3(0f, 0f, -8f);
        npcPreviewCamera.transform.LookAt(center);
    }
    public void DisposeNpcPreview() => DisposeNpcPreview(true);
    /// <summary>
    /// The root is deactivated first because Destroy only takes effect at the end of the frame.
    /// </summary>
    private void DisposeNpcPreview(bool reset)
    {
        if (npcPreviewRoot) { npcPreviewRoot.SetActive(false); UnityEngine.Object.Destroy(npcPreviewRoot); }
        npcPreviewRoot = null; npcPreviewModel = null; npcPreviewCamera = null;
        if (npcPreviewTexture) { npcPreviewTexture.Release(); UnityEngine.Object.Destroy(npcPreviewTexture); }
        npcPreviewTexture = null;
        foreach (var material in npcPreviewMaterials) if (material) UnityEngine.Object.Destroy(material);
        npcPreviewMaterials.Clear();
        npcPreviewRender = false;
        if (!reset) return;
        npcPreviewSignature = ""; npcPreviewError = "";
        portraitPacket = null; portraitAppearance = null;
    }
	/// <summary>
	/// Edits the current npc draft in place. Greet settings appear only when a greeting is set, and
	/// patrol speed and pause only once points exist.
	/// </summary>
	private void NpcRoutineControls()
	{
		GUILayout.Space(10); GUILayout.Label("Routine", heading);
		Pick("Pose", npc.pose, v => npc.pose = v, ("", "Standing"), ("sit", "Sitting"),
			("work", "Working"), ("wave", "Wave"));
		npc.greeting = Field("Nearby greeting", npc.greeting);
		if (npc.greeting != "") {
			npc.greetRadius = Number("Greet radius", npc.greetRadius, 144f);
			npc.greetCooldown = Number("Greet cooldown", npc.greetCooldown, 144f);
		}
		GUILayout.Label("Patrol points · " + npc.patrol.Count + " / 32", small);
		GUILayout.Label("Walk straight between points, then return home. Place points clear of walls. Talking pauses the patrol.", small);
		GUILayout.BeginHorizontal();
		// The button is drawn and clicked even at the cap of 32, but no point is added then.
		if (GUILayout.Button("Add my position") && npc.patrol.Count < 32)
			npc.patrol.Add(Plugin.Data(Player.m_localPlayer.transform.position));
		if (GUILayout.Button("Remove last") && npc.patrol.Count > 0) npc.patrol.RemoveAt(npc.patrol.Count - 1);
		if (GUILayout.Button("Clear path")) npc.patrol.Clear();
		GUILayout.EndHorizontal();
		for (var i = 0; i < npc.patrol.Count; i++) npc.patrol[i] = Vector("Point " + (i + 1), npc.patrol[i]);
		if (npc.patrol.Count > 0) {
			npc.patrolSpeed = Number("Walk m/s", npc.patrolSpeed, 144f);
			npc.patrolWait = Number("Pause (s)", npc.patrolWait, 144f);
		}
	}
    /// <summary>
    /// G toggles the grid and T drops the anchor and height. While handles are held, the anchor is
    /// captured once from the valid placement point or the aim. PgUp and PgDn step height by 1 with
    /// the grid on and 0.1 with it off. The grid rounds with ties to even: (3.4, 10.6, 2.5) becomes
    /// (3, 11, 2).
    /// </summary>
    private Vector3 PlacementPosition(Vector3 aimed)
    {
        if (Input.GetKeyDown(KeyCode.G)) placementGrid = !placementGrid;
        if (Input.GetKeyDown(KeyCode.T)) { placementAnchored = false; placementHeight = 0; }
        if (PlacementHandles && !placementAnchored) {
            placementAnchor = placementValid ? placementPoint : aimed; placementAnchored = true; placementHeight = 0;
        }
        float step = placementGrid ? 1f : .1f;
        if (Input.GetKeyDown(KeyCode.PageUp)) placementHeight += step;
        if (Input.GetKeyDown(KeyCode.PageDown)) placementHeight -= step;
        var point = (placementAnchored ? placementAnchor : aimed) + Vector3.up * placementHeight;
        if (placementGrid) point = new(Mathf.Round(point.x), Mathf.Round(point.y), Mathf.Round(point.z));
        return point;
    }
    /// <summary>
    /// Each branch copies the draft, gives it a new id and a " copy" suffix, and clears zdoUser and
    /// zdoId where present. Spawners reset nextAllowed instead. For a prop hunt arena, both the
    /// draft and its zone are copied, and the draft's zone and arenaZone point at the new zone id.
    /// </summary>
    private void DuplicatePlacement()
    {
        if (placingPropHuntArena) {
            propHuntDraft = Copy(propHuntDraft); propHuntArenaZone = Copy(propHuntArenaZone);
            propHuntDraft.id = VariantWeaver.Core.Id.New(); propHuntArenaZone.id = VariantWeaver.Core.Id.New();
            propHuntDraft.zone = propHuntDraft.arenaZone = propHuntArenaZone.id;
            propHuntDraft.name += " copy"; propHuntArenaZone.name += " copy";
            propHuntDraft.zdoUser = 0; propHuntDraft.zdoId = 0;
            zone = Copy(propHuntArenaZone); placementAnchored = false; placementHeight = 0; placingClickHeld = true; return;
        } else if (placement == "npc") { npc = Copy(npc); npc.id = VariantWeaver.Core.Id.New(); npc.name += " copy"; npc.zdoUser = 0; npc.zdoId = 0; }
        else if (placement == "chest") { chest = Copy(chest); chest.id = VariantWeaver.Core.Id.New(); chest.name += " copy"; chest.zdoUser = 0; chest.zdoId = 0; }
        else if (placement == "spawner") { spawner = Copy(spawner); spawner.id = VariantWeaver.Core.Id.New(); spawner.name += " copy"; spawner.nextAllowed = 0; }
        else if (placement == "decoration") { decoration = Copy(decoration); decoration.id = VariantWeaver.Core.Id.New(); decoration.name += " copy"; decoration.zdoUser = 0; decoration.zdoId = 0; }
        else if (placement == "scoreboard") { propHuntDraft = Copy(propHuntDraft); propHuntDraft.id = VariantWeaver.Core.Id.New(); propHuntDraft.name += " copy"; propHuntDraft.zdoUser = 0; propHuntDraft.zdoId = 0; }
        else if (placement == "portal") { warpPortal = Copy(warpPortal); warpPortal.id = VariantWeaver.Core.Id.New(); warpPortal.name += " copy"; warpPortal.zdoUser = 0; warpPortal.zdoId = 0; }
        else { zone = Copy(zone); zone.id = VariantWeaver.Core.Id.New(); zone.name += " copy"; }
        placementAnchored = false; placementHeight = 0; placingClickHeld = true;
    }
    private void DrawPlacementControls()
    {
        if (!EnsurePlacementDraft()) return;
        string hint = "Place " + placement + " · Click to save · Shift-click to place a copy next\n"
            + "Q / E rotate · Shift = 15° steps · G: grid " + (placementGrid ? "ON" : "OFF")
            + " · PgUp / PgDn: height\nHold Left Alt to drag move/rotate handles · T: aim again · Esc: return";
        if (lightPresetPlacement)
            hint = "Light type: " + decoration.name + " · "
                + (lightPlacementId == "" ? "Click to place another copy" : "Saving placement…")
                + "\nQ / E rotate · G: grid · PgUp / PgDn: height · Hold Left Alt for handles\n"
                + p.Status + " · Esc: finish";
        float width = Mathf.Min(740, Screen.width - 24);
        float height = Mathf.Max(78f, GUI.skin.box.CalcHeight(new GUIContent(hint), width));
        placementHintRect = new((Screen.width - width) / 2f, 30f, width, height);
        GUI.Box(placementHintRect, hint);
        if (!placementValid) return;
        var camera = Utils.GetMainCamera();
        if (!camera) return;
        var position = placementPoint + Vector3.up * .2f;
        for (var i = 0; i < 3; i++) {
            var axis = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
            var color = i == 0 ? new Color(1, .35f, .35f) : i == 1 ? Color.green : new Color(.3f, .65f, 1);
            FacingLine(camera, position, position + axis * 1.7f, color);
            PlacementHandle(camera, position, axis, i, i == 0 ? "X" : i == 1 ? "Y" : "Z");
        }
        PlacementHandle(camera, position, Vector3.up * 2.2f, 3, "Rotate");
        if (!PlacementHandles) placementAxis = -1;
    }
}
