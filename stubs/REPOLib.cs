// Stand-in for REPOLib, the content library: a working registry. A valuable is recorded with its prefab name,
// resource path and pools, and put into Photon's prefab pool under its resource path; an enemy is recorded, and a null
// one refused with an error. Each registration is logged.
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : Object
    {
    }
}

namespace REPOLib.Modules
{
    public class PrefabRef
    {
        public GameObject Prefab;
        public string PrefabName;
        public string ResourcePath;
        public List<string> Pools;
    }

    public static class Valuables
    {
        public static readonly List<PrefabRef> RegisteredValuables = new();

        public static void RegisterValuable(GameObject prefab, List<string> presets)
        {
            var valuable = new PrefabRef { Prefab = prefab, PrefabName = prefab.name, ResourcePath = "Valuables/" + prefab.name, Pools = presets };
            RegisteredValuables.Add(valuable);
            PhotonNetwork.PrefabPool[valuable.ResourcePath] = prefab;
            Debug.Log($"Registered valuable {prefab.name} into {string.Join(", ", presets)}");
        }
    }

    public static class Enemies
    {
        public static readonly List<EnemyContent> RegisteredEnemies = new();

        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            if (enemyContent == null)
            {
                Debug.LogError("Failed to register enemy: EnemyContent is null");
                return;
            }
            RegisteredEnemies.Add(enemyContent);
            Debug.Log($"Registered enemy {enemyContent.name}");
        }
    }
}
