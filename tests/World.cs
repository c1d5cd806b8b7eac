using System;
using System.IO;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using MutantEndermanV81;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the plug-in as BepInEx does, in a fresh stand-in scene with its own config folder,
    /// and keeps what it writes to the console.
    /// </summary>
    internal static class World
    {
        internal static StringWriter Output;
        internal static string ConfigDir;
        internal static string Cfg => Path.Combine(ConfigDir, "community.mutantenderman.v81.cfg");
        internal static string PluginDir => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        internal static string Log => Output.ToString();

        /// <summary>Awake in a new config folder holding the given .cfg text (none when null).</summary>
        internal static void Start(string cfg = null)
        {
            ConfigDir = Directory.CreateTempSubdirectory("mend").FullName;
            if (cfg != null) File.WriteAllText(Cfg, cfg);
            Awake();
        }

        /// <summary>Awake again in the same config folder, in a fresh scene.</summary>
        internal static void Awake()
        {
            Host.Reset();
            UnityEngine.Random.InitState(7);
            Console.SetOut(Output = new StringWriter());
            Paths.ConfigPath = ConfigDir;
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>Awake with Detailed Logs and the settings given, then the enemy spawned from the pools with the players 30 m away in its sight.</summary>
        internal static (Moon moon, MutantEndermanAI enemy) Hunt(string settings = "", int players = 1)
        {
            Start("[Debug]\nDetailed Logs = true\n" + settings);
            Moon moon = Moon.Land("Experimentation", players);
            var enemy = (MutantEndermanAI)moon.SpawnFromPools();
            moon.PlacePlayersNear(enemy.transform.position);
            return (moon, enemy);
        }

        /// <summary>Steps frames until the condition holds, for the seconds given at most.</summary>
        internal static bool RunUntil(Func<bool> condition, float seconds)
        {
            for (int frames = (int)(seconds / Host.FrameTime); frames > 0; frames--)
            {
                if (condition()) return true;
                Host.Step();
            }
            return condition();
        }

        internal static bool Logged(string text, float seconds) => RunUntil(() => Log.Contains(text), seconds);

        internal static int Count(string text)
        {
            int count = 0;
            for (int at = Log.IndexOf(text); at >= 0; at = Log.IndexOf(text, at + 1)) count++;
            return count;
        }

        /// <summary>A grab of the local player and its end; false when either does not come in time.</summary>
        internal static bool Captured(PlayerControllerB player, float seconds) =>
            RunUntil(() => player.inSpecialInteractAnimation, seconds) && RunUntil(() => !player.inSpecialInteractAnimation, 62f);

        /// <summary>Forgets the loaded model, so the next Load reads the file again.</summary>
        internal static void ForgetModel() =>
            typeof(EndermanRuntimeVisual).GetField("nodes", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }
}
