/*
 * Plays player actions against one hunting enemy and checks its reactions through log lines, agent
 * speed, position and player state. Each test gets a moon and an enemy from World.Hunt, optionally
 * with config text, then moves simulated time forward with Host.Run, World.RunUntil, World.Logged
 * or World.Captured before asserting. The time limits passed to those calls cap how long each
 * reaction may take.
 */
using System.Linq;
using GameNetcodeStuff;
using MutantEndermanV81;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PlayerActionTests
    {
        [Fact]
        public void AHitMakesItRoarInPlaceThenHuntTheAttackerWhoSurvivesOneMoreTeleport()
        {
            // A short grab hold and a zero hunt cooldown let both captures fit in the time allowed
            // below.
            var (moon, enemy) = World.Hunt("[Grab]\nHold Duration = 0.5\n[Teleport]\nCooldown Between Hunts = 0\n");
            PlayerControllerB player = moon.Players[0];
            Host.Run(0.5f);
            enemy.HitEnemy(1, player);
            Assert.Contains("heard MutantEnderman_hit", World.Log);
            Assert.Contains("heard MutantEnderman_scream", World.Log);
            // The roar must keep it fixed in place while it turns toward the attacker.
            Vector3 at = enemy.transform.position;
            Host.Run(4.4f);
            Assert.True(at == enemy.transform.position);
            Vector3 toPlayer = player.transform.position - at;
            // The height difference is dropped, so only the horizontal facing is compared; a dot
            // product above 0.99 is within about 8 degrees.
            toPlayer.y = 0f;
            Assert.True(Vector3.Dot(enemy.transform.forward, toPlayer.normalized) > 0.99f);
            Assert.Contains("Anger started by physical attack player=0", World.Log);
            Host.Run(0.2f);
            // Once the roar ends it chases at 7.5.
            Assert.Equal(7.5f, enemy.agent.speed);
            // The first capture teleports the attacker alive and counts toward both the overall
            // and the after-attack limit; the second passes the after-attack limit and strangles.
            Assert.True(World.Captured(player, 10f));
            Assert.Contains("total=1/4, after attack=1/1", World.Log);
            Assert.False(player.isPlayerDead);
            Assert.True(World.Captured(player, 30f));
            Assert.Equal(CauseOfDeath.Strangulation, player.causeOfDeath);
            Assert.Contains("reason=retaliation limit", World.Log);
        }

        [Fact]
        public void AHitDuringAGrabReleasesTheVictimStrikesTheAttackerTwiceAndRestsTwiceAsLong()
        {
            var (moon, enemy) = World.Hunt(players: 2);
            PlayerControllerB attacker = moon.Players[0];
            // The attacker is moved 6 m away, so the enemy grabs player 1 instead.
            moon.PlacePlayer(0, attacker.transform.position + new Vector3(0f, 0f, 6f));
            Assert.True(World.Logged("Grabbed player=1", 10f));
            // Hitting mid-grab frees player 1 and turns the enemy on the attacker, whose health
            // must end at 30.
            enemy.HitEnemy(1, attacker);
            Assert.Contains("Grab of player=1 cancelled by attacker=0", World.Log);
            Assert.True(World.Logged("Counterattack completed", 1.5f));
            Assert.Equal(30, attacker.health);
            Assert.Contains("Counterattack flee was successful", World.Log);
            Assert.Contains("Phase 3: roaming for 200s", World.Log);
        }

        [Fact]
        public void StaringIntoItsEyesStartsTheRoarAndAProvokedChaseWithNoStricterLimit()
        {
            var (moon, enemy) = World.Hunt("[Grab]\nHold Duration = 0.5\n");
            PlayerControllerB player = moon.Players[0];
            // The player stands 18 m away and aims the camera at the eye each step until eye
            // contact is logged within 3 seconds.
            moon.PlacePlayer(0, enemy.transform.position + new Vector3(0f, 0f, 18f));
            Transform camera = player.gameplayCamera.transform;
            Assert.True(World.RunUntil(() => { camera.LookAt(enemy.eye.position); return World.Log.Contains("Anger started by eye contact player=0"); }, 3f));
            Host.Run(4.6f);
            Assert.Equal(7.5f, enemy.agent.speed);
            Assert.True(World.Captured(player, 10f));
            // Eye contact is not an attack, so the capture counts only toward the overall limit.
            Assert.Contains("Teleported player=0, total=1/4", World.Log);
            Assert.DoesNotContain("after attack", World.Log);
        }

        [Fact]
        public void StaringFromBeyondEyeContactRangeDoesNotProvokeIt()
        {
            var (moon, enemy) = World.Hunt();
            // The busy player is not targeted, so only eye contact could provoke; at 24 m, 3
            // seconds of staring must not.
            moon.Players[0].inSpecialInteractAnimation = true;
            moon.PlacePlayer(0, enemy.transform.position + new Vector3(0f, 0f, 24f));
            Transform camera = moon.Players[0].gameplayCamera.transform;
            Assert.False(World.RunUntil(() => { camera.LookAt(enemy.eye.position); return World.Log.Contains("eye contact"); }, 3f));
        }

        [Fact]
        public void SeeingItWithin25MetresRaisesFearAtMostEvery45Seconds()
        {
            var (moon, enemy) = World.Hunt();
            PlayerControllerB player = moon.Players[0];
            // Busy in another animation, the player is no target, so it stays in view.
            player.inSpecialInteractAnimation = true;
            // Places the player 10 m in front and aims the camera at head height each step,
            // returning true once fear rises.
            bool Feared()
            {
                moon.PlacePlayer(0, enemy.transform.position + new Vector3(0f, 0f, 10f));
                player.gameplayCamera.transform.LookAt(enemy.transform.position + Vector3.up * 1.75f);
                return player.fearLevel > 0f;
            }
            Assert.True(World.RunUntil(Feared, 0.1f));
            Assert.Equal(1.3f, player.fearLevel);
            // After the reset, 44.5 s must pass without new fear, and fear must return within the
            // next second.
            player.fearLevel = 0f;
            Assert.False(World.RunUntil(Feared, 44.5f));
            Assert.True(World.RunUntil(Feared, 1f));
        }

        [Fact]
        public void TwelveHitsKillItWithTheDeathVisualAndReopenTheSlot()
        {
            var (moon, enemy) = World.Hunt();
            Host.Run(1f);
            // Eleven hits leave it alive and the twelfth kills, matching the health of 12.
            for (int i = 0; i < 11; i++) enemy.HitEnemy(1, moon.Players[0]);
            Assert.False(enemy.isEnemyDead);
            enemy.HitEnemy(1, moon.Players[0]);
            Assert.True(enemy.isEnemyDead);
            Assert.Contains("heard MutantEnderman_death", World.Log);
            Assert.Contains("Slot reopened", World.Log);
            // Exactly one death visual copy is left after the kill.
            EndermanDeathVisualFinale copy = Assert.Single(Resources.FindObjectsOfTypeAll<EndermanDeathVisualFinale>());
            Transform body = copy.GetComponentsInChildren<Transform>().Single(t => t.name == "Body");
            MeshRenderer renderer = copy.GetComponentInChildren<MeshRenderer>();
            // The body must sink below -0.4 within 2.8 s, and the purple effect must fire within
            // the next 0.1 s.
            Host.Run(2.8f);
            Assert.True(body.localPosition.y < -0.4f);
            Assert.DoesNotContain("Death purple VFX", World.Log);
            Host.Run(0.1f);
            Assert.Contains("Death purple VFX emitted", World.Log);
            Assert.True(renderer.enabled);
            // The renderer is hidden within half a second of the effect, and the copy is destroyed
            // 0.6 s later; Unity's == reports a destroyed object as null.
            Host.Run(0.5f);
            Assert.False(renderer.enabled);
            Host.Run(0.6f);
            Assert.True(copy == null);
            // With the slot reopened, a new enemy spawns from the pools alive.
            EnemyAI next = moon.SpawnFromPools();
            Host.Step();
            Assert.False(next.isEnemyDead);
        }

        [Fact]
        public void HealthIsAtLeastOne()
        {
            // Health 0 is raised to 1, so a single hit kills.
            var (moon, enemy) = World.Hunt("[AI]\nHealth = 0\n");
            Host.Step();
            enemy.HitEnemy(1, moon.Players[0]);
            Assert.True(enemy.isEnemyDead);
        }
    }
}
