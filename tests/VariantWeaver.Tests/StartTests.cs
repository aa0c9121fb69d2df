/*
 * Starts a fresh host and checks that the plugin loads without errors. Each patch class whose
 * HarmonyPatch attributes name both a target type and a method must have that method patched under
 * Plugin.Guid. The dashboard must be absent until F8 is pressed. HostCollection only carries the
 * "host" collection definition that the other test classes join.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using VariantWeaver;
using Xunit;

namespace VariantWeaver.Tests
{
    // Tests that start a GameHost share static Unity state, so they run one at a time in this collection.
    [CollectionDefinition("host")]
    public class HostCollection { }

    [Collection("host")]
    public class StartTests
    {
        [Fact]
        public void PluginStartsAppliesEveryPatchAndF8OpensTheMenu()
        {
            using var host = GameHost.Host.Start(null, _ => { });
            Assert.Contains(host.Log, l => l.Contains("WeaverEditor 1.4.1 loaded"));
            Assert.Empty(host.Errors);
            Assert.Same(host.Plugin, Plugin.Instance);
            Assert.True(host.LocalPlayer);

            var missing = new List<string>();
            int named = 0;
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                var infos = type.GetCustomAttributes<HarmonyPatch>(false).Select(a => a.info).ToList();
                // The type, method name and argument types are each taken from the last attribute
                // that sets them, so stacked attributes that each supply one part combine into one
                // target.
                var target = infos.Select(i => i.declaringType).LastOrDefault(t => t != null);
                var name = infos.Select(i => i.methodName).LastOrDefault(n => n != null);
                // Classes that don't name both a type and a method are skipped and not counted in
                // named.
                if (target == null || name == null) continue;
                named++;
                var method = AccessTools.Method(target, name, infos.Select(i => i.argumentTypes).LastOrDefault(a => a != null));
                // Fails the class if the method can't be resolved, or if Harmony lists no owner
                // equal to the plugin's id on it.
                if (method == null || Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.Guid) != true)
                    missing.Add(type.FullName + " -> " + target.Name + "." + name);
            }
            Assert.Empty(missing);
            // A lower bound so a scan that matches almost nothing can't pass with an empty missing
            // list.
            Assert.True(named >= 100, "only " + named + " patch targets found");

            host.Frames(10);
            // Checked before the key press, so the dashboard shown afterwards is shown because of
            // F8.
            Assert.DoesNotContain(host.Screen(), l => l.Contains("[Dashboard]"));
            host.Run("key F8");
            host.Frames(5);
            var screen = host.Screen();
            Assert.Empty(host.Errors);
            Assert.DoesNotContain("error", host.Plugin.Status, System.StringComparison.OrdinalIgnoreCase);
            Assert.Contains(screen, l => l.StartsWith("WeaverEditor"));
            Assert.Contains("[Dashboard]", screen);
        }
    }
}
