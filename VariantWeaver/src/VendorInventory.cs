/*
 * Stages a vendor trade on copies of a player's inventory and only touches the live inventory at
 * commit. Prepare clones every item, applies removals, then payment, then additions to the clones,
 * and records a snapshot of everything taken. Commit first checks that a fingerprint of the live
 * inventory still matches the one taken during Prepare. It then copies staged stack sizes back
 * onto the original objects and replaces the item list. Eligible keeps equipped, quest and
 * protected items out of a trade, including items that certain loaded plugins report as favorites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class VendorInventory
{
    /// <summary>
    /// One staged trade. sources maps each clone back to the live item it came from, so stacks
    /// created by Add have no entry and go into the inventory as new objects.
    /// </summary>
    internal sealed class Plan
    {
        internal Inventory inventory;
        internal List<ItemDrop.ItemData> original,staged;
        internal Dictionary<ItemDrop.ItemData,ItemDrop.ItemData> sources;
        public List<VendorItem> Removed=[];
        internal string before;
        public void Commit()
        {
            // Any change to a stack, position or item data since Prepare alters the digest, so the
            // commit throws instead of overwriting that change.
            if(Fingerprint(inventory)!=before)throw new InvalidOperationException("Your inventory changed. Please try again.");
            List<ItemDrop.ItemData> result=[];
            foreach(ItemDrop.ItemData item in staged)
            {
                // Surviving items keep their live object and only get the staged count, since
                // m_stack is the only field Remove and Add change on cloned items.
                if(sources.TryGetValue(item,out ItemDrop.ItemData source)){source.m_stack=item.m_stack;result.Add(source);}
                else result.Add(item);
            }
            List<ItemDrop.ItemData> all=inventory.GetAllItems();
            // Edits the list returned by GetAllItems in place instead of adding and removing items
            // one at a time.
            all.Clear();all.AddRange(result);
            // Changed is invoked through reflection to refresh the inventory; a failure is only
            // logged, because the item list has already been replaced.
            try{AccessTools.Method(typeof(Inventory),"Changed").Invoke(inventory,new object[]{false,false});}
            catch(Exception error){Plugin.Instance?.LogWarning("Vendor inventory refresh failed: "+error.GetBaseException().Message);}
        }
    }

    /// <summary>
    /// Per plugin assembly, the reflected config reader and favorite check. Null results are cached
    /// too, so each assembly's types are scanned only once.
    /// </summary>
    private static readonly Dictionary<Assembly,(MethodInfo read,MethodInfo chest)> favoriteApis=[];

    public static VendorItem Capture(ItemDrop.ItemData item,int amount=0)
    {
        if(item==null||!item.m_dropPrefab)throw new InvalidOperationException("This item has no registered prefab.");
        // An amount of 0 captures the whole stack, so a stack of 20 gives 20. customData goes into
        // a new dictionary, so later edits to the item do not change the snapshot.
        return new()
        {
            prefab=item.m_dropPrefab.name,
            amount=amount==0?item.m_stack:amount,
            quality=item.m_quality,
            durability=item.m_durability,
            variant=item.m_variant,
            crafterId=item.m_crafterID,
            crafterName=item.m_crafterName??"",
            worldLevel=item.m_worldLevel,
            gridX=item.m_gridPos.x,
            gridY=item.m_gridPos.y,
            equipped=item.m_equipped,
            pickedUp=item.m_pickedUp,
            cheated=item.m_cheated,
            customData=new(item.m_customData??[])
        };
    }

    public static bool Eligible(ItemDrop.ItemData item)
    {
        if(item==null||!item.m_dropPrefab||item.m_stack<1||item.m_equipped||item.m_shared.m_questItem)return false;
        Player player=Player.m_localPlayer;
        // Also rejects items the local player has equipped or has queued for equipping, even when
        // m_equipped is false.
        if(player&&(player.IsItemEquiped(item)||player.IsEquipActionQueued(item)))return false;
        if(item.m_customData!=null)foreach(KeyValuePair<string,string> stat in item.m_customData)
        {
            string key=stat.Key.ToLowerInvariant();
            // Any key containing locked or favorite, or an exact protection key, blocks the item
            // unless its value is "0" or "false" in any case. For example, "MyFavorite"="true"
            // blocks, but "locked"="0" does not.
            if((key.Contains("locked")||key.Contains("favorite")||key.Contains("favourite")||key=="itemlock"||key=="vw_protected")&&stat.Value!="0"&&!string.Equals(stat.Value,"false",StringComparison.OrdinalIgnoreCase))return false;
        }
        return !FavoritedByMod(item);
    }

    // Uses loaded mods' public per-character state only; reflection caches lookup and never
    // writes another mod's configuration.
    private static bool FavoritedByMod(ItemDrop.ItemData item)
    {
        if(!(bool)Player.m_localPlayer)return false;
        foreach(PluginInfo plugin in Chainloader.PluginInfos.Values)
        {
            string guid=plugin.Metadata.GUID;
            // Only these plugin GUIDs are consulted; all other plugins are skipped.
            if(guid!="Azumatt.AzuExtendedPlayerInventory"&&guid!="Azumatt.AzuEPI"&&guid!="Azumatt.AzuAutoStore"&&guid!="goldenrevolver.quick_stack_store")continue;
            try
            {
                Assembly assembly=plugin.Instance.GetType().Assembly;
                if(!favoriteApis.TryGetValue(assembly,out var api))
                {
                    // Looks for a type named UserConfig that has a GetPlayerConfig(long) method.
                    Type user=assembly.GetTypes().FirstOrDefault(t=>t.Name=="UserConfig"&&AccessTools.Method(t,"GetPlayerConfig",[typeof(long)])!=null);
                    api=(user==null?null:AccessTools.Method(user,"GetPlayerConfig",[typeof(long)]),user==null?null:AccessTools.Method(user,"IsItemNameOrSlotFavorited",[typeof(ItemDrop.ItemData)]));
                    favoriteApis[assembly]=api;
                }
                // If a listed plugin is loaded but its API is not found, the item is treated as
                // protected.
                if(api.read==null||api.chest==null)return true;
                // Reads the local player's config by player ID, then asks it whether this item is
                // favorited.
                object config=api.read.Invoke(null,[Player.m_localPlayer.GetPlayerID()]);
                if(config!=null&&(bool)api.chest.Invoke(config,[item]))return true;
            }
            catch{return true;} // if the player cannot prove protection state, never move the item
        }
        return false;
    }

    /// <summary>
    /// Order matters: removals are checked against the clones, payment is taken from what remains,
    /// every removed stack is validated, and additions run last so they can use slots freed by
    /// removals.
    /// </summary>
    internal static Plan Prepare(Inventory inventory,VendorTransfer transfer)
    {
        if(inventory==null||transfer==null)throw new InvalidOperationException("Vendor transfer is missing.");
        Plan plan=new()
        {
            inventory=inventory,
            original=inventory.GetAllItems().ToList(),
            staged=[],
            sources=[],
            before=Fingerprint(inventory)
        };
        foreach(ItemDrop.ItemData item in plan.original)
        {
            ItemDrop.ItemData clone=item.Clone();
            plan.staged.Add(clone);plan.sources.Add(clone,item);
        }
        foreach(VendorItem removal in transfer.removals??[])
        {
            Validate(removal);
            // A removal matches on grid cell plus Same, which ignores stack size, so a stack
            // larger than the requested amount is split.
            ItemDrop.ItemData match=plan.staged.FirstOrDefault(x=>x.m_gridPos.x==removal.gridX&&x.m_gridPos.y==removal.gridY&&Same(Capture(x),removal));
            if(match==null||match.m_stack<removal.amount||!plan.sources.TryGetValue(match,out var source)||!Eligible(source))
                throw new InvalidOperationException("The selected item changed, is equipped, or is protected. Select it again.");
            Remove(plan,match,removal.amount);
        }
        if(transfer.paymentAmount<0)throw new InvalidOperationException("Invalid vendor payment.");
        if(transfer.paymentAmount>0)
        {
            Registered(transfer.paymentPrefab);
            int needed=transfer.paymentAmount;
            // Uses ToArray because Remove can drop emptied stacks from staged during the loop.
            foreach(ItemDrop.ItemData item in plan.staged.Where(x=>x.m_dropPrefab&&x.m_dropPrefab.name==transfer.paymentPrefab).ToArray())
            {
                if(!plan.sources.TryGetValue(item,out var source)||!Eligible(source))continue;
                // Stacks are used in list order. With 25 needed and stacks of 10 and 20, it takes
                // 10 and then 15, leaving 5.
                int take=Math.Min(item.m_stack,needed);Remove(plan,item,take);needed-=take;
                if(needed==0)break;
            }
            if(needed!=0)throw new InvalidOperationException($"You need {transfer.paymentAmount} × {transfer.paymentPrefab} in your carried inventory. Equipped and protected items are excluded.");
            // Removed holds both the traded removals and the payment entries, and this whole count
            // is compared with paymentSlots.
            if(plan.Removed.Count>transfer.paymentSlots)throw new InvalidOperationException("The owner needs to collect this vendor's earnings first.");
        }
        foreach(VendorItem removed in plan.Removed)
        {
            Validate(removed);
            ItemDrop.ItemData data=Registered(removed.prefab).m_itemData;
            // The deed may leave the inventory only for "place", VW_Key_ items never may, and no
            // entry may exceed the prefab's max stack size (at least 1).
            if((transfer.operation!="place"&&removed.prefab==VendorItems.DeedPrefab)||removed.prefab.StartsWith("VW_Key_",StringComparison.Ordinal)||data.m_shared.m_questItem||removed.amount>Math.Max(1,data.m_shared.m_maxStackSize))
                throw new InvalidOperationException("Choose a regular, unequipped inventory stack for this transfer.");
            // Limits the serialized custom data to 16384 characters.
            if(Transport.Json(removed.customData,false).Length>16384)throw new InvalidOperationException("This item contains too much saved data for a vendor.");
        }
        foreach(VendorItem addition in transfer.additions??[])Add(plan,addition);
        return plan;
    }

    private static void Remove(Plan plan,ItemDrop.ItemData item,int amount)
    {
        if(amount<1)throw new InvalidOperationException("Invalid item amount.");
        // The snapshot is captured before the decrement, carrying the removed amount instead of
        // the full stack.
        plan.Removed.Add(Capture(item,amount));item.m_stack-=amount;
        if(item.m_stack==0)plan.staged.Remove(item);
    }

    private static void Add(Plan plan,VendorItem source)
    {
        Validate(source);
        ItemDrop.ItemData prototype=Registered(source.prefab).m_itemData;
        int max=Math.Max(1,prototype.m_shared.m_maxStackSize);
        int remaining=source.amount;
        // First tops up matching staged stacks. With max 50, a stack of 45 and 12 to add, 5 go in
        // and the other 7 need a new slot.
        foreach(ItemDrop.ItemData item in plan.staged.Where(x=>!x.m_equipped&&Same(Capture(x),source)).ToArray())
        {
            int space=Math.Min(remaining,Math.Max(0,max-item.m_stack));
            item.m_stack+=space;remaining-=space;
            if(remaining==0)return;
        }
        while(remaining>0)
        {
            Vector2i position=new(-1,-1);
            // Scans rows top to bottom and columns left to right for the first cell no staged item
            // occupies; the inner break and the outer check on position.x stop at the first hit.
            for(int y=0;y<plan.inventory.GetHeight()&&position.x<0;y++)
                for(int x=0;x<plan.inventory.GetWidth();x++)
                    if(!plan.staged.Any(i=>i.m_gridPos.x==x&&i.m_gridPos.y==y)) {position=new(x,y);break;}
            if(position.x<0)throw new InvalidOperationException("Make room in your inventory before trading.");
            ItemDrop.ItemData item=prototype.Clone();
            // Falls back to an ObjectDB lookup when the prototype has no drop prefab.
            item.m_dropPrefab=prototype.m_dropPrefab?prototype.m_dropPrefab:ObjectDB.instance.GetItemPrefab(source.prefab);
            item.m_stack=Math.Min(remaining,max);
            item.m_quality=source.quality;item.m_durability=source.durability;item.m_variant=source.variant;
            item.m_crafterID=source.crafterId;item.m_crafterName=source.crafterName??"";item.m_worldLevel=source.worldLevel;
            item.m_customData=new(source.customData??[]);item.m_pickedUp=source.pickedUp;item.m_cheated=source.cheated;
            item.m_equipped=false;item.m_gridPos=position;
            plan.staged.Add(item);remaining-=item.m_stack;
        }
    }

    /// <summary>
    /// Throws when ObjectDB is absent or the prefab has no ItemDrop component.
    /// </summary>
    private static ItemDrop Registered(string prefab)
    {
        ItemDrop drop=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>():null;
        if(!drop)throw new InvalidOperationException("Item unavailable: "+prefab);
        return drop;
    }
    private static void Validate(VendorItem item){VendorLedger.ValidateItem(item);Registered(item.prefab);}

    /// <summary>
    /// Compares every captured field except amount, grid position and equipped state. Durability
    /// uses Equals, so two NaN values count as equal.
    /// </summary>
    internal static bool Same(VendorItem a,VendorItem b)
        =>a.prefab==b.prefab&&a.quality==b.quality&&a.durability.Equals(b.durability)&&a.variant==b.variant&&a.crafterId==b.crafterId&&
          (a.crafterName??"")==(b.crafterName??"")&&a.worldLevel==b.worldLevel&&a.pickedUp==b.pickedUp&&a.cheated==b.cheated&&DataEqual(a.customData,b.customData);
    /// <summary>
    /// Null and empty dictionaries count as equal because both have zero entries.
    /// </summary>
    private static bool DataEqual(Dictionary<string,string> a,Dictionary<string,string> b)
        =>(a?.Count??0)==(b?.Count??0)&&(a==null||a.All(x=>b.TryGetValue(x.Key,out string y)&&y==x.Value));

    internal static string Fingerprint(Inventory inventory)
    {
        // Sorting items by row then column, and keys in ordinal order, gives equal inventories the
        // same JSON regardless of list order.
        List<VendorItem> items=inventory.GetAllItems().Select(x=>Capture(x)).OrderBy(x=>x.gridY).ThenBy(x=>x.gridX).ToList();
        foreach(var item in items)item.customData=item.customData.OrderBy(x=>x.Key,StringComparer.Ordinal).ToDictionary(x=>x.Key,x=>x.Value);
        return Digest(Transport.Json(items,false));
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text; null hashes like an empty string.
    /// </summary>
    internal static string Digest(string text){using SHA256 sha=SHA256.Create();return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text??""))).Replace("-","").ToLowerInvariant();}
}
