/*
 * Loads the plug-in by adding its component to a fresh object while Host.Logged captures the
 * console, then checks what REPOLib's Valuables and Enemies registries hold and what was logged.
 * The second test rewrites the bundle file beside the test assembly to drop one name, and puts the
 * full text back in a finally block.
 */
using System.IO;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace ZenmeTia.Tests;

public class PluginTests
{
    /// <summary>
    /// Order matters: Assert.Equal compares this sequence with the registry in the order the
    /// enemies were registered.
    /// </summary>
    private static readonly string[] EnemyNames =
    {
        "EnemyContent2Destroyer", "EnemyContent2Gusher", "EnemyContent2LostDroid", "EnemyContent2Roaster",
        "EnemyContent3LostDroid", "EnemyContent4Gusher", "EnemyContentDestroyer", "EnemyContentGusher",
        "EnemyContentLostDroid", "EnemyContentRoaster", "EnemyContentShotgunner", "EnemyContentVoodoo",
    };

    /// <summary>Loads the plug-in as BepInEx does and returns what it logged.</summary>
    private static string Load()
    {
        // Only the enemy registry is emptied, so its count and order checks see just this load;
        // valuables carry over between tests, hence Last below.
        Enemies.RegisteredEnemies.Clear();
        return Host.Logged(() => new GameObject("ZenmeTia").AddComponent<global::ZenmeTia.ZenmeTia>());
    }

    [Fact]
    public void LoadRegistersTheDollIntoTwoPoolsAndTheTwelveEnemies()
    {
        Host.NewLevel();
        var log = Load();

        var doll = Valuables.RegisteredValuables.Last(v => v.PrefabName == "SmallVoodooDoll");
        Assert.Equal(new[] { "Valuables - Wizard", "Valuables - Manor" }, doll.Pools);
        Assert.Equal(EnemyNames, Enemies.RegisteredEnemies.Select(e => e.name));
        Assert.All(EnemyNames, name => Assert.Contains($"Loaded {name}", log));
        Assert.Contains("at least be respectful", log);
    }

    [Fact]
    public void ANameTheBundleLacksReachesRegisterEnemyAsNull()
    {
        Host.NewLevel();
        var bundle = Path.Combine(Path.GetDirectoryName(typeof(global::ZenmeTia.ZenmeTia).Assembly.Location)!, "zenmetia_enemyprefabs");
        var full = File.ReadAllText(bundle);
        // Matches only the exact line for this name with its newline, so EnemyContent2Gusher and
        // EnemyContent4Gusher stay in the file.
        File.WriteAllText(bundle, full.Replace("EnemyContentGusher\n", ""));
        try
        {
            var log = Load();

            Assert.DoesNotContain(Enemies.RegisteredEnemies, e => e.name == "EnemyContentGusher");
            Assert.Equal(11, Enemies.RegisteredEnemies.Count);
            Assert.Contains("EnemyContent is null", log);
            // Both messages are expected, so the load line is still logged for the missing name
            // alongside the null report.
            Assert.Contains("Loaded EnemyContentGusher", log);
        }
        finally
        {
            File.WriteAllText(bundle, full);
        }
    }
}
