// Stand-in for LethalLib (LethalLib.Modules): network prefabs and enemy registration into the
// moons' spawn pools, written from the project's calls.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>An inactive GameObject with a NetworkObject, kept as a prefab.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Levels
    {
        [Flags] public enum LevelTypes { None = 1, Vanilla = 2, Modded = 4, All = Vanilla | Modded }
    }

    public static class Enemies
    {
        public enum SpawnType { Default, Daytime, Outside }

        public sealed class SpawnableEnemy
        {
            public EnemyType enemy;
            public SpawnType spawnType;
            public Dictionary<Levels.LevelTypes, int> levelRarities;
            public Dictionary<string, int> customLevelRarities;

            /// <summary>The weight on a moon: a named moon over its group, vanilla or modded over all; 0 means not there.</summary>
            public int RarityOn(string moon, bool vanilla)
            {
                if (customLevelRarities != null)
                    foreach (var pair in customLevelRarities)
                        if (string.Equals(pair.Key, moon, StringComparison.OrdinalIgnoreCase)) return pair.Value;
                if (levelRarities == null) return 0;
                if (levelRarities.TryGetValue(vanilla ? Levels.LevelTypes.Vanilla : Levels.LevelTypes.Modded, out int rarity)) return rarity;
                return levelRarities.TryGetValue(Levels.LevelTypes.All, out rarity) ? rarity : 0;
            }
        }

        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, SpawnType spawnType, Dictionary<Levels.LevelTypes, int> levelRarities = null, Dictionary<string, int> customLevelRarities = null, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            spawnableEnemies.Add(new SpawnableEnemy { enemy = enemy, spawnType = spawnType, levelRarities = levelRarities, customLevelRarities = customLevelRarities });
        }

        internal static void Clear() => spawnableEnemies.Clear();
    }
}
