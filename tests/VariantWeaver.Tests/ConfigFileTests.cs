/*
 * Checks that a running host notices an edited config file and reloads the creature limit. The
 * value written is 5000, but the test expects 1000, so the reloaded limit is held to that ceiling.
 */
using System.IO;
using Xunit;

namespace VariantWeaver.Tests
{
    [Collection("host")]
    public class ConfigFileTests
    {
        [Fact]
        public void PluginReloadsItsConfigFileWhenChangedOnDisk()
        {
            using var host = GameHost.Host.Start(null, _ => { });
            string path = host.Plugin.Config.ConfigFilePath;
            Assert.True(File.Exists(path));
            Assert.Equal(200, host.Plugin.CreatureLimit);
            File.WriteAllText(path, File.ReadAllText(path).Replace("Active creature limit = 200", "Active creature limit = 5000"));
            // Pushing the write time ahead makes the edited file's timestamp differ from its
            // earlier one.
            File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow.AddSeconds(5));
            // Running 100 frames gives the host time to notice the change before the assertion.
            host.Frames(100);
            Assert.Equal(1000, host.Plugin.CreatureLimit);
        }
    }
}
