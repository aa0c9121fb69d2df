/*
 * Builds a non-saved visual copy of a prefab's mesh hierarchy under a given parent for use as a
 * costume, then keeps it posed and, for grounded props, placed at ground level. Build checks the
 * definition and prefab, mirrors the transform tree into a source-to-copy dictionary, and uses
 * that dictionary to remap skinned bones, LOD renderer lists and animator targets. After a first
 * pose sample it measures the visible bounds and shifts the copy so its anchor sits at the root
 * origin. Only then does it apply offset, yaw and scale. Animate is meant to be called each frame,
 * and Dispose ends all later work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

sealed class CostumeModel : IDisposable
{
    bool disposed;
    bool groundedProp;
    Vector3 offset;
    readonly List<CostumePose> poses=new List<CostumePose>();
    internal GameObject Root{get;private set;}
    internal int RendererCount{get;private set;}
    internal float ViewHeight{get;private set;}
    /// <summary>
    /// Checks the scene prefab table first and falls back to the item database only when that
    /// lookup found nothing and the database exists; a null or empty name returns null.
    /// </summary>
    internal static GameObject FindPrefab(string name)
    {
        if(string.IsNullOrEmpty(name)) return null;
        GameObject value=ZNetScene.instance?ZNetScene.instance.GetPrefab(name):null;
        return value||!ObjectDB.instance?value:ObjectDB.instance.GetItemPrefab(name);
    }
    /// <summary>
    /// Any Renderer other than a skinned or mesh-filter renderer yields null, and every caller
    /// treats that the same as an empty mesh: nothing to draw.
    /// </summary>
    internal static Mesh MeshOf(Renderer renderer)
    {
        if(renderer is SkinnedMeshRenderer skinned) return skinned.sharedMesh;
        if(renderer is MeshRenderer) { MeshFilter filter=renderer.GetComponent<MeshFilter>(); return filter?filter.sharedMesh:null; }
        return null;
    }
    /// <summary>
    /// A skinned renderer's localBounds are in its root bone's space; other bounds are in the
    /// renderer's own space.
    /// </summary>
    internal static Transform BoundsSpace(Renderer renderer)=>renderer is SkinnedMeshRenderer skinned&&skinned.rootBone?skinned.rootBone:renderer.transform;
    /// <summary>
    /// The walk stops before root, so root's own active flag is never checked; if root is not an
    /// ancestor, the walk goes all the way to the top of the hierarchy.
    /// </summary>
    static bool ActiveBranch(Transform transform,Transform root)
    { for(Transform at=transform;at&&at!=root;at=at.parent) if(!at.gameObject.activeSelf) return false; return true; }
    /// <summary>
    /// Returns a user-facing rejection reason, or an empty string when the prefab passes. The
    /// checks run in order: missing prefab, the two reserved names, more than 2048 transforms
    /// (inactive ones included), then the mesh budget. Renderers with no mesh or zero vertices are
    /// not counted.
    /// </summary>
    internal static string CheckPrefab(GameObject prefab)
    {
        if(!prefab) return "This model is not installed or has not been registered.";
        if(prefab.name=="Player"||prefab.name=="VW_Npc") return "Use Remove costume for the player model. Generated player/NPC equipment is not a standalone costume.";
        if(prefab.GetComponentsInChildren<Transform>(true).Length>2048) return "This model is too complex for a costume (more than 2048 transforms).";
        Renderer[] renderers=prefab.GetComponentsInChildren<Renderer>(true);
        int visible=0; long vertices=0; bool visibleStatic=false;
        foreach(Renderer renderer in renderers)
        {
            Mesh mesh=MeshOf(renderer);
            if(!mesh||mesh.vertexCount==0) continue;
            visible++; vertices+=mesh.vertexCount;
            // One enabled renderer on an active branch is enough to pass; disabled or inactive
            // renderers still count toward the budget, so 300 small meshes fail even if only one
            // is visible.
            visibleStatic|=renderer.enabled&&ActiveBranch(renderer.transform,prefab.transform);
        }
        if(visible>256||vertices>2000000L) return "This model exceeds the costume visual budget.";
        return visibleStatic?"":"No standalone visible mesh. Effect-only or generated models cannot be used as costumes.";
    }
    /// <summary>
    /// The definition rules are checked before the prefab, and the first non-empty reason is thrown
    /// as InvalidOperationException. Any later exception disposes the partly built model before
    /// rethrowing. Root stays inactive until grounding is done, so the half-built copy is never
    /// shown.
    /// </summary>
    internal static CostumeModel Build(GameObject prefab,Transform parent,CostumeDefinition definition,bool groundedProp=false)
    {
        string reason=CostumeRules.Check(definition); if(reason=="") reason=CheckPrefab(prefab); if(reason!="") throw new InvalidOperationException(reason);
        var model=new CostumeModel();
        try
        {
            model.Root=new GameObject("WeaverEditor.CostumeVisual"){hideFlags=HideFlags.DontSave};
            model.Root.SetActive(false); model.Root.transform.SetParent(parent,false);
            // With root set to true, the copy of the prefab root gets zero local position and
            // rotation, dropping the prefab's own placement while keeping its scale and its
            // children's local poses.
            var transforms=new Dictionary<Transform,Transform>(); Transform copy=CopyTransforms(prefab.transform,model.Root.transform,transforms,true);
            Dictionary<Renderer,Renderer> renderers=CopyRenderers(prefab,transforms); model.RendererCount=renderers.Count; CopyLods(prefab,transforms,renderers);
            // Only the first eight animators that have a controller are used; when Create finds no
            // idle clip it returns null and that animator is skipped.
            foreach(Animator source in prefab.GetComponentsInChildren<Animator>(true).Take(8)) if(source.runtimeAnimatorController&&transforms.TryGetValue(source.transform,out Transform target))
            { CostumePose pose=CostumePose.Create(source,target); if(pose!=null) model.poses.Add(pose); }
            // Sampling idle at time zero before measuring means animated rigs are measured in
            // their first idle frame, not in the prefab's stored pose.
            foreach(CostumePose pose in model.poses) pose.Sample(0,0,false);
            // Example: a model 2.5 high at scale 1.4 gives 3.5; a model 0.05 high at scale 1 is
            // raised to the 0.2 minimum.
            Bounds bounds=VisualBounds(renderers.Values,copy); model.ViewHeight=Mathf.Clamp(bounds.size.y*definition.scale,.2f,60);
            // The bounds are in Root's space, the same space as copy.localPosition, and Root's
            // scale is still one here. For bounds centred at (0.3, 1, -0.2) with a minimum y of 0,
            // the copy shifts by (-0.3, 0, 0.2), so the bottom centre lands on the origin.
            copy.localPosition-=FitAnchor(prefab,bounds);
            // Anchors must be captured again after the shift: Sample restores each pose root to
            // its captured pose, which would undo the shift when a pose root is the copy itself.
            foreach(CostumePose pose in model.poses) pose.CaptureAnchor();
            model.Root.transform.localPosition=Plugin.Unity(definition.offset); model.Root.transform.localRotation=Quaternion.Euler(0,definition.yaw,0); model.Root.transform.localScale=Vector3.one*definition.scale;
            // Grounding before activation means a grounded prop is already at ground height on its
            // first visible frame.
            model.groundedProp=groundedProp; model.offset=Plugin.Unity(definition.offset); model.Ground(); model.Root.SetActive(true); return model;
        }
        catch { model.Dispose(); throw; }
    }
    /// <summary>
    /// Pickables, plants and trees keep their own pivot. Every other prefab, including a null one,
    /// is anchored at the bottom centre of its bounds.
    /// </summary>
    internal static Vector3 FitAnchor(GameObject prefab,Bounds bounds)
    {
        if(prefab)
        {
            if(prefab.GetComponent<Pickable>()||prefab.GetComponent<Plant>()||prefab.GetComponent<TreeBase>())
                return Vector3.zero;
        }
        return new Vector3(bounds.center.x,bounds.min.y,bounds.center.z);
    }
    /// <summary>
    /// Root is placed at the stored offset plus the parent-to-ground vector converted into parent
    /// space, which accounts for the parent's rotation and scale. Example: with an unrotated,
    /// unscaled parent at y 10, ground at y 8 and a zero offset, the local y becomes -2.
    /// </summary>
    void Ground()
    {
        if(!groundedProp||!Root||!Root.transform.parent)return;
        Transform parent=Root.transform.parent;
        var ground=PropHuntContact.GroundPosition(parent.position);
        Root.transform.localPosition=offset+parent.InverseTransformVector(ground-parent.position);
    }
    /// <summary>
    /// Copies depth-first, carrying over name, activeSelf and local transform, and sets layer 0 and
    /// DontSave on each copy. The root copy is always active. Every source transform is added to
    /// map.
    /// </summary>
    static Transform CopyTransforms(Transform source,Transform parent,Dictionary<Transform,Transform> map,bool root=false)
    {
        var copy=new GameObject(source.name){hideFlags=HideFlags.DontSave,layer=0};
        copy.SetActive(root||source.gameObject.activeSelf); Transform target=copy.transform; target.SetParent(parent,false); target.localPosition=root?Vector3.zero:source.localPosition; target.localRotation=root?Quaternion.identity:source.localRotation; target.localScale=source.localScale; map.Add(source,target);
        for(int i=0;i<source.childCount;i++)CopyTransforms(source.GetChild(i),target,map); return target;
    }
    /// <summary>
    /// Copies only renderers with a non-empty mesh, matching how CheckPrefab counts them. Returns a
    /// source-to-copy renderer map that CopyLods and VisualBounds rely on.
    /// </summary>
    static Dictionary<Renderer,Renderer> CopyRenderers(GameObject prefab,Dictionary<Transform,Transform> transforms)
    {
        var map=new Dictionary<Renderer,Renderer>();
        foreach(Renderer source in prefab.GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh=MeshOf(source); if(!mesh||mesh.vertexCount==0)continue;
            GameObject copy=transforms[source.transform].gameObject; Renderer renderer;
            if(source is SkinnedMeshRenderer skinnedSource)
            {
                SkinnedMeshRenderer skinned=copy.AddComponent<SkinnedMeshRenderer>(); skinned.sharedMesh=mesh;
                // Bones outside the copied tree become null slots instead of being dropped, so
                // bone indices stay aligned with the mesh's bone weights.
                skinned.bones=skinnedSource.bones.Select(delegate(Transform bone){ Transform value; return bone&&transforms.TryGetValue(bone,out value)?value:null;}).ToArray();
                // A missing or uncopied root bone falls back to the copy of the prefab root, so
                // BoundsSpace still has a transform to work from.
                skinned.rootBone=skinnedSource.rootBone&&transforms.TryGetValue(skinnedSource.rootBone,out Transform root)?root:transforms[prefab.transform];
                skinned.localBounds=skinnedSource.localBounds; skinned.quality=skinnedSource.quality; skinned.updateWhenOffscreen=false;
                // Copying blend-shape weights makes the copy start with the same shape settings as
                // the source.
                for(int shape=0;shape<mesh.blendShapeCount;shape++)skinned.SetBlendShapeWeight(shape,skinnedSource.GetBlendShapeWeight(shape));
                renderer=skinned;
            }
            else { MeshFilter filter=copy.GetComponent<MeshFilter>(); if(!filter)filter=copy.AddComponent<MeshFilter>(); filter.sharedMesh=mesh; renderer=copy.AddComponent<MeshRenderer>(); }
            renderer.sharedMaterials=source.sharedMaterials; renderer.enabled=source.enabled; renderer.shadowCastingMode=source.shadowCastingMode; renderer.receiveShadows=source.receiveShadows; renderer.lightProbeUsage=source.lightProbeUsage; renderer.reflectionProbeUsage=source.reflectionProbeUsage;
            // A property block is set only when the source has one that is not empty.
            var props=new MaterialPropertyBlock(); source.GetPropertyBlock(props); if(!props.isEmpty)renderer.SetPropertyBlock(props); map.Add(source,renderer);
        }
        return map;
    }
    /// <summary>
    /// Each LOD level's renderer list is rewritten to point at the copies, with uncopied or
    /// destroyed renderers removed; a group is added only if at least one level still has a
    /// renderer.
    /// </summary>
    static void CopyLods(GameObject prefab,Dictionary<Transform,Transform> transforms,Dictionary<Renderer,Renderer> renderers)
    {
        foreach(LODGroup source in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] lods=source.GetLODs();
            for(int i=0;i<lods.Length;i++) lods[i].renderers=lods[i].renderers.Where(r=>r&&renderers.ContainsKey(r)).Select(r=>renderers[r]).ToArray();
            if(lods.Any(lod=>lod.renderers.Length>0))
            { LODGroup target=transforms[source.transform].gameObject.AddComponent<LODGroup>(); target.fadeMode=source.fadeMode; target.animateCrossFading=source.animateCrossFading; target.SetLODs(lods); target.localReferencePoint=source.localReferencePoint; target.size=source.size; target.enabled=source.enabled; }
        }
    }
    /// <summary>
    /// Encapsulates the eight corners of every enabled renderer on an active branch, measured in
    /// root's parent space. Corner index bits choose the signs for x, y and z; for example, corner
    /// 5 (binary 101) is +x, -y, +z. The box starts at the first corner, not at the origin, so the
    /// origin is included only if the mesh reaches it.
    /// </summary>
    static Bounds VisualBounds(IEnumerable<Renderer> renderers,Transform root)
    {
        bool found=false; var bounds=new Bounds(Vector3.zero,Vector3.zero);
        foreach(Renderer renderer in renderers) if(renderer.enabled&&ActiveBranch(renderer.transform,root))
        {
            Mesh mesh=MeshOf(renderer); Bounds local=renderer is SkinnedMeshRenderer skinned?skinned.localBounds:mesh.bounds;
            Transform space=BoundsSpace(renderer);
            for(int corner=0;corner<8;corner++)
            {
                Vector3 point=local.center+Vector3.Scale(local.extents,new Vector3((corner&1)==0?-1:1,(corner&2)==0?-1:1,(corner&4)==0?-1:1));
                point=root.parent.InverseTransformPoint(space.TransformPoint(point));
                if(!found){bounds=new Bounds(point,Vector3.zero);found=true;}else bounds.Encapsulate(point);
            }
        }
        // Throws when no renderer qualifies, or when the resulting centre or size is not finite.
        if(!found)throw new InvalidOperationException("The costume has no visible mesh after copying.");
        if(!Plugin.Data(bounds.center).Finite||!Plugin.Data(bounds.size).Finite)throw new InvalidOperationException("The costume model has invalid bounds."); return bounds;
    }
    /// <summary>
    /// Does nothing after Dispose; otherwise grounds the model again and then samples every pose.
    /// </summary>
    internal void Animate(float delta,float speed,bool enabled){if(disposed)return;Ground();foreach(CostumePose pose in poses)pose.Sample(delta,speed,enabled);}
    /// <summary>
    /// Safe to call more than once. Poses release their clip copies before Root is deactivated and
    /// destroyed.
    /// </summary>
    public void Dispose()
    { if(disposed)return;disposed=true;foreach(CostumePose pose in poses)pose.Dispose();poses.Clear();if(Root){Root.SetActive(false);UnityEngine.Object.Destroy(Root);}Root=null; }
}
