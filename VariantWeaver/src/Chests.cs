/*
 * Builds a sorted catalogue of content from the scene's prefab table and the object database, with
 * a display name, kind, source assembly and icon for each entry. Two prefixes stop damage to, and
 * destruction of, protected chests. ChestRewardPreview is a serializable description of a chest's
 * reward.
 */
namespace VariantWeaver;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

public sealed class Catalog{
    public List<Content> Entries=new();
    public string[] Mods=Array.Empty<string>();
    int lastCount;
    float nextScan;
    /// <summary>
    /// Checks at most every 10 seconds of unscaled time. It rebuilds only when the combined prefab
    /// and item count differs from the last refresh, or when the list is empty.
    /// </summary>
    public void Tick(){if(!ZNetScene.instance||!ObjectDB.instance||Time.unscaledTime<nextScan)return;nextScan=Time.unscaledTime+10;if(ZNetScene.instance.GetPrefabNames().Count+ObjectDB.instance.m_items.Count!=lastCount||Entries.Count==0)Refresh();}
    public void Refresh(){
        if(!ZNetScene.instance||!ObjectDB.instance)return;
        var all=new Dictionary<string,Content>(StringComparer.Ordinal);
        foreach(string name in ZNetScene.instance.GetPrefabNames()){
            GameObject prefab=ZNetScene.instance.GetPrefab(name);if(!prefab)continue;
            var item=prefab.GetComponent<ItemDrop>();var creature=prefab.GetComponent<Character>();var piece=prefab.GetComponent<Piece>();
            // Origin is the assembly of the first behaviour that belongs neither to the game nor
            // to this plugin. Otherwise it is "Registered content".
            string origin="Registered content";var component=prefab.GetComponents<MonoBehaviour>().FirstOrDefault(c=>c&&c.GetType().Assembly!=typeof(Player).Assembly&&c.GetType().Assembly!=typeof(Plugin).Assembly);
            if(component!=null)origin=component.GetType().Assembly.GetName().Name;
            // The display name comes from the item, creature or piece, in that order, then the
            // prefab name. It is localized when Localization exists.
            string fallback=item?item.m_itemData.m_shared.m_name:creature?creature.m_name:piece?piece.m_name:name;
            all[name]=new Content{id=name,name=Localization.instance?.Localize(fallback)??fallback,kind=item?"Item":creature?"Creature":piece?"Building":"Object",origin=origin,prefab=prefab,icon=Icon(item)};
        }
        foreach(GameObject prefab in ObjectDB.instance.m_items){
            // Items already found in the scene are skipped, so the scene entry wins for duplicate
            // names.
            if(!prefab||all.ContainsKey(prefab.name))continue;var item=prefab.GetComponent<ItemDrop>();if(!item)continue;
            all[prefab.name]=new Content{id=prefab.name,name=Localization.instance?.Localize(item.m_itemData.m_shared.m_name)??prefab.name,kind="Item",origin="ObjectDB",prefab=prefab,icon=Icon(item)};
        }
        // The dictionary keyed by prefab name keeps one entry per prefab. The list is sorted by
        // display name, ignoring case.
        Entries=all.Values.OrderBy(e=>e.name,StringComparer.OrdinalIgnoreCase).ToList();
        Mods=Chainloader.PluginInfos.Values.OrderBy(p=>p.Metadata.Name).Select(p=>p.Metadata.Name+" | "+p.Metadata.Version+" | "+p.Metadata.GUID).ToArray();
        lastCount=ZNetScene.instance.GetPrefabNames().Count+ObjectDB.instance.m_items.Count;
    }
    public bool HasItem(string name)=>!string.IsNullOrEmpty(name)&&ObjectDB.instance&&ObjectDB.instance.GetItemPrefab(name);
    static Texture Icon(ItemDrop item){
        var icons=item?item.m_itemData?.m_shared?.m_icons:null;
        if(icons==null||icons.Length==0)return null;
        // The variant is clamped into range, so an out-of-range variant uses the first or last
        // icon.
        Sprite sprite=icons[Mathf.Clamp(item.m_itemData.m_variant,0,icons.Length-1)];
        return sprite?sprite.texture:null;
    }
    /// <summary>
    /// Excludes Player, VW_Npc and any prefab without a ZNetView.
    /// </summary>
    public bool HasPrefab(string name)=>!string.IsNullOrEmpty(name)&&name!="Player"&&name!="VW_Npc"&&ZNetScene.instance&&ZNetScene.instance.GetPrefab(name)&&ZNetScene.instance.GetPrefab(name).GetComponent<ZNetView>();
}

[HarmonyPatch(typeof(Destructible),"RPC_Damage")]
static class ChestDamageProtection{
    static bool Prefix(Destructible __instance){
        var zdo=__instance.GetComponent<ZNetView>()?.GetZDO();
        // The original runs unless the ZDO has a non-empty vw_chest. vw_protected defaults to
        // true, so a chest is protected unless that value is explicitly false.
        return zdo==null||zdo.GetString("vw_chest","")==""||!zdo.GetBool("vw_protected",true);
    }
}
[HarmonyPatch(typeof(Destructible),"Destroy")]
static class ChestDestroyProtection{
    static bool Prefix(Destructible __instance){
        var zdo=__instance.GetComponent<ZNetView>()?.GetZDO();
        // Same rule as the damage prefix, applied to destruction.
        return zdo==null||zdo.GetString("vw_chest","")==""||!zdo.GetBool("vw_protected",true);
    }
}

[System.Serializable]public sealed class ChestRewardPreview{
    public bool consumeKey;
    public List<ItemAmount> items=new();
    public string key="";
    /// <summary>
    /// Defaults to one key per opening.
    /// </summary>
    public int keyCount=1;
}
