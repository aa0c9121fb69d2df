/*
 * Builds a vendor deed item at runtime by cloning an existing item prefab into a hidden holder
 * object that persists across scene loads. The clone gets its own copy of the shared data, so
 * renaming it leaves the source item unchanged. Register adds the deed to ObjectDB and ZNetScene
 * and skips steps that are already done. Harmony postfixes call it whenever either database wakes
 * or ObjectDB copies another. Give hands out deeds with an optional template, and a UseItem prefix
 * turns using a deed into the start of vendor placement.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class VendorItems
{
    public const string DeedPrefab="VW_VendorDeed",TemplateKey="vw_vendor_template";
    private static GameObject storage,deed;

    public static bool IsDeed(ItemDrop.ItemData item)=>item?.m_dropPrefab&&item.m_dropPrefab.name==DeedPrefab;

    public static void Register(ObjectDB db,ZNetScene scene=null)
    {
        if(!db)return;
        // The deed prefab is built once per process; later calls only register it again.
        if(!deed)
        {
            GameObject template=db.m_items.FirstOrDefault(x=>x&&x.name=="CryptKey");
            if(!template)return;
            // The inactive parent keeps the cloned prefab out of the live scene.
            storage=new("WeaverEditor.VendorItems");storage.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(storage);
            deed=UnityEngine.Object.Instantiate(template,storage.transform,false);deed.name=DeedPrefab;
            ItemDrop drop=deed.GetComponent<ItemDrop>();drop.m_itemData=drop.m_itemData.Clone();
            // MemberwiseClone, called through reflection, makes a shallow copy of the shared data
            // so the edits below do not change the source item.
            drop.m_itemData.m_shared=(ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object),"MemberwiseClone").Invoke(drop.m_itemData.m_shared,null);
            var shared=drop.m_itemData.m_shared;shared.m_name="Vendor Deed";
            shared.m_description="Use to place your own vendor. Add items from your inventory and set a price for each offer. You and server admins can change its appearance or pack it away.";
            shared.m_weight=0;shared.m_maxStackSize=1;shared.m_questItem=false;shared.m_value=0;
            Sprite icon=WeaverModelAssets.Icon("vendor_deed");if(icon)shared.m_icons=[icon];
            WeaverModelAssets.ReplaceItem(deed,"vendor_deed");
            drop.m_itemData.m_dropPrefab=deed;drop.m_itemData.m_stack=1;deed.SetActive(true);
        }
        // UpdateRegisters is private, so it is invoked through reflection to refresh ObjectDB's
        // lookup tables.
        if(!db.m_items.Any(x=>x&&x.name==DeedPrefab)){db.m_items.Add(deed);AccessTools.Method(typeof(ObjectDB),"UpdateRegisters").Invoke(db,null);}
        if(scene&&!scene.GetPrefab(DeedPrefab))
        {
            // Writes into the scene's private name-hash map so lookups by the deed's name find it.
            var named=(System.Collections.Generic.Dictionary<int,GameObject>)AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs").GetValue(scene);
            named[DeedPrefab.GetStableHashCode()]=deed;scene.m_prefabs.Add(deed);
        }
    }

    public static void Give(Inventory inventory,ItemAmount entry)
    {
        if(entry==null||entry.prefab!=DeedPrefab||entry.amount<1)throw new InvalidOperationException("Invalid vendor deed.");
        Register(ObjectDB.instance,ZNetScene.instance);
        if(!deed)throw new InvalidOperationException("The vendor deed is unavailable.");
        ItemDrop.ItemData data=deed.GetComponent<ItemDrop>().m_itemData;
        // Checks room for every deed before adding any, so a failure adds nothing.
        if(!inventory.CanAddItem(data,entry.amount))throw new InvalidOperationException("Make room in your inventory for the vendor deed.");
        for(int i=0;i<entry.amount;i++)
        {
            ItemDrop.ItemData item=data.Clone();item.m_stack=1;
            // Each deed stores the template in its own custom data; VendorDeedUse reads it back.
            if(!string.IsNullOrEmpty(entry.vendorTemplate))item.m_customData[TemplateKey]=entry.vendorTemplate;
            if(!inventory.AddItem(item))throw new InvalidOperationException("Could not add the vendor deed.");
        }
    }
}

[HarmonyPatch(typeof(ObjectDB),"Awake")]
internal static class VendorItemsAwake{private static void Postfix(ObjectDB __instance)=>VendorItems.Register(__instance,ZNetScene.instance);}
[HarmonyPatch(typeof(ObjectDB),nameof(ObjectDB.CopyOtherDB))]
internal static class VendorItemsCopy{private static void Postfix(ObjectDB __instance)=>VendorItems.Register(__instance,ZNetScene.instance);}
[HarmonyPatch(typeof(ZNetScene),"Awake")]
internal static class VendorItemsScene{private static void Postfix(ZNetScene __instance)=>VendorItems.Register(ObjectDB.instance,__instance);}

[HarmonyPatch(typeof(Humanoid),nameof(Humanoid.UseItem))]
internal static class VendorDeedUse
{
    private static bool Prefix(Humanoid __instance,Inventory inventory,ItemDrop.ItemData item)
    {
        // Other characters and other items keep the normal use path.
        if(__instance!=Player.m_localPlayer||!VendorItems.IsDeed(item))return true;
        // Returning false skips the original UseItem, so a deed outside the player's own inventory
        // does nothing.
        if((inventory??__instance.GetInventory())!=__instance.GetInventory()||!__instance.GetInventory().ContainsItem(item))return false;
        Plugin plugin=Plugin.Instance;
        if(plugin?.UI==null)return false;
        item.m_customData.TryGetValue(VendorItems.TemplateKey,out string template);
        // A missing template is passed as an empty string.
        plugin.UI.BeginVendorPlacement(template??"",item);
        return false;
    }
}
