/*
 * Drives the game through the StandIn world and host clock to check the enemy's warp effects, idle
 * sounds and runtime animator, using the world log, emitter emittedCount totals and node poses.
 */
using System.Linq;
using MutantEndermanV81;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class EffectsTests
    {
        static ParticleSystem[] Emitters(string name) =>
            Resources.FindObjectsOfTypeAll<ParticleSystem>().Where(p => p.gameObject.name == name).ToArray();

        [Fact]
        public void EachWarpSoundsAndShowsPurpleParticlesAtBothEndsWithABrackenClone()
        {
            // A chain chance of 0 makes the chase a direct blink rather than a short-blink chain,
            // so one warp with two ends is expected.
            World.Start("[Teleport]\nChase Blink Chain Chance = 0\n");
            // A failed Bracken search waits 30 s before the next one.
            Host.Run(31f);
            var bracken = new GameObject("Bracken");
            // The Bracken is deactivated before its emitter is added, so the stub's OnAdded leaves
            // that emitter stopped; it serves only as the template the warp clones.
            bracken.SetActive(false);
            bracken.AddComponent<FlowermanAI>();
            var dust = new GameObject("DeathDust");
            dust.transform.SetParent(bracken.transform);
            dust.AddComponent<ParticleSystem>();
            Moon moon = Moon.Land();
            EnemyAI enemy = moon.SpawnFromPools();
            moon.PlacePlayersNear(enemy.transform.position);
            Assert.True(World.RunUntil(() => World.Log.Contains("heard MutantEnderman_portal"), 2f));
            // Each end of the warp gets one portal sound, a cloned emitter of 28 particles, a
            // fallback emitter of 52 and a spark burst.
            Assert.Equal(2, World.Count("heard MutantEnderman_portal"));
            Assert.Contains("using a PURPLE CLONE of Bracken particle emitter 'DeathDust'", World.Log);
            Assert.Equal(new[] { 28, 28 }, Emitters("MutantEnderman_PurpleBrackenDeathDust").Select(p => p.emittedCount));
            Assert.Equal(new[] { 52, 52 }, Emitters("MutantEnderman_PurpleDustFallback").Select(p => p.emittedCount));
            Assert.Equal(2, Resources.FindObjectsOfTypeAll<EndermanPurpleSparkBurst>().Length);
            // 5.1 s later no cloned emitter remains.
            Host.Run(5.1f);
            Assert.Empty(Emitters("MutantEnderman_PurpleBrackenDeathDust"));
        }

        [Fact]
        public void IdleSoundsComeWhileItIsCalm()
        {
            World.Start();
            Moon moon = Moon.Land();
            moon.SpawnFromPools();
            Assert.True(World.RunUntil(() => World.Log.Contains("heard MutantEnderman_idle"), 24.5f));
        }

        [Fact]
        public void TheRuntimeAnimatorLoopsLocomotionAndReturnsToItAfterAGesture()
        {
            World.Start();
            GameObject visual = EndermanRuntimeVisual.Create(new GameObject("Holder").transform);
            var animator = visual.GetComponent<EndermanRuntimeAnimator>();
            Transform body = visual.GetComponentsInChildren<Transform>().Single(t => t.name == "Body");
            Host.Step();
            animator.Play("Walk");
            Host.Run(0.5f);
            // Equal heights at 0.5 s and 1.5 s show that the walk cycle loops rather than holding
            // its end pose.
            Assert.Equal(0.04f, body.localPosition.y, 3);
            Host.Run(1f);
            Assert.Equal(0.04f, body.localPosition.y, 3);
            // Asking for Walk right after Attack does not cut the gesture short. 0.5 s on, the
            // body is still 0.1 forward, and by 1.1 s it is back at z 0 with the walk's lift.
            animator.Play("Attack");
            animator.Play("Walk");
            Host.Run(0.5f);
            Assert.Equal(0.1f, body.localPosition.z, 3);
            Host.Run(0.6f);
            Assert.Equal(0f, body.localPosition.z);
            Assert.True(body.localPosition.y > 0f);

            // A model missing a node is left unposed, not posed through the unbound nodes.
            GameObject broken = EndermanRuntimeVisual.Create(new GameObject("Broken").transform);
            broken.GetComponentsInChildren<Transform>().Single(t => t.name == "Body").name = "Gone";
            Host.Step();
            broken.GetComponent<EndermanRuntimeAnimator>().Play("Walk");
            Host.Run(0.1f);
            Assert.Contains("Animation node missing: Body", World.Log);
            Assert.DoesNotContain("Exception", World.Log);
        }
    }
}
