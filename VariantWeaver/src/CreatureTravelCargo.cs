/*
 * Decides whether the inventories a creature carries may travel, and also provides a scope that
 * sets an optional mod's static portal flag for a journey. The creature overload gathers
 * inventories from child containers and from every Inventory-typed field on the creature's
 * behaviours, then passes them to the list overload. The list overload adds saddlebag data loaded
 * from the ZDO and, when rule bit 2 is set, walks all inventories and any nested backpack
 * inventories breadth-first, rejecting restricted items. An exception in either overload makes the
 * answer false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
  internal static class CreatureTravelCargo
  {
    const string HorseBagKey = "rae_saddlebags";

    internal static bool Allowed(Character creature, ZDO zdo, int rules, ServerPolicy policy, out List<Inventory> captured)
    {
      // Assigned before the try so the out list exists even when the check fails.
      captured = new List<Inventory>();
      try {
        if (creature) {
          foreach (var container in creature.GetComponentsInChildren<Container>(true)) {
            // A container someone is using refuses travel outright.
            if (container.IsInUse()) return false;
            Add(captured, container.GetInventory() ?? throw new InvalidOperationException("Companion storage is not ready."));
          }
          foreach (var behaviour in creature.GetComponentsInChildren<MonoBehaviour>(true)) {
            if (!behaviour) continue;
            // Walks each behaviour's class chain up to MonoBehaviour with declared-only fields, so
            // private fields on base classes are found too; a null field value refuses travel.
            for (var type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
              foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (field.FieldType == typeof(Inventory))
                  Add(captured, field.GetValue(behaviour) as Inventory ?? throw new InvalidOperationException("Companion inventory is not ready."));
          }
        }
        return Allowed(captured, zdo, rules, policy);
      } catch (Exception) {
        return false;
      }
    }

    internal static bool Allowed(IEnumerable<Inventory> captured, ZDO zdo, int rules, ServerPolicy policy)
    {
      try {
        var roots = captured.Distinct().ToList();
        string bags = zdo.GetString(HorseBagKey, "");
        if (bags != "") {
          // Data longer than 24 × 1024 × 1024 characters is refused before any parsing.
          if (bags.Length > 24 * 1024 * 1024) return false;
          var header = new ZPackage(bags);
          // When the first int is at least 108 the item count follows as an unsigned short,
          // otherwise as the next int; counts outside 0..4096 refuse.
          int count = header.ReadInt() >= 108 ? header.ReadUShort() : header.ReadInt();
          if (count < 0 || count > 4096) return false;
          // The data is loaded into a scratch 64 by 64 inventory, and a loaded item count that
          // differs from the header's refuses travel.
          var bag = new Inventory("WeaverEditor saddlebag check", null, 64, 64);
          bag.Load(new ZPackage(bags));
          if (bag.GetAllItems().Count != count) return false;
          roots.Add(bag);
        }
        // Without bit 2, the saddlebag load check is the only test.
        if ((rules & 2) == 0) return true;
        var blocked = RestrictedTravelItems.ParsePrefabs(policy?.BlockedTravelItems);
        var allowed = RestrictedTravelItems.ParsePrefabs(policy?.AllowedTravelItems);
        var inventories = new HashSet<Inventory>();
        var pending = new Queue<Inventory>(roots);
        var api = Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.backpacks") ? OptionalIntegration.FindType("Backpacks.API") : null;
        var nested = api?.GetMethod("GetAllBackpackInventories", new[] { typeof(Inventory) });
        // When the backpack mod is loaded but its method cannot be found, travel is refused
        // instead of skipping nested inventories.
        if (Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.backpacks") && nested == null) return false;
        while (pending.Count > 0) {
          var inventory = pending.Dequeue();
          if (inventory == null) return false;
          // The visited set stops cycles, and more than 64 distinct inventories refuses travel.
          if (!inventories.Add(inventory)) continue;
          if (inventories.Count > 64) return false;
          foreach (var item in inventory.GetAllItems()) {
            // An item without shared data refuses travel.
            if (item?.m_shared == null) return false;
            if (RestrictedTravelItems.IsRestricted(item.m_dropPrefab ? item.m_dropPrefab.name : "",
              item.m_shared.m_teleportable, item.m_shared.m_toolTier, blocked, allowed)) return false;
          }
          if (nested != null) {
            // A result that is not a sequence of inventories refuses travel.
            if (!(nested.Invoke(null, new object[] { inventory }) is IEnumerable<Inventory> children)) return false;
            foreach (var child in children) pending.Enqueue(child);
          }
        }
        // The final policy check sees every inventory visited, nested ones included.
        return TravelRestrictions.CargoInventoriesAllowTravel(inventories, policy);
      } catch (Exception) {
        return false;
      }
    }

    static void Add(List<Inventory> inventories, Inventory inventory)
    {
      if (inventory != null && !inventories.Contains(inventory)) inventories.Add(inventory);
    }
  }

  /// <summary>
  /// Sets an optional mod's static flag to true while the scope lives and restores its earlier
  /// value on dispose; if the mod's type is absent it does nothing.
  /// </summary>
  internal sealed class CreatureTravelPortalScope : IDisposable
  {
    readonly FieldInfo nativeTransition;
    readonly bool previous;

    internal CreatureTravelPortalScope()
    {
      var state = OptionalIntegration.FindType("TeleportCreatures.PortalTransitionState");
      if (state == null) {
        // The mod being loaded without the expected type throws, so the journey does not go ahead
        // unseparated.
        if (Chainloader.PluginInfos.ContainsKey("odinplus.TeleportCreatures"))
          throw new InvalidOperationException(
            "TeleportCreatures travel integration is unavailable. Update or remove that optional mod.");
        return;
      }
      nativeTransition = state.GetField("_nativePortalTransition", BindingFlags.NonPublic | BindingFlags.Static);
      if (nativeTransition == null || nativeTransition.FieldType != typeof(bool))
        throw new InvalidOperationException(
          "TeleportCreatures could not separate this journey from a regular portal.");
      previous = (bool)nativeTransition.GetValue(null);
      nativeTransition.SetValue(null, true);
    }

    public void Dispose()
    {
      nativeTransition?.SetValue(null, previous);
    }
  }
}
