// The round's part of the stand-in host (the game's level and round manager): lands on a plain moon
// with a facility floor at y -200 and an exterior floor at y 0, AI nodes on each and the ship door
// outside, places the players, and spawns enemies from the moon's pools as the round manager does.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public sealed class Moon
    {
        public static readonly string[] VanillaMoons = { "Experimentation", "Assurance", "Vow", "Offense", "March", "Rend", "Dine", "Titan" };
        public const float FacilityY = -200f, FloorSize = 320f, NodeSpacing = 20f;
        public const int PlayerSlots = 4;

        public readonly string Name;
        public readonly bool IsVanilla;
        public readonly StartOfRound Round;
        /// <summary>The players who play, from slot 0 (the host's local player) on.</summary>
        public readonly PlayerControllerB[] Players;
        public readonly List<KeyValuePair<EnemyType, int>> InsidePool = new List<KeyValuePair<EnemyType, int>>();
        public readonly List<KeyValuePair<EnemyType, int>> OutsidePool = new List<KeyValuePair<EnemyType, int>>();
        readonly System.Random _random;

        /// <summary>Lands on the moon named (a name not in VanillaMoons is a modded moon) with the players asked for.</summary>
        public static Moon Land(string name = "Experimentation", int players = 1, int seed = 1000) => new Moon(name, players, seed);

        Moon(string name, int playerCount, int seed)
        {
            int level = Array.FindIndex(VanillaMoons, m => m.Equals(name, StringComparison.OrdinalIgnoreCase));
            Name = name;
            IsVanilla = level >= 0;
            _random = new System.Random(seed);
            MakeFloor("FacilityFloor", FacilityY, "Room", "AINode");
            MakeFloor("ExteriorFloor", 0f, "Terrain", "OutsideAINode");
            var door = new GameObject("ShipDoor");
            door.transform.position = new Vector3(0f, 0f, -120f);

            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            StartOfRound.Instance = Round;
            Round.randomMapSeed = seed;
            Round.currentLevelID = IsVanilla ? level : VanillaMoons.Length;
            Round.shipHasLanded = true;
            Round.outsideShipSpawnPosition = door.transform;
            // The game keeps every player slot; the ones nobody plays are not controlled.
            Round.allPlayerScripts = new PlayerControllerB[Math.Max(PlayerSlots, playerCount)];
            for (int i = 0; i < Round.allPlayerScripts.Length; i++)
            {
                var body = new GameObject("Player " + i) { tag = "Player", layer = LayerMask.NameToLayer("Player") };
                PlayerControllerB player = Round.allPlayerScripts[i] = body.AddComponent<PlayerControllerB>();
                player.playerClientId = player.actualClientId = (ulong)i;
                player.isPlayerControlled = i < playerCount;
                var camera = new GameObject("Camera");
                camera.transform.SetParent(body.transform, false);
                camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                player.gameplayCamera = camera.AddComponent<Camera>();
                body.transform.position = new Vector3(i * 2f, FacilityY, -100f);
                player.isInsideFactory = true;
            }
            Players = Round.allPlayerScripts.Take(playerCount).ToArray();
            GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            GameNetworkManager.Instance.localPlayerController = playerCount > 0 ? Players[0] : null;

            foreach (Enemies.SpawnableEnemy registered in Enemies.spawnableEnemies)
            {
                int rarity = registered.RarityOn(Name, IsVanilla);
                if (rarity <= 0) continue;
                if (registered.spawnType == Enemies.SpawnType.Default) InsidePool.Add(new KeyValuePair<EnemyType, int>(registered.enemy, rarity));
                else if (registered.spawnType == Enemies.SpawnType.Outside) OutsidePool.Add(new KeyValuePair<EnemyType, int>(registered.enemy, rarity));
            }
        }

        static void MakeFloor(string name, float height, string layer, string nodeTag)
        {
            var floor = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            floor.transform.position = new Vector3(0f, height - 1f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(FloorSize, 2f, FloorSize);
            NavMesh.AddRectangle(new Vector3(0f, height, 0f), FloorSize, FloorSize);
            float edge = FloorSize / 2f - NodeSpacing;
            for (float x = -edge; x <= edge; x += NodeSpacing)
                for (float z = -edge; z <= edge; z += NodeSpacing)
                {
                    var node = new GameObject(nodeTag) { tag = nodeTag };
                    node.transform.position = new Vector3(x, height, z);
                }
        }

        public static bool IsInFacility(Vector3 point) => point.y < FacilityY / 2f;

        /// <summary>Puts a player there, inside the facility when the point is on the facility floor.</summary>
        public void PlacePlayer(int index, Vector3 position)
        {
            Players[index].transform.position = position;
            Players[index].isInsideFactory = IsInFacility(position);
        }

        /// <summary>Stands the players in a row 30 m in front of the point (+z), facing away from it.</summary>
        public void PlacePlayersNear(Vector3 point)
        {
            for (int i = 0; i < Players.Length; i++) PlacePlayer(i, point + new Vector3(i * 2f - Players.Length + 1f, 0f, 30f));
        }

        public GameObject AddWall(Vector3 center, Vector3 size)
        {
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Room") };
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        /// <summary>
        /// Spawns from the pools as the round manager does: in the facility when the indoor pool
        /// has an enemy, else outside, by weight, at a random AI node; none once MaxCount is reached.
        /// </summary>
        public EnemyAI SpawnFromPools()
        {
            foreach (bool inside in new[] { true, false })
            {
                List<KeyValuePair<EnemyType, int>> pool = inside ? InsidePool : OutsidePool;
                if (pool.Count == 0) continue;
                int roll = _random.Next(pool.Sum(p => p.Value));
                EnemyType type = pool.First(p => (roll -= p.Value) < 0).Key;
                if (type.numberSpawned >= type.MaxCount) return null;
                GameObject[] nodes = GameObject.FindGameObjectsWithTag(inside ? "AINode" : "OutsideAINode")
                    .Where(n => Math.Abs(n.transform.position.x) <= 100f && Math.Abs(n.transform.position.z) <= 100f).ToArray();
                return Spawn(type, nodes[_random.Next(nodes.Length)].transform.position);
            }
            return null;
        }

        /// <summary>Spawns the type there whatever its count, as a manual spawn does.</summary>
        public EnemyAI Spawn(EnemyType type, Vector3 position)
        {
            GameObject enemy = Object.Instantiate(type.enemyPrefab, position, Quaternion.identity);
            enemy.SetActive(true);
            EnemyAI ai = enemy.GetComponent<EnemyAI>();
            ai.isOutside = !IsInFacility(position);
            type.numberSpawned++;
            enemy.GetComponent<NetworkObject>().Spawn(true);
            Console.WriteLine("[Round] spawned " + type.enemyName + (ai.isOutside ? " outside" : " in the facility") + " at " + position);
            return ai;
        }
    }
}
