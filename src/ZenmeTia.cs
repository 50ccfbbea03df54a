/*
 * A BepInEx plugin that, on load, opens an asset bundle stored next to the plugin assembly. It
 * registers one doll prefab as a valuable for two valuable lists, then loads each of twelve named
 * EnemyContent assets from the same bundle and registers it through REPOLib.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using REPOLib.Modules;
using UnityEngine;

namespace ZenmeTia;

/// <summary>
/// With a hard dependency, BepInEx does not load this plugin unless REPOLib is present.
/// </summary>
[BepInPlugin("ZenmeTia", "ZenmeTia", "2.0.0")]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class ZenmeTia : BaseUnityPlugin
{
    private void Awake()
    {
        // Read enemy file
        var directory = Path.GetDirectoryName(Info.Location);
        // The bundle file must sit in the same folder as the plugin assembly, under exactly this
        // name.
        var enemyLocation = Path.Combine(directory, "zenmetia_enemyprefabs");
        
        // Create list of enemies
        var enemies = new []
        {
            "EnemyContent2Destroyer",
            "EnemyContent2Gusher",
            "EnemyContent2LostDroid",
            "EnemyContent2Roaster",
            "EnemyContent3LostDroid",
            "EnemyContent4Gusher",
            "EnemyContentDestroyer",
            "EnemyContentGusher",
            "EnemyContentLostDroid",
            "EnemyContentRoaster",
            "EnemyContentShotgunner",
            "EnemyContentVoodoo",
        };
        
        // Creating list of valuables
        var valuableList = new List<string> { "Valuables - Wizard", "Valuables - Manor" };
        
        // Loading assets
        var enemyAssetBundle = AssetBundle.LoadFromFile(enemyLocation);
        // Asset names must match the names inside the bundle exactly.
        var dollPrefab = enemyAssetBundle.LoadAsset<GameObject>("SmallVoodooDoll");
        Valuables.RegisterValuable(dollPrefab, valuableList);
        
        foreach (var e in enemies)
        {
            // Enemies are registered in array order, and each one writes a log line after it is
            // registered.
            Enemies.RegisterEnemy(enemyAssetBundle.LoadAsset<REPOLib.Objects.Sdk.EnemyContent>(e));
            UnityEngine.Debug.Log($"Loaded {e}");
        }
        Debug.Log("Please, if you don't like a mod, at least be respectful about it, do not call someones work 'dogshit' while calling them 'bluddingtons'..");
    }
}
