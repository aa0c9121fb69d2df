/*
 * Reads and writes a coin balance kept by an optional currency mod through reflection. Available
 * looks up the mod's methods once, on the first call that finds the mod loaded, and is true only
 * when both the getter and setter exist and a local player is present. Balance clamps negative
 * readings to zero, while SetBalance refuses negative values and then refreshes the mod's display.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace VariantWeaver
{
  static class CurrencyPocketBridge
  {
    static MethodInfo get, set, refresh;
    static bool resolved;

    public static bool Available
    {
      get {
        if (!Chainloader.PluginInfos.TryGetValue("Azumatt.CurrencyPocket", out var info) || !info.Instance)
          return false;
        // Lookup happens once; if methods are missing the warning is logged only then, and later
        // calls keep returning false.
        if (!resolved) {
          resolved = true;
          var assembly = info.Instance.GetType().Assembly;
          var misc = assembly.GetType("CurrencyPocket.MiscFunctions");
          get = misc?.GetMethod("GetPlayerCoinsFromCustomData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
          set = misc?.GetMethod("UpdatePlayerCustomData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(int), typeof(Player) }, null);
          refresh = assembly.GetType("CurrencyPocket.CurrencyPocket")?.GetMethod("UpdatePocketUI", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
          if (get == null || set == null) Plugin.Instance?.LogWarning("CurrencyPocket balance API is unavailable; only physical inventory coins can be used.");
        }
        return get != null && set != null && Player.m_localPlayer;
      }
    }

    public static int Balance() => Available ? Math.Max(0, (int)get.Invoke(null, null)) : 0;

    public static void SetBalance(int value)
    {
      if (!Available) throw new InvalidOperationException("CurrencyPocket is unavailable.");
      if (value < 0) throw new InvalidOperationException("Insufficient wallet coins.");
      set.Invoke(null, new object[] { value, Player.m_localPlayer });
      // A failed display refresh is only logged, since the balance has already been written.
      try { refresh?.Invoke(null, null); }
      catch (Exception exception) { Plugin.Instance?.LogWarning("CurrencyPocket display refresh: " + exception.GetBaseException().Message); }
    }
  }
}
