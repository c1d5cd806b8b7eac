/*
 * Plays whole hunts on a landed moon set up by World.Hunt and checks the single-enemy slot, the
 * search, chase blinks, grabs, captures, the lethal capture and the rest phase. Times are host
 * seconds, and most tests pin a timing to a window by asserting once before it and once after.
 */
using System.Linq;
using GameNetcodeStuff;
using MutantEndermanV81;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class EnemyTests
    {
        [Fact]
        public void OnlyOneEnemyLivesAtATimeAndTheSlotReopens()
        {
            var (moon, first) = World.Hunt();
            Host.Step();
            EnemyType type = first.enemyType;
            EnemyAI second = moon.Spawn(type, first.transform.position + new Vector3(10f, 0f, 0f));
            Host.Step();
            // This uses == rather than Assert.Null because the extra enemy is killed and
            // despawned, which does not make the C# reference itself null.
            Assert.True(second == null);
            Assert.Contains("Extra Mutant Enderman spawn suppressed", World.Log);
            Assert.Contains("killed and despawned", World.Log);
            Assert.Null(moon.SpawnFromPools());
            first.KillEnemy();
            Assert.Contains("Slot reopened after death/despawn", World.Log);
            EnemyAI third = moon.SpawnFromPools();
            Host.Step();
            Assert.False(third.isEnemyDead);
            // One step in ship phase reopens the slot, so a fourth enemy spawned beside the
            // still-live third is not suppressed.
            moon.Round.inShipPhase = true;
            Host.Step();
            moon.Round.inShipPhase = false;
            EnemyAI fourth = moon.Spawn(type, third.transform.position + new Vector3(10f, 0f, 0f));
            Host.Step();
            Assert.False(fourth.isEnemyDead);
        }

        [Fact]
        public void TheSearchFindsAPlayerInSightButOneBehindWallsOnlyAfter28Seconds()
        {
            var (moon, enemy) = World.Hunt();
            Assert.True(World.RunUntil(() => enemy.targetPlayer != null, 0.5f));
            Assert.Contains("Initial search acquired visible player=0 at 30m", World.Log);

            (moon, enemy) = World.Hunt();
            Vector3 p = moon.Players[0].transform.position;
            // Four walls 7 m wide, 6 m tall and 0.5 m thick, centred 3 m up and 3 m out on each
            // side, box the player in from the ground to 6 m.
            moon.AddWall(p + new Vector3(0f, 3f, -3f), new Vector3(7f, 6f, 0.5f));
            moon.AddWall(p + new Vector3(0f, 3f, 3f), new Vector3(7f, 6f, 0.5f));
            moon.AddWall(p + new Vector3(-3f, 3f, 0f), new Vector3(0.5f, 6f, 7f));
            moon.AddWall(p + new Vector3(3f, 3f, 0f), new Vector3(0.5f, 6f, 7f));
            // The player is not found in 27.5 s but is found in the next 1 s, so the walled-in
            // player is located only near the 28 s mark.
            Assert.False(World.RunUntil(() => enemy.targetPlayer != null, 27.5f));
            Assert.True(World.RunUntil(() => enemy.targetPlayer != null, 1f));
            Assert.Contains("Extended search heard/located player=0", World.Log);
        }

        [Fact]
        public void ItChasesAtStalkSpeedAndBlinksCloseFromAfar()
        {
            var (moon, enemy) = World.Hunt("[Teleport]\nChase Blink Chain Chance = 0\n");
            Host.Run(0.5f);
            // The chase runs the agent at speed 5, and the direct blink lands 3.3 to 6.7 m from
            // the player within 1.5 s more.
            Assert.Equal(5f, enemy.agent.speed);
            Assert.True(World.Logged("Direct chase blink landed", 1.5f));
            Assert.InRange(Vector3.Distance(enemy.transform.position, moon.Players[0].transform.position), 3.3f, 6.7f);

            (moon, enemy) = World.Hunt("[Teleport]\nChase Blink Chain Chance = 1\n");
            Assert.True(World.Logged("Started short-blink chain toward player=0", 1.5f));
            Assert.True(World.Logged("Short blink reached", 1f));
        }

        [Fact]
        public void ACloseTargetIsWalkedToWithoutBlinks()
        {
            var (moon, enemy) = World.Hunt();
            moon.PlacePlayer(0, enemy.transform.position + new Vector3(0f, 0f, 12f));
            Assert.True(World.RunUntil(() => moon.Players[0].inSpecialInteractAnimation, 4f));
            // The check is case-sensitive, so it rules out both the direct and the short-blink log
            // lines.
            Assert.DoesNotContain("blink", World.Log);
        }

        [Fact]
        public void ATargetPastFollowRangeIsDroppedForTheNextPlayer()
        {
            var (moon, enemy) = World.Hunt(players: 2);
            Assert.True(World.RunUntil(() => enemy.targetPlayer != null, 0.5f));
            // 1 - found names the other player, which holds only with two players. Moving the
            // found one 100 m away must switch the target to the other within 5 s.
            int found = System.Array.IndexOf(moon.Players, enemy.targetPlayer), next = 1 - found;
            moon.PlacePlayer(found, moon.Players[found].transform.position + new Vector3(0f, 0f, 100f));
            Assert.True(World.RunUntil(() => enemy.targetPlayer == moon.Players[next], 5f));
            Assert.Contains("Next target player index=" + next + " (shuffled order)", World.Log);
        }

        [Fact]
        public void AGrabFreezesAndLiftsTheLocalPlayerForTheHoldDuration()
        {
            var (moon, enemy) = World.Hunt();
            PlayerControllerB player = moon.Players[0];
            Assert.True(World.RunUntil(() => player.inSpecialInteractAnimation, 10f));
            Vector3 ground = player.transform.position;
            Host.Run(1f);
            Vector3 hold = enemy.transform.position + enemy.transform.forward * 1.75f;
            // After 1 s the held player sits 1.75 m in front of the enemy and 0.75 m above where
            // it was grabbed.
            Assert.Equal(ground.y + 0.75f, player.transform.position.y, 2);
            Assert.Equal(hold.x, player.transform.position.x, 2);
            Assert.Equal(hold.z, player.transform.position.z, 2);
            Assert.True(player.disableMoveInput);
            // The player is still held 4.8 s after the grab was seen and released by 5.2 s,
            // bracketing the hold time used when none is configured.
            Host.Run(3.8f);
            Assert.True(player.inSpecialInteractAnimation);
            Host.Run(0.4f);
            Assert.False(player.inSpecialInteractAnimation);
        }

        [Fact]
        public void ACaptureCarriesTheVictimFarFromOthersAndTheEnemyEscapesAlone()
        {
            var (moon, enemy) = World.Hunt(players: 2);
            PlayerControllerB victim = moon.Players[0], other = moon.Players[1];
            Assert.True(World.RunUntil(() => victim.inSpecialInteractAnimation, 10f));
            Vector3 grabbed = victim.transform.position;
            Assert.True(World.RunUntil(() => !victim.inSpecialInteractAnimation, 5.1f));
            // The victim lands 43 to 242 m from the grab point and at least 25 m from the other
            // player, with the enemy brought along to within 1 m.
            Assert.InRange(Vector3.Distance(grabbed, victim.transform.position), 43f, 242f);
            Assert.True(Vector3.Distance(other.transform.position, victim.transform.position) >= 25f);
            Assert.Contains("Teleported player=0, total=1/4", World.Log);
            Assert.True(Vector3.Distance(enemy.transform.position, victim.transform.position) < 1f);
            // The escape comes between 0.6 and 0.8 s after release and leaves the enemy at least
            // 22 m from the victim.
            Host.Run(0.6f);
            Assert.DoesNotContain("escaped alone", World.Log);
            Assert.True(World.Logged("Post-capture Enderman escaped alone", 0.2f));
            Assert.True(Vector3.Distance(enemy.transform.position, victim.transform.position) >= 22f);
        }

        [Fact]
        public void TheCaptureAfterFourTeleportsStrangles()
        {
            // A 0.5 s hold and no cooldown between hunts shorten each capture cycle. After each
            // capture the player is put 10 m in front of the enemy.
            var (moon, enemy) = World.Hunt("[Grab]\nHold Duration = 0.5\n[Teleport]\nCooldown Between Hunts = 0\n");
            PlayerControllerB victim = moon.Players[0];
            for (int capture = 1; capture <= 4; capture++)
            {
                Assert.True(World.Captured(victim, 10f));
                Assert.Contains("total=" + capture + "/4", World.Log);
                Host.Run(1f);
                moon.PlacePlayer(0, enemy.transform.position + new Vector3(0f, 0f, 10f));
            }
            // The fifth capture, after four counted teleports, kills by strangulation.
            Assert.True(World.Captured(victim, 10f));
            Assert.True(victim.isPlayerDead);
            Assert.Equal(CauseOfDeath.Strangulation, victim.causeOfDeath);
            Assert.Contains("Lethal capture player=0, total teleports=4", World.Log);
        }

        [Fact]
        public void WithNoSafeFloorTheVictimIsPutBackAndNothingIsCounted()
        {
            // A 1000 m minimum distance, no cross-zone grabs and an unlanded ship leave no floor
            // to send the victim to.
            var (moon, enemy) = World.Hunt("[Teleport]\nMinimum Distance = 1000\nCross Zone Grab Chance = 0\n");
            moon.Round.shipHasLanded = false;
            PlayerControllerB victim = moon.Players[0];
            Assert.True(World.RunUntil(() => victim.inSpecialInteractAnimation, 10f));
            Vector3 ground = victim.transform.position;
            Assert.True(World.RunUntil(() => !victim.inSpecialInteractAnimation, 5.1f));
            // The victim ends exactly where it was grabbed, and the rest phase that follows lasts
            // only 2 s.
            Assert.True(ground == victim.transform.position);
            Assert.Contains("Player released; counters unchanged", World.Log);
            Assert.Contains("Phase 3: roaming for 2s", World.Log);
            Assert.DoesNotContain("Teleported player", World.Log);
        }

        [Fact]
        public void AfterACaptureItRestsWithSelfTeleportsThenHuntsAgain()
        {
            var (moon, enemy) = World.Hunt("[Teleport]\nCooldown Between Hunts = 40\n");
            Assert.True(World.Captured(moon.Players[0], 10f));
            Assert.Contains("Phase 3: roaming for 40s", World.Log);
            // The 31 s and 36 s waits add up to 67 s, covering the whole 40 s rest, during which
            // the enemy self-teleports and holds no target.
            Assert.True(World.Logged("Phase 3 random self-teleport", 31f));
            Assert.Null(enemy.targetPlayer);
            Assert.True(World.Logged("Phase 3 finished. Selecting next target.", 36f));
            Assert.True(enemy.targetPlayer == moon.Players[0]);
        }
    }
}
