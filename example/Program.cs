// Starts the plug-in as BepInEx and the game would, in the stand-in host: loads Plugin, lands on the
// moon named with the players asked for, spawns the enemy from its pools and reads commands:
// wait S | look | away | hit P | move P x y z | ship
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using MutantEndermanV81;
using StandIn;
using UnityEngine;

string moonName = args.Length > 0 ? args[0] : "Experimentation";
int playerCount = args.Length > 1 ? int.Parse(args[1]) : 1;
// Has to run before Plugin is created, because BaseUnityPlugin's constructor joins this folder
// with the plug-in's GUID to find its .cfg file, so the config lands in BepInEx/config under the
// working directory.
Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Moon moon = Moon.Land(moonName, playerCount);
Console.WriteLine("Landed on " + moon.Name + (moon.IsVanilla ? " (vanilla)" : " (modded)") + " with " + playerCount + " player(s).");
foreach (var entry in moon.InsidePool) Console.WriteLine("Indoor pool: " + entry.Key.enemyName + " weight " + entry.Value);
foreach (var entry in moon.OutsidePool) Console.WriteLine("Outdoor pool: " + entry.Key.enemyName + " weight " + entry.Value);
// Gives null when the enemy is in neither pool; every later use of enemy goes through a
// Unity-style truth test, so commands still run and Status shows "enemy gone".
EnemyAI enemy = moon.SpawnFromPools();
if (enemy != null) moon.PlacePlayersNear(enemy.transform.position);
else Console.WriteLine("Nothing spawned: the enemy is in neither pool of this moon.");
// While set, every frame of a wait re-aims player 0's camera before the frame is stepped, so a
// look holds for the whole wait until away clears it.
bool looking = false;
Status();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0) continue;
    try
    {
        switch (word[0])
        {
            case "wait":
                // Seconds become whole frames: wait 1.5 gives 1.5 / 0.02 = 75 Host.Step calls, and
                // a count that rounds to zero or below runs none.
                for (int frames = (int)Math.Round(Number(word[1]) / Host.FrameTime); frames > 0; frames--)
                {
                    if (looking) Look();
                    Host.Step();
                }
                break;
            case "look": looking = true; Look(); break;
            case "away": looking = false; break;
            // Hits with force 1 as player P and with the hit sound; skipped once the enemy is null
            // or destroyed.
            case "hit": if (enemy) enemy.HitEnemy(1, moon.Players[int.Parse(word[1])], true); break;
            case "move": moon.PlacePlayer(int.Parse(word[1]), new Vector3(Number(word[2]), Number(word[3]), Number(word[4]))); break;
            case "ship": moon.Round.inShipPhase = true; break;
            default: Console.WriteLine("Commands: wait S | look | away | hit P | move P x y z | ship"); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine("Bad command: " + line); }
    // Printed after every non-empty line, bad commands included.
    Status();
}

// Invariant culture, so a dot is the decimal separator whatever the machine's locale.
static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

// Keeps player 0's camera on the enemy's eyes.
void Look()
{
    if (enemy && enemy.eye) moon.Players[0].gameplayCamera.transform.LookAt(enemy.eye.position);
}

void Status()
{
    string state = !enemy ? "enemy gone" : "enemy " + enemy.transform.position + (Moon.IsInFacility(enemy.transform.position) ? " facility" : " exterior")
        + " target " + (enemy.targetPlayer ? enemy.targetPlayer.name : "none") + " hp " + enemy.enemyHP + (enemy.isEnemyDead ? " dead" : " alive");
    // Time.time grows by 0.02 with each Host.Step, so after wait 1 the shown t has risen by 1.00.
    Console.WriteLine("[Status t=" + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + "] " + state + " | "
        + string.Join(" | ", moon.Players.Select(p => p.name + " " + p.transform.position + " health " + p.health + (p.isPlayerDead ? " dead" : " alive"))));
}
