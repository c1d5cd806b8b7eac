/*
 * Runs a server-driven stalker enemy that hunts one player at a time, grabs them, and teleports
 * them away. Once a per-player count of teleports is reached, a capture kills instead. On the
 * server, Update works as a state machine checked in a fixed order: anger roar, counterattack,
 * holding a grab, post-capture escape, rest phase, initial search, and finally the chase with
 * optional blink teleports. SelectNextTarget picks victims in this order: the last attacker, then
 * an eye-contact provoker, then a per-moon shuffled list. Every relocation is searched by the
 * Try...Destination methods and applied by WarpEnderman. Each client detects its own gaze and hits
 * and reports them by ServerRpc, while ClientRpcs play sounds and animations and freeze, lift,
 * move or kill the grabbed local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MutantEndermanV81
{
    /// <summary>
    /// Most state fields below are written only on the server. The _local*, _client* and
    /// death-visual fields are per-client and describe what this machine shows or does to its own
    /// local player. Player indices use -1 to mean "none".
    /// </summary>
    public sealed class MutantEndermanAI : EnemyAI
    {
        /// <summary>
        /// Maps a player index to the number of non-lethal capture teleports that player has
        /// suffered. FinishCapture compares it with TeleportsBeforeKill to decide whether the next
        /// capture kills.
        /// </summary>
        private readonly Dictionary<int, int> _successfulTeleports = new Dictionary<int, int>();
        /// <summary>
        /// An entry exists only after RegisterAttack has seen the player hit the enemy.
        /// FinishCapture treats the key's presence as switching on the separate
        /// TeleportsAfterAttackBeforeKill limit.
        /// </summary>
        private readonly Dictionary<int, int> _teleportsAfterAttack = new Dictionary<int, int>();
        /// <summary>
        /// This is a private copy of the shared per-moon shuffle. SelectNextTarget walks it
        /// round-robin through _orderIndex, which starts at -1 so the first pick is element 0.
        /// </summary>
        private List<int> _orderedPlayers;
        private int _orderIndex = -1;
        private int _victimIndex = -1;
        /// <summary>
        /// This is the last player who physically hit the enemy. It outranks the shuffled order in
        /// SelectNextTarget and is cleared only when that player dies or is found gone at the end
        /// of a capture.
        /// </summary>
        private int _priorityAttacker = -1;
        /// <summary>
        /// This is the player who triggered anger by staring. SelectNextTarget consumes it once and
        /// resets it to -1.
        /// </summary>
        private int _gazeProvoker = -1;
        /// <summary>
        /// Server time at which the anger roar ends. A value of 0 means no roar is running, and
        /// Update parks the agent until the time passes.
        /// </summary>
        private float _roarUntil;
        private int _angerTargetIndex = -1;
        private int _chainTargetIndex = -1;
        private float _nextFearPulse;
        /// <summary>
        /// Caches the reflected fear method for every instance. _fearMethodSearched stops the
        /// reflection scan from repeating even when nothing was found.
        /// </summary>
        private static MethodInfo _fearMethod;
        private static bool _fearMethodSearched;
        private int _counterTargetIndex = -1;
        /// <summary>
        /// Node caches filled by CacheAINodesAndResolveZone. They start as empty arrays so Length
        /// checks never meet null before Start runs.
        /// </summary>
        private GameObject[] _insideNodes = new GameObject[0];
        private GameObject[] _outsideNodes = new GameObject[0];
        private bool _holding;
        private float _releaseTime;
        private float _nextRetarget;
        private float _nextPathUpdate;
        private float _nextApproachTeleportTime;
        /// <summary>
        /// While this is above zero, UpdateChaseBlink is in a multi-hop chain toward
        /// _chainTargetIndex instead of doing single approach blinks.
        /// </summary>
        private int _chainBlinksLeft;
        private bool _waitingBetweenHunts;
        private float _nextHuntTime;
        private float _nextRestTeleportTime;
        private float _nextRestWanderTime;
        private bool _counterAttacking;
        private int _counterHitsDone;
        private float _nextCounterHitTime;
        private bool _isWalking;
        private bool _isProvoked;
        private bool _localFrozen;
        /// <summary>
        /// This is client-side grab state for the local player. _localGrabGroundPosition is where
        /// they stood when grabbed and the point they return to on release, and
        /// _localGrabStartingPosition is the start of the lift interpolation.
        /// </summary>
        private int _localGrabbedIndex = -1;
        private Vector3 _localGrabGroundPosition;
        private float _eyeContactTime;
        private float _nextGazeTime;
        private float _nextGazeNotify;
        private System.Random _random;
        private bool _initialized;
        /// <summary>
        /// Tells whether the enemy is in the facility (true) or on the exterior (false). It chooses
        /// node sets and target eligibility, and FinishCapture flips it when a capture crosses
        /// zones.
        /// </summary>
        private bool _insideZone = true;
        private bool _initialSearch;
        private float _nextSearchScan;
        private float _nextSearchPatrol;
        private float _searchStartedAt;
        /// <summary>
        /// This is a client-side copy of the roar target and end time, sent by
        /// StartRoarFacingClientRpc. It lets LateUpdate turn the model on every machine, not only
        /// on the server.
        /// </summary>
        private int _clientRoarTarget = -1;
        private float _clientRoarUntil;
        private Vector3 _localGrabStartingPosition;
        private float _localGrabStartTime;
        private float _nextIdleSoundTime;
        private float _nextStareSoundTime;
        /// <summary>
        /// _deathVisualEmitted guards the local death visual per machine. _deathRpcSent stops the
        /// server from broadcasting the death RPC twice when KillEnemy is called again.
        /// </summary>
        private bool _deathVisualEmitted;
        private bool _deathRpcSent;
        /// <summary>
        /// Set after a successful teleport capture. The enemy then stays put until
        /// _postCaptureEscapeAt, and then blinks away alone before resting.
        /// </summary>
        private bool _pendingPostCaptureEscape;
        private float _postCaptureEscapeAt;
        /// <summary>
        /// This static cache is shared by all instances. Key "seed:levelID" maps to a shuffled
        /// player-index list, so every spawn on the same moon and seed sees the same victim order.
        /// </summary>
        private static readonly Dictionary<string, List<int>> MoonOrders = new Dictionary<string, List<int>>();

        /// <summary>
        /// Only the server sets up AI state. Clients keep _initialized false, so the server half of
        /// Update never runs for them.
        /// </summary>
        public override void Start()
        {
            base.Start();
            if (!IsServer) return;
            // If Plugin.TryClaimLiveSpawn refuses this instance, the spawn is killed with
            // destroy=true and its NetworkObject is despawned, so no AI state is ever set up for
            // it.
            if (!Plugin.TryClaimLiveSpawn(this))
            {
                Plugin.ModLogger?.LogInfo("Extra Mutant Enderman spawn suppressed: another one is already ALIVE. No second live instance is allowed.");
                KillEnemy(true);
                NetworkObject networkObject = GetComponent<NetworkObject>();
                if (networkObject != null && networkObject.IsSpawned) networkObject.Despawn(true);
                return;
            }
            // Node caching and zone resolution must come first, because the RNG seed below mixes
            // in _insideZone.
            CacheAINodesAndResolveZone();
            // The RNG is deterministic per map seed. The enemy index is multiplied by 1679 and 43
            // is added on the exterior, so separate spawns and zones draw different sequences.
            _random = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex * 1679 + (_insideZone ? 0 : 43));
            _orderedPlayers = GetShuffledPlayersForCurrentMoon();
            // HP comes from configuration but is floored at 1, so a zero or negative setting
            // cannot spawn an already-dead enemy.
            enemyHP = Math.Max(1, Plugin.HitPoints.Value);
            _initialized = true;
            // The first approach blink is held back 3 seconds after spawning.
            _nextApproachTeleportTime = Time.time + 3f;
            ScheduleNextIdleSound();
            // The enemy starts in search mode, and Update routes to UpdateFirstSearch until a
            // player is found or something else picks a target.
            _initialSearch = true;
            _searchStartedAt = Time.time;
            _nextSearchScan = Time.time;
            _nextSearchPatrol = 0f;
            Plugin.DebugLog("Initial Bracken-style search: roaming for a player before the first capture.");
        }

        /// <summary>
        /// Runs on every machine each frame. The gaze, fear and lift helpers at the top act only
        /// for the local player, and everything after the IsServer guard is authoritative AI.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (!IsSpawned || isEnemyDead) return;
            // These three client-side checks run before the server guard so that clients,
            // including the host's own player, get gaze reports, fear pulses and grab lifting.
            DetectLocalEyeContact();
            UpdateLocalFear();
            UpdateLocalLift();
            // The AI is frozen while the ship is in orbit, and also on clients and on instances
            // rejected in Start.
            if (!IsServer || !_initialized || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) return;
            // Roar phase: the agent is stopped and the enemy turns toward the anger target until
            // _roarUntil passes. Returning early blocks captures and every later state while it
            // lasts.
            if (_roarUntil > 0f)
            {
                if (Time.time < _roarUntil)
                {
                    if (agent != null && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
                    FaceAngerTarget();
                    return;
                }
                // When the roar ends, the next approach blink is allowed 0.25 seconds later and
                // the path is refreshed at once, so the chase begins immediately.
                _roarUntil = 0f;
                _nextApproachTeleportTime = Time.time + 0.25f;
                _nextPathUpdate = 0f;
                Plugin.DebugLog("Anger roar finished: faster chase and short-hop teleports now enabled.");
            }
            // The idle sound timer is always rescheduled, but the cue is sent only while the enemy
            // is calm: not holding, counterattacking or provoked.
            if (Time.time >= _nextIdleSoundTime) { ScheduleNextIdleSound(); if (!_holding && !_counterAttacking && !_isProvoked) EmitCueClientRpc((byte)EndermanCue.Idle); }
            // A counterattack takes priority over everything except the roar. The early return
            // keeps a chase or capture from starting between the two strikes.
            if (_counterAttacking) { UpdateCounterattack(); return; }
            if (_holding)
            {
                // A grab ends at its timer, or as soon as the victim dies or disconnects. The zone
                // check is off here because a held player is in a special animation, which the
                // zone check would reject.
                if (Time.time >= _releaseTime || !IsAvailable(_victimIndex, false)) FinishCapture();
                return;
            }

            // After a teleport capture the enemy waits out the escape delay and then blinks at
            // least 22 m away. FinishCapture already started the rest phase, so its timer keeps
            // running during this wait while rest wandering and new captures stay blocked.
            if (_pendingPostCaptureEscape)
            {
                if (Time.time < _postCaptureEscapeAt) return;
                _pendingPostCaptureEscape = false;
                Vector3 escapeDestination;
                if (TryFindTeleportDestination(transform.position, out escapeDestination, 22f) && WarpEnderman(escapeDestination))
                    Plugin.DebugLog("Post-capture Enderman escaped alone to a distant floor.");
                else Plugin.DebugLog("Post-capture escape skipped: no safe floor found. Will try again while roaming.");
            }

            // Rest phase: the enemy wanders and self-teleports until _nextHuntTime. When the phase
            // ends, the rest timers are cleared and a new target is chosen in the same frame.
            if (_waitingBetweenHunts)
            {
                if (Time.time < _nextHuntTime) { UpdateRestWandering(); return; }
                _waitingBetweenHunts = false;
                _nextHuntTime = 0f;
                _nextRestTeleportTime = 0f;
                _nextRestWanderTime = 0f;
                Plugin.DebugLog("Phase 3 finished. Selecting next target.");
                SelectNextTarget();
            }
            if (_initialSearch) { UpdateFirstSearch(); return; }
            // A living, eligible attacker who is not the current victim forces a retarget at once,
            // so retaliation interrupts an ordinary hunt.
            if (_priorityAttacker >= 0 && _victimIndex != _priorityAttacker && IsAvailable(_priorityAttacker, true)) SelectNextTarget();
            // If the victim has left, died or changed zone, the enemy retries selection at most
            // once every 2 seconds (the _nextRetarget spacing) rather than every frame.
            if (!IsAvailable(_victimIndex, true))
            {
                if (Time.time >= _nextRetarget) SelectNextTarget();
                return;
            }
            PlayerControllerB targetController = GetPlayer(_victimIndex);
            if (targetController == null) return;
            float distance = Vector3.Distance(transform.position, targetController.transform.position);
            // Victims farther than DetectionDistance (at least 5 m) are dropped. The attacker and
            // the anger target are exempt, so they are chased at any range.
            if (distance > Mathf.Max(5f, Plugin.DetectionDistance.Value) && _victimIndex != _priorityAttacker && _victimIndex != _angerTargetIndex)
            {
                if (Time.time >= _nextRetarget) SelectNextTarget();
                return;
            }
            // Blinks run before the path update so that distance reflects any warp this frame when
            // the capture check at the end reads it.
            UpdateChaseBlink(targetController, ref distance);

            // Provoked hunts use ProvokedSpeed and calm stalking uses StalkSpeed. Either is
            // floored at 0.2.
            float speed = _isProvoked ? Plugin.ProvokedSpeed.Value : Plugin.StalkSpeed.Value;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.speed = Math.Max(0.2f, speed);
                // Repathing is limited to about three times per second. BeginAngerRoar and
                // WarpEnderman zero _nextPathUpdate to force an immediate refresh.
                if (Time.time >= _nextPathUpdate)
                {
                    _nextPathUpdate = Time.time + 0.30f;
                    agent.isStopped = false;
                    SetDestinationToPosition(targetController.transform.position, false);
                }
            }
            SetWalkingState(true);

            // A capture starts when the distance is within GrabDistance, never less than 0.7 m.
            // StartCapture itself rejects the call if any busy state is set.
            if (distance <= Math.Max(0.7f, Plugin.GrabDistance.Value)) StartCapture(_victimIndex);
        }


        /// <summary>
        /// Teleports the enemy closer during a chase, either as one blink onto a ring around the
        /// player or as a chain of short forward hops. distance is updated by reference after each
        /// successful warp so Update's capture check sees the new gap. With radius 6 and step 8, a
        /// chain may start at 17 m or more, a hop is final once the gap is 16 m or less (6+8+2),
        /// and the chain stops at 9 m (6+3).
        /// </summary>
        private void UpdateChaseBlink(PlayerControllerB player, ref float distance)
        {
            if (!Plugin.ApproachTeleportEnabled.Value || player == null) { CancelChaseBlinkChain(); return; }
            // A chain aimed at an earlier victim is dropped when the target changes.
            if (_chainBlinksLeft > 0 && _chainTargetIndex != _victimIndex) CancelChaseBlinkChain();
            if (Time.time < _nextApproachTeleportTime) return;
            float stop = Mathf.Clamp(Plugin.ApproachTeleportRadius.Value, 4.8f, 15f);
            float cooldown = Mathf.Clamp(Plugin.ApproachTeleportCooldown.Value, 3f, 120f);
            // Chain mode: one hop per call, spaced by ChaseBlinkStepInterval (0.5 to 3.5 s). Any
            // exit from the chain applies the full cooldown.
            if (_chainBlinksLeft > 0)
            {
                if (distance <= stop + 3f) { CancelChaseBlinkChain(); _nextApproachTeleportTime = Time.time + cooldown; return; }
                bool final = distance <= stop + Mathf.Clamp(Plugin.ChaseBlinkStepDistance.Value, 4f, 15f) + 2f;
                Vector3 step;
                // Early hops should actually advance. If the preferred midpoint
                // is blocked, fall back to the final-approach ring. If that
                // fails too, cancel the chain.
                bool ok = final ? TryFindApproachDestination(player, out step) : TryFindChaseStepDestination(player, out step);
                // The ring fallback is tried only for a non-final hop. A final hop already used
                // the ring search.
                if (!ok && !final) ok = TryFindApproachDestination(player, out step);
                if (!ok || !WarpEnderman(step)) { Plugin.DebugLog("Short chase blink cancelled: no validated floor between Enderman and target."); CancelChaseBlinkChain(); _nextApproachTeleportTime = Time.time + cooldown; return; }
                distance = Vector3.Distance(transform.position, player.transform.position);
                _chainBlinksLeft--;
                Plugin.DebugLog("Short blink reached " + distance.ToString("0.#") + "m from player=" + _victimIndex + "; hops left=" + _chainBlinksLeft);
                // The chain ends after a final hop, after landing within stop+3, or when the hop
                // budget is spent. Otherwise the next hop is queued.
                if (final || distance <= stop + 3f || _chainBlinksLeft <= 0) { CancelChaseBlinkChain(); _nextApproachTeleportTime = Time.time + cooldown; }
                else _nextApproachTeleportTime = Time.time + Mathf.Clamp(Plugin.ChaseBlinkStepInterval.Value, 0.5f, 3.5f);
                return;
            }
            // Blinking is skipped when the player is already close. The minimum is
            // ApproachTeleportMinChaseDistance, but never below 8.5 m.
            if (distance < Mathf.Max(8.5f, Plugin.ApproachTeleportMinChaseDistance.Value)) return;
            // A chain is started only on a far gap and a successful roll against
            // ChaseBlinkChainChance. Otherwise a single ring blink is attempted.
            if (Plugin.ChaseBlinkChainEnabled.Value && _random != null && distance >= Mathf.Max(17f, stop + Plugin.ChaseBlinkStepDistance.Value * 1.1f) && _random.NextDouble() < Mathf.Clamp01(Plugin.ChaseBlinkChainChance.Value))
            {
                _chainTargetIndex = _victimIndex;
                // The hop budget is clamped to 2–20. The recursive call with an immediate timer
                // performs the first hop in this same frame.
                _chainBlinksLeft = Mathf.Clamp(Plugin.ChaseBlinkMaxSteps.Value, 2, 20);
                _nextApproachTeleportTime = Time.time;
                Plugin.DebugLog("Started short-blink chain toward player=" + _victimIndex + ", up to " + _chainBlinksLeft + " hops.");
                UpdateChaseBlink(player, ref distance);
                return;
            }
            // The cooldown is set before the attempt, so a failed single blink still waits the
            // full cooldown.
            _nextApproachTeleportTime = Time.time + cooldown;
            Vector3 target;
            if (TryFindApproachDestination(player, out target) && WarpEnderman(target)) { distance = Vector3.Distance(transform.position, player.transform.position); Plugin.DebugLog("Direct chase blink landed " + distance.ToString("0.#") + "m from player=" + _victimIndex + "."); }
            else Plugin.DebugLog("Direct chase blink skipped: no safe floor near target.");
        }
        /// <summary>
        /// Resets both chain fields together, so a leftover target index cannot revive a chain.
        /// </summary>
        private void CancelChaseBlinkChain() { _chainBlinksLeft = 0; _chainTargetIndex = -1; }

        /// <summary>
        /// Runs after every component's Update for the frame. Lifting again here overrides any
        /// movement applied to the grabbed local player earlier in the frame, and the roar turn is
        /// applied on every client until _clientRoarUntil.
        /// </summary>
        private void LateUpdate()
        {
            if (_localFrozen && !isEnemyDead) UpdateLocalLift();
            if (isEnemyDead || Time.time >= _clientRoarUntil) return;
            PlayerControllerB roarTarget = GetPlayer(_clientRoarTarget);
            if (roarTarget == null || roarTarget.isPlayerDead) return;
            Vector3 direction = roarTarget.transform.position - transform.position;
            direction.y = 0f;
            // The 620 degrees per second turn rate matches FaceAngerTarget on the server. The
            // sqrMagnitude check skips LookRotation when the target is almost directly above or
            // below.
            if (direction.sqrMagnitude > 0.1f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(direction), 620f * Time.deltaTime);
        }
        /// <summary>
        /// Picks the next idle cue time. Minimum and maximum are both clamped to 1–300 s, with max
        /// forced to be at least min, for example 20 to 45 s gives a uniform draw in between.
        /// </summary>
        private void ScheduleNextIdleSound()
        {
            float min = Mathf.Clamp(Plugin.IdleSoundMinInterval.Value, 1f, 300f);
            float max = Mathf.Clamp(Plugin.IdleSoundMaxInterval.Value, min, 300f);
            _nextIdleSoundTime = Time.time + UnityEngine.Random.Range(min, max);
        }
        [ClientRpc]
        private void EmitCueClientRpc(byte cue)
        {
            // The death cue is played through creatureSFX and every other cue through
            // creatureVoice.
            EndermanSounds.Play((EndermanCue)cue, cue == (byte)EndermanCue.Death ? creatureSFX : creatureVoice);
        }
        [ClientRpc]
        private void EmitTeleportClientRpc(Vector3 from, Vector3 to)
        {
            EndermanSounds.PlayAt(EndermanCue.Teleport, from);
            EndermanTeleportParticles.Play(from);
            if (Vector3.Distance(from, to) > 0.4f) { EndermanSounds.PlayAt(EndermanCue.Teleport, to); EndermanTeleportParticles.Play(to); }
        }

        /// <summary>
        /// Returns null for any index outside allPlayerScripts, including -1. That lets callers
        /// pass "none" indices straight through.
        /// </summary>
        private PlayerControllerB GetPlayer(int index)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null || index < 0 || index >= round.allPlayerScripts.Length) return null;
            return round.allPlayerScripts[index];
        }

        /// <summary>
        /// With checkZone, the player must also share the enemy's zone, the exterior must be
        /// allowed by AllowExteriorTeleport, and the player must not be in a special interact
        /// animation. That last test also excludes a player currently held.
        /// </summary>
        private bool IsAvailable(int index, bool checkZone)
        {
            PlayerControllerB player = GetPlayer(index);
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) return false;
            if (checkZone)
            {
                if (player.isInsideFactory != _insideZone) return false;
                if (!_insideZone && !Plugin.AllowExteriorTeleport.Value) return false;
                if (player.inSpecialInteractAnimation) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds or reuses a Fisher–Yates shuffle of all player slots, seeded by map seed XOR
        /// (level ID × 4049). The result is identical for every instance on that moon and seed. A
        /// copy is returned, so round-robin use cannot alter the cached list.
        /// </summary>
        private List<int> GetShuffledPlayersForCurrentMoon()
        {
            StartOfRound round = StartOfRound.Instance;
            string key = round.randomMapSeed + ":" + round.currentLevelID;
            if (!MoonOrders.TryGetValue(key, out List<int> order))
            {
                order = Enumerable.Range(0, round.allPlayerScripts.Length).ToList();
                System.Random rng = new System.Random(round.randomMapSeed ^ (round.currentLevelID * 4049));
                for (int i = order.Count - 1; i > 0; i--)
                {
                    int swapIndex = rng.Next(i + 1);
                    int tmp = order[swapIndex];
                    order[swapIndex] = order[i];
                    order[i] = tmp;
                }
                MoonOrders[key] = order;
                // Once more than 16 keys are cached, the whole cache is emptied, including the
                // entry just stored. The copy returned below is unaffected.
                if (MoonOrders.Count > 16) MoonOrders.Clear();
            }
            return new List<int>(order);
        }

        /// <summary>
        /// Initial search: every 0.35 s the enemy looks for the nearest eligible player with a
        /// clear line of sight. Between scans it patrols to random reachable points at three
        /// quarters of stalk speed.
        /// </summary>
        private void UpdateFirstSearch()
        {
            if (!IsServer || !_initialSearch || _random == null) return;
            if (Time.time >= _nextSearchScan)
            {
                _nextSearchScan = Time.time + 0.35f;
                PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
                int best = -1; float bestDistance = float.PositiveInfinity;
                if (players != null) for (int i = 0; i < players.Length; i++)
                {
                    if (!IsAvailable(i, true)) continue;
                    // The ray aims 1.35 m above the player's feet and starts 1.8 m above the
                    // enemy's, so low clutter does not block sight.
                    Vector3 point = players[i].transform.position + Vector3.up * 1.35f;
                    float d = Vector3.Distance(transform.position, point);
                    // The sight range is SearchNoticeRange clamped to 8–90 m.
                    if (d < bestDistance && d <= Mathf.Clamp(Plugin.SearchNoticeRange.Value, 8f, 90f) && HasClearView(transform.position + Vector3.up * 1.8f, point)) { best = i; bestDistance = d; }
                }
                if (best >= 0)
                {
                    _initialSearch = false;
                    _victimIndex = best;
                    targetPlayer = GetPlayer(best);
                    _isProvoked = false;
                    _nextApproachTeleportTime = Time.time + 1.25f;
                    Plugin.DebugLog("Initial search acquired visible player=" + best + " at " + bestDistance.ToString("0.#") + "m.");
                    PlayAnimationClientRpc("TargetFound");
                    return;
                }
                // After 28 seconds without a sighting, the range is multiplied by 1.8 and clamped
                // to 15–150 m, and no line of sight is needed. With a range of 30 the fallback
                // reaches 54 m.
                if (Time.time - _searchStartedAt > 28f && players != null)
                {
                    // Bracken-like fallback: without line of sight it falls
                    // back to hearing and uses a much larger range.
                    for (int i = 0; i < players.Length; i++)
                    {
                        if (!IsAvailable(i, true)) continue;
                        float d = Vector3.Distance(transform.position, players[i].transform.position);
                        if (d < bestDistance && d <= Mathf.Clamp(Plugin.SearchNoticeRange.Value * 1.8f, 15f, 150f)) { best = i; bestDistance = d; }
                    }
                    if (best >= 0)
                    {
                        _initialSearch = false;
                        _victimIndex = best;
                        targetPlayer = GetPlayer(best);
                        _nextApproachTeleportTime = Time.time + 1.0f;
                        Plugin.DebugLog("Extended search heard/located player=" + best + ".");
                        return;
                    }
                }
            }
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.speed = Mathf.Max(0.3f, Plugin.StalkSpeed.Value * 0.75f);
                // A new patrol point is picked when the 3–7 s timer expires, or when the agent has
                // no path or is within 1.8 m of its destination.
                if (Time.time >= _nextSearchPatrol || (!agent.pathPending && (!agent.hasPath || agent.remainingDistance < 1.8f)))
                {
                    _nextSearchPatrol = Time.time + UnityEngine.Random.Range(3f, 7f);
                    if (TryFindRestWanderDestination(out Vector3 d)) { agent.isStopped = false; SetDestinationToPosition(d, false); }
                }
                SetWalkingState(!agent.isStopped && agent.hasPath);
            }
        }
        /// <summary>
        /// Chooses the next victim in this order: an eligible priority attacker, then a pending
        /// gaze provoker, then the next eligible player in the shuffled round-robin. The loop tries
        /// each slot at most once and leaves -1 when none qualify. The retarget timer is set first
        /// so Update's retries stay 2 seconds apart even when nothing is found.
        /// </summary>
        private void SelectNextTarget()
        {
            int old = _victimIndex;
            _nextRetarget = Time.time + 2f;
            _initialSearch = false;
            if (_orderedPlayers == null || _orderedPlayers.Count == 0) return;
            bool priorityAttack = _priorityAttacker >= 0 && IsAvailable(_priorityAttacker, true);
            bool gazeReady = !priorityAttack && _gazeProvoker >= 0 && IsAvailable(_gazeProvoker, true);
            if (priorityAttack)
            {
                _victimIndex = _priorityAttacker;
            }
            else if (gazeReady)
            {
                _victimIndex = _gazeProvoker;
                // The gaze provoker is consumed when picked, while the priority attacker is kept
                // and wins every later selection while eligible.
                _gazeProvoker = -1;
            }
            else
            {
                _victimIndex = -1;
                for (int loop = 0; loop < _orderedPlayers.Count; loop++)
                {
                    _orderIndex = (_orderIndex + 1) % _orderedPlayers.Count;
                    int candidate = _orderedPlayers[_orderIndex];
                    if (IsAvailable(candidate, true))
                    {
                        _victimIndex = candidate;
                        break;
                    }
                }
            }
            if (old != _victimIndex) CancelChaseBlinkChain();
            // The hunt counts as provoked for retaliation, eye contact, or a victim equal to the
            // current anger target. That sets both chase speed and the idle-cue suppression.
            _isProvoked = priorityAttack || gazeReady || (_victimIndex >= 0 && _victimIndex == _angerTargetIndex);

            if (_victimIndex >= 0)
            {
                targetPlayer = GetPlayer(_victimIndex);
                Plugin.DebugLog("Next target player index=" + _victimIndex + (priorityAttack ? " (retaliation priority)" : gazeReady ? " (eye contact)" : " (shuffled order)"));
            }
            else
            {
                // With no victim the enemy stands idle. Update keeps calling SelectNextTarget
                // every 2 seconds until someone becomes eligible.
                targetPlayer = null;
                SetWalkingState(false);
                if (agent != null && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
            }
        }

        /// <summary>
        /// Begins a grab. The server stops the agent and broadcasts the grab animation, the stare
        /// cue and the hold to the victim's client. FinishCapture resolves the grab once
        /// _releaseTime (HoldSeconds clamped to 0.5–60) passes.
        /// </summary>
        private void StartCapture(int index)
        {
            if (_holding || _waitingBetweenHunts || _pendingPostCaptureEscape || !IsAvailable(index, true)) return;
            _holding = true;
            CancelChaseBlinkChain();
            _victimIndex = index;
            _releaseTime = Time.time + Mathf.Clamp(Plugin.HoldSeconds.Value, 0.5f, 60f);
            if (agent != null && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
            SetWalkingState(false);
            PlayAnimationClientRpc("Grab");
            EmitCueClientRpc((byte)EndermanCue.Stare);
            ToggleHoldClientRpc(index, true);
            Plugin.DebugLog("Grabbed player=" + index + ", duration=" + Plugin.HoldSeconds.Value);
        }

        /// <summary>
        /// Resolves a grab in one of three ways: a kill, a teleport of the victim, or a plain
        /// release. Both kills and teleports count as resolved and start the configured rest phase.
        /// A release leaves counters unchanged and rests only 2 seconds.
        /// </summary>
        private void FinishCapture()
        {
            if (!_holding) return;
            int index = _victimIndex;
            _holding = false;
            PlayerControllerB player = GetPlayer(index);
            // A victim who died or disconnected during the hold is released, and is dropped as
            // priority attacker if they were one.
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
            {
                ToggleHoldClientRpc(index, false);
                if (_priorityAttacker == index) _priorityAttacker = -1;
                SelectNextTarget();
                return;
            }

            int localTotal; _successfulTeleports.TryGetValue(index, out localTotal);
            int normalLimit = Math.Max(0, Plugin.TeleportsBeforeKill.Value);
            _teleportsAfterAttack.TryGetValue(index, out int afterAttack);
            int attackedLimit = Math.Max(0, Plugin.TeleportsAfterAttackBeforeKill.Value);
            // With TeleportsBeforeKill = 3, the first three captures teleport (count 0, 1, 2) and
            // the fourth kills. A limit of 0 makes the first capture lethal. The retaliation limit
            // works the same way, but counts only teleports made since the first attack.
            bool lethalByNormal = localTotal >= normalLimit;
            bool lethalByAttacker = _teleportsAfterAttack.ContainsKey(index) && afterAttack >= attackedLimit;
            bool captureResolved = false;

            if (lethalByNormal || lethalByAttacker)
            {
                captureResolved = true;
                EmitCueClientRpc((byte)EndermanCue.Roar);
                PlayAnimationClientRpc("AttackHeavy");
                ResolveCaptureClientRpc(index, true, Vector3.zero);
                Plugin.DebugLog("Lethal capture player=" + index + ", total teleports=" + localTotal + ", since attack=" + (_teleportsAfterAttack.ContainsKey(index) ? afterAttack.ToString() : "not attacked") + ", reason=" + (lethalByNormal ? "normal limit" : "retaliation limit"));
                // Death ends the vendetta against that player.
                if (_priorityAttacker == index) _priorityAttacker = -1;
            }
            else
            {
                Vector3 destination = transform.position;
                float probability = Mathf.Clamp01(Plugin.CrossZoneChance.Value);
                // The cross-zone roll draws from _random only when the probability is above zero,
                // because && stops at the first false operand. The opposite-zone search runs only
                // after a successful roll.
                bool crossSucceeded = _random != null && _random.NextDouble() < probability && TryFindOppositeZoneDestination(player.transform.position, out destination);
                // Random cross-zone first; if it fails, up to three
                // distance-aware searches in the CURRENT zone; only then can
                // the ship-door fallback run (and only when the ship is available).
                bool sameZoneSucceeded = false;
                int exhaustedSameZoneSearches = 0;
                if (!crossSucceeded)
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        if (TryFindTeleportDestination(player.transform.position, out destination)) { sameZoneSucceeded = true; break; }
                        exhaustedSameZoneSearches++;
                        Plugin.DebugLog("Same-zone capture destination search " + attempt + "/3 failed.");
                    }
                bool emergencyShipSelected = false;
                // The ship fallback is considered only after all three same-zone searches failed
                // and ShipFallbackEnabled is on.
                if (!crossSucceeded && !sameZoneSucceeded && exhaustedSameZoneSearches == 3 && Plugin.ShipFallbackEnabled.Value)
                {
                    emergencyShipSelected = TryFindShipFallbackDestination(out destination);
                    Plugin.ModLogger?.LogInfo(emergencyShipSelected ? "[MutantEnderman Teleport] EMERGENCY SURFACE FALLBACK selected after 3 failed same-zone searches (not the cross-zone probability)." : "[MutantEnderman Teleport] All 3 same-zone searches failed; emergency surface position was also unsafe/unavailable.");
                }
                bool teleportSuccessful = crossSucceeded || sameZoneSucceeded;
                // Always print the lottery decision when the cross-zone branch
                // succeeds. The emergency fallback happens after same-zone
                // exhaustion, not because this lottery failed.
                if (crossSucceeded) Plugin.ModLogger?.LogInfo("[MutantEnderman Teleport] CROSS-ZONE RANDOM ROLL succeeded; configured probability=" + probability + ".");
                // The destination is committed only if WarpEnderman moves the enemy there. The
                // player is teleported to the enemy's new spot, and counters change only after
                // that warp succeeds.
                if ((teleportSuccessful || emergencyShipSelected) && WarpEnderman(destination))
                {
                    captureResolved = true;
                    _successfulTeleports[index] = localTotal + 1;
                    // The retaliation counter grows only for players who already have an entry,
                    // that is, players who have attacked.
                    if (_teleportsAfterAttack.ContainsKey(index)) _teleportsAfterAttack[index] = afterAttack + 1;
                    // A cross-zone destination is the opposite zone, the ship fallback is always
                    // exterior, and a same-zone search keeps the current zone.
                    bool destinationInside = crossSucceeded ? !_insideZone : (!emergencyShipSelected && _insideZone);
                    bool regionChanged = destinationInside != _insideZone;
                    ResolveCaptureClientRpc(index, false, destination, regionChanged, destinationInside);
                    // On a zone change the server updates its own zone flags and the victim's
                    // inside/elevator/ship flags. ResolveCaptureClientRpc above sets the same
                    // flags on every client.
                    if (regionChanged)
                    {
                        _insideZone = destinationInside;
                        isOutside = !destinationInside;
                        player.isInsideFactory = destinationInside;
                        player.isInElevator = false;
                        player.isInHangarShipRoom = false;
                        Plugin.ModLogger?.LogInfo("Mutant Enderman carried player between zones: " + (destinationInside ? "EXTERIOR -> FACILITY" : "FACILITY -> EXTERIOR") + (crossSucceeded ? " (CROSS-ZONE RANDOM ROLL)." : " (EMERGENCY SURFACE FALLBACK AFTER 3 FAILED SAME-ZONE SEARCHES)."));
                    }
                    _pendingPostCaptureEscape = true;
                    _postCaptureEscapeAt = Time.time + Mathf.Clamp(Plugin.PostCaptureEscapeDelay.Value, 0.25f, 8f);
                    Plugin.DebugLog((emergencyShipSelected ? "Ship fallback carried" : "Teleported") + " player=" + index + ", total=" + _successfulTeleports[index] + "/" + normalLimit + (_teleportsAfterAttack.ContainsKey(index) ? ", after attack=" + _teleportsAfterAttack[index] + "/" + attackedLimit : ""));
                }
                else
                {
                    ToggleHoldClientRpc(index, false);
                    Plugin.DebugLog("No validated teleport destination (including 3 same-zone searches and emergency surface fallback). Player released; counters unchanged.");
                }
            }

            // The idle animation is skipped while an escape is pending, so the warp animation is
            // not cut short.
            if (!_pendingPostCaptureEscape) PlayAnimationClientRpc("Idle");
            float cooldown = captureResolved ? Plugin.HuntCooldownSeconds.Value : 2f;
            BeginHuntCooldown(cooldown);
        }

        /// <summary>
        /// Clears the hunt state and starts the rest phase. Rest lasts `seconds`, clamped to
        /// 0–7200, and a value of zero or less selects a new target immediately.
        /// </summary>
        private void BeginHuntCooldown(float seconds)
        {
            CancelChaseBlinkChain();
            // Short pause before Enderman can blink again.
            _nextApproachTeleportTime = Time.time + 2f;
            float safeSeconds = Mathf.Clamp(seconds, 0f, 7200f);
            // The roar and anger target are cleared as well, so a roar that started before the
            // capture cannot keep the enemy frozen after it.
            _victimIndex = -1; targetPlayer = null; _isProvoked = false; _initialSearch = false;
            _roarUntil = 0f; _angerTargetIndex = -1;
            _nextPathUpdate = 0f;
            _nextRestWanderTime = 0f;
            _nextRestTeleportTime = 0f;
            SetWalkingState(false);
            if (agent != null && agent.enabled && agent.isOnNavMesh) { agent.isStopped = true; agent.ResetPath(); }

            if (safeSeconds <= 0f)
            {
                _waitingBetweenHunts = false;
                _nextHuntTime = 0f;
                SelectNextTarget();
                return;
            }
            _waitingBetweenHunts = true;
            _nextHuntTime = Time.time + safeSeconds;
            // Start roaming phase 3 early so defensive teleports can happen
            // immediately, not only after the phase is completely finished.
            _nextRestTeleportTime = Time.time + ChooseRestTeleportDelay();
            Plugin.DebugLog("Phase 3: roaming for " + safeSeconds.ToString("0.##") + "s before next hunt (unless attacked). Random self-teleports active. Priority=" + _priorityAttacker);
        }

        /// <summary>
        /// Returns a uniform delay between RestTeleportMinInterval and RestTeleportMaxInterval,
        /// both clamped to at most 600 s, with low at least 1. For example, 10 and 30 with a draw
        /// of 0.25 give 15 s.
        /// </summary>
        private float ChooseRestTeleportDelay()
        {
            float low = Mathf.Clamp(Plugin.RestTeleportMinInterval.Value, 1f, 600f);
            float high = Mathf.Clamp(Plugin.RestTeleportMaxInterval.Value, low, 600f);
            return Mathf.Lerp(low, high, (float)_random.NextDouble());
        }

        /// <summary>
        /// Rest behaviour: the enemy wanders at 65% of stalk speed and, whenever the rest teleport
        /// timer expires, blinks to a node point at least 12 m from where it stands.
        /// </summary>
        private void UpdateRestWandering()
        {
            if (_random == null) return;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.speed = Mathf.Max(0.2f, Plugin.StalkSpeed.Value * 0.65f);
                // A new wander point is picked every 3–7 s, or as soon as the agent has no path or
                // is within 1.6 m of its goal.
                if (Time.time >= _nextRestWanderTime || !agent.hasPath || (!agent.pathPending && agent.remainingDistance < 1.6f))
                {
                    _nextRestWanderTime = Time.time + Mathf.Lerp(3f, 7f, (float)_random.NextDouble());
                    Vector3 destination;
                    if (TryFindRestWanderDestination(out destination))
                    {
                        agent.isStopped = false;
                        SetDestinationToPosition(destination, false);
                    }
                }
                SetWalkingState(!agent.isStopped && agent.hasPath);
            }
            else SetWalkingState(false);

            if (Time.time < _nextRestTeleportTime) return;
            // The timer is rearmed before the attempt, so a failed teleport waits a full interval
            // instead of retrying every frame.
            _nextRestTeleportTime = Time.time + ChooseRestTeleportDelay();
            Vector3 nearby;
            if (TryFindTeleportDestination(transform.position, out nearby, 12f) && WarpEnderman(nearby))
                Plugin.DebugLog("Phase 3 random self-teleport; next in " + (_nextRestTeleportTime - Time.time).ToString("0.#") + "s.");
            else Plugin.DebugLog("Phase 3 random teleport skipped: no safe NavMesh point.");
        }
        /// <summary>
        /// Tries up to 24 random points 4–14 m away on a ring. A point is accepted only if it lies
        /// on the agent's NavMesh within 3 m, is within 6 m of the current height, and has a
        /// complete path from the agent.
        /// </summary>
        private bool TryFindRestWanderDestination(out Vector3 destination)
        {
            destination = transform.position;
            if (_random == null || agent == null || !agent.isOnNavMesh) return false;
            for (int attempt = 0; attempt < 24; attempt++)
            {
                float angle = (float)(_random.NextDouble() * Math.PI * 2.0);
                float distance = Mathf.Lerp(4f, 14f, (float)_random.NextDouble());
                Vector3 raw = transform.position + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(raw, out hit, 3f, agent.areaMask)) continue;
                if (Mathf.Abs(hit.position.y - transform.position.y) > 6f) continue;
                NavMeshPath path = new NavMeshPath();
                if (!agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                destination = hit.position;
                return true;
            }
            return false;
        }
        /// <summary>
        /// This is the single entry point for moving the enemy. It snaps to the NavMesh within 1 m,
        /// checks the floor with IsSafeFloorPosition, resets the path and calls NavMeshAgent.Warp.
        /// Effects and client sync are sent only after the warp succeeds, so a false return means
        /// nothing moved and nothing was broadcast.
        /// </summary>
        private bool WarpEnderman(Vector3 position)
        {
            if (agent == null || !agent.enabled) return false;
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(position, out hit, 1f, agent.areaMask)) return false;
            if (!IsSafeFloorPosition(hit.position, true)) return false;
            Vector3 from = transform.position;
            if (agent.isOnNavMesh) agent.ResetPath();
            if (!agent.Warp(hit.position))
            {
                Plugin.DebugLog("Enemy Warp rejected by NavMeshAgent; no movement occurred.");
                return false;
            }
            EmitTeleportClientRpc(from, hit.position);
            // Zeroing these timers makes Update repath and re-pick a wander goal from the new
            // position on its next run.
            _nextPathUpdate = 0f;
            _nextRestWanderTime = 0f;
            SetWalkingState(false);
            PlayAnimationClientRpc("RangeAttack");
            WarpEndermanClientRpc(hit.position);
            return true;
        }

        [ClientRpc]
        private void WarpEndermanClientRpc(Vector3 position)
        {
            // Host already performed the authoritative Warp in WarpEnderman.
            if (IsServer) return;
            // Clients mirror the warp. They use Warp when their agent is on a NavMesh and
            // otherwise fall back to setting the transform directly.
            if (agent != null && agent.enabled && agent.isOnNavMesh) { agent.ResetPath(); agent.Warp(position); }
            else transform.position = position;
        }

        /// <summary>
        /// Called when the held victim's ally (or the victim) hits the enemy mid-grab. The victim
        /// is dropped back to their grab position, and two delayed strikes are queued against the
        /// attacker, the first 0.25 s later.
        /// </summary>
        private void InterruptCaptureForCounterattack(int attackerIndex)
        {
            if (!_holding || _counterAttacking) return;
            int grabbedIndex = _victimIndex;
            _holding = false;
            _victimIndex = -1;
            _releaseTime = 0f;
            targetPlayer = null;
            ToggleHoldClientRpc(grabbedIndex, false);
            if (agent != null && agent.enabled && agent.isOnNavMesh) { agent.isStopped = true; agent.ResetPath(); }
            // Cancel persistent walk/Animator state before starting the
            // counter work; otherwise a stored Walk can overwrite the hit pose.
            SetWalkingState(false);
            _counterAttacking = true;
            EmitCueClientRpc((byte)EndermanCue.Roar);
            _counterTargetIndex = attackerIndex;
            _counterHitsDone = 0;
            _nextCounterHitTime = Time.time + 0.25f;
            Plugin.DebugLog("Grab of player=" + grabbedIndex + " cancelled by attacker=" + attackerIndex + ". Two " + Mathf.Clamp(Plugin.CounterAttackDamage.Value, 0, 999) + "-damage counterstrikes queued.");
        }

        /// <summary>
        /// Delivers the two counterstrikes 0.7 s apart. A strike is skipped but still counted if
        /// the attacker is dead or gone. After the second, the enemy flees at least 22 m away and
        /// rests for twice HuntCooldownSeconds (clamped to 3600 before doubling).
        /// </summary>
        private void UpdateCounterattack()
        {
            if (Time.time < _nextCounterHitTime) return;
            int targetIndex = _counterTargetIndex;
            PlayerControllerB player = GetPlayer(targetIndex);
            if (player != null && player.isPlayerControlled && !player.isPlayerDead)
            {
                PlayAnimationClientRpc(_counterHitsDone == 0 ? "Attack" : "AttackHeavy");
                CounterStrikeClientRpc(targetIndex, Mathf.Clamp(Plugin.CounterAttackDamage.Value, 0, 999));
                Plugin.DebugLog("Counterstrike " + (_counterHitsDone + 1) + "/2 sent to player=" + targetIndex + ".");
            }
            _counterHitsDone++;
            if (_counterHitsDone < 2) { _nextCounterHitTime = Time.time + 0.7f; return; }

            _counterAttacking = false;
            _counterTargetIndex = -1;
            Vector3 flee;
            if (TryFindFleeDestination(targetIndex, out flee) && WarpEnderman(flee))
                Plugin.DebugLog("Counterattack flee was successful.");
            else Plugin.DebugLog("Counterattack flee teleport: no safe destination; starting double cooldown anyway.");

            BeginHuntCooldown(Mathf.Clamp(Plugin.HuntCooldownSeconds.Value, 0f, 3600f) * 2f);
            Plugin.DebugLog("Counterattack completed. Phase 3 duration x2. Priority=" + _priorityAttacker);
        }

        /// <summary>
        /// The attacker index is accepted but not used. The search is centred on the enemy itself,
        /// with a 22 m minimum distance.
        /// </summary>
        private bool TryFindFleeDestination(int attackerIndex, out Vector3 destination)
        {
            // A retreat around the Enderman, validated through
            // TryFindTeleportDestination.
            return TryFindTeleportDestination(transform.position, out destination, 22f);
        }

        [ClientRpc]
        private void CounterStrikeClientRpc(int playerIndex, int damage)
        {
            GameNetworkManager gameManager = GameNetworkManager.Instance;
            PlayerControllerB local = gameManager != null ? gameManager.localPlayerController : null;
            if (local == null || (int)local.playerClientId != playerIndex || local.isPlayerDead) return;
            local.DamagePlayer(damage, hasDamageSFX: true, callRPC: true, CauseOfDeath.Unknown);
        }

        /// <summary>
        /// FindGameObjectsWithTag throws UnityException for a tag that is not defined. That case is
        /// mapped to an empty array so zone resolution can fall back.
        /// </summary>
        private static GameObject[] FindNodes(string tag)
        {
            try { return GameObject.FindGameObjectsWithTag(tag); }
            catch (UnityException) { return new GameObject[0]; }
        }

        /// <summary>
        /// Returns the squared distance to the nearest non-null node, or +Infinity when there are
        /// none. Squared values are enough because callers only compare them.
        /// </summary>
        private static float NearestNodeDistance(Vector3 origin, GameObject[] nodes)
        {
            float best = float.PositiveInfinity;
            foreach (GameObject node in nodes)
                if (node != null) best = Mathf.Min(best, (node.transform.position - origin).sqrMagnitude);
            return best;
        }

        /// <summary>
        /// Caches the facility and exterior node sets, then sets the zone from whichever set has a
        /// node nearer the enemy. When neither set has nodes, the zone comes from
        /// enemyType.isOutsideEnemy.
        /// </summary>
        private void CacheAINodesAndResolveZone()
        {
            _insideNodes = FindNodes("AINode");
            _outsideNodes = FindNodes("OutsideAINode");
            float distanceInside = NearestNodeDistance(transform.position, _insideNodes);
            float distanceOutside = NearestNodeDistance(transform.position, _outsideNodes);
            if (!float.IsPositiveInfinity(distanceInside) || !float.IsPositiveInfinity(distanceOutside))
                _insideZone = distanceInside <= distanceOutside;
            else
                _insideZone = !enemyType.isOutsideEnemy;
            Plugin.DebugLog("Spawn region=" + (_insideZone ? "facility" : "exterior") + ", inside nodes=" + _insideNodes.Length + ", outside nodes=" + _outsideNodes.Length);
        }

        /// <summary>
        /// Accepts a NavMesh point as a landing spot only when every test passes. A downward ray
        /// from 1.4 m above must hit a solid, non-trigger, non-rigidbody collider within 0.32 m of
        /// the point's height. The surface must be flat enough, must not be a grabbable item or on
        /// a layer whose name contains Prop, Enemy or Player, and must not be small debris. The
        /// point must be at least 0.8 m from a NavMesh edge, and a 0.34 m capsule up to 2.8 m (1.95
        /// m when forEnderman is false) must be empty.
        /// </summary>
        private bool IsSafeFloorPosition(Vector3 point, bool forEnderman)
        {
            // This is intentionally independent from agent.areaMask.
            Vector3 origin = point + Vector3.up * 1.4f;
            RaycastHit hit;
            // The 2.6 m ray from 1.4 m above reaches 1.2 m below the point, so a floor slightly
            // under the NavMesh sample still counts.
            if (!Physics.Raycast(origin, Vector3.down, out hit, 2.6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return false;
            Collider collider = hit.collider;
            if (collider == null || collider.isTrigger || collider.attachedRigidbody != null) return false;
            // A normal.y of at least 0.87 allows slopes up to about 29.5 degrees.
            if (hit.normal.y < 0.87f || Mathf.Abs(hit.point.y - point.y) > 0.32f) return false;
            // Do not teleport onto props, physics bodies, enemies or other
            // vertical obstacles. Only floors/terrain/walkway should remain.
            if (collider.GetComponentInParent<GrabbableObject>() != null) return false;
            string layerName = LayerMask.LayerToName(collider.gameObject.layer);
            if (layerName.IndexOf("Prop", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (layerName.IndexOf("Enemy", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (layerName.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // Reject tiny props/debris even if their collider is not a GrabbableObject.
            if (collider.bounds.size.x < 1.15f && collider.bounds.size.z < 1.15f) return false;
            NavMeshHit edge;
            if (!NavMesh.FindClosestEdge(point, out edge, NavMesh.AllAreas) || edge.distance < 0.8f) return false;
            float height = forEnderman ? 2.8f : 1.95f;
            // The capsule starts 0.5 m up, so the floor collider itself does not count as an
            // obstruction.
            if (Physics.CheckCapsule(point + Vector3.up * 0.5f, point + Vector3.up * height, 0.34f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return false;
            return true;
        }

        /// <summary>
        /// Returns false as soon as any living, controlled player other than exemptIndex is closer
        /// than clearance. Because of that early exit, nearest may then cover only the players
        /// checked so far. It also returns false when no round exists, and nearest stays +Infinity
        /// if no player is counted.
        /// </summary>
        private bool IsFarFromPlayers(Vector3 candidate, int exemptIndex, float clearance, out float nearest)
        {
            nearest = float.PositiveInfinity;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return false;
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                if (i == exemptIndex) continue;
                PlayerControllerB player = round.allPlayerScripts[i];
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                float distance = Vector3.Distance(candidate, player.transform.position);
                nearest = Mathf.Min(nearest, distance);
                if (distance < clearance) return false;
            }
            return true;
        }

        /// <summary>
        /// Searches random points near AI nodes of the current zone for a spot between minimum and
        /// maximum metres from currentPosition that passes the floor and player-clearance tests.
        /// The highest score wins: distance from currentPosition plus 1.7 × the distance to the
        /// nearest player, capped at 150. For example, 30 m away with the nearest player 20 m off
        /// scores 30 + 34 = 64.
        /// </summary>
        private bool TryFindTeleportDestination(Vector3 currentPosition, out Vector3 destination, float minimumOverride = -1f)
        {
            destination = currentPosition;
            if (_random == null) return false;
            GameObject[] nodes = _insideZone ? _insideNodes : _outsideNodes;
            // An empty node cache triggers a fresh scan, which can also re-resolve _insideZone,
            // before giving up.
            if (nodes == null || nodes.Length == 0)
            {
                CacheAINodesAndResolveZone();
                nodes = _insideZone ? _insideNodes : _outsideNodes;
                if (nodes == null || nodes.Length == 0)
                {
                    Plugin.DebugLog("Teleport aborted: no AI floor nodes in " + (_insideZone ? "facility" : "exterior"));
                    return false;
                }
            }

            // The minimum is minimumOverride when positive, otherwise TeleportMinDistance with a
            // floor of 5. The maximum is always at least minimum + 1, so the range is never empty.
            float minimum = minimumOverride > 0f ? minimumOverride : Mathf.Max(5f, Plugin.TeleportMinDistance.Value);
            float maximum = Mathf.Max(minimum + 1f, Plugin.TeleportMaxDistance.Value);
            float requiredClearance = Mathf.Clamp(Plugin.MinDistanceFromPlayers.Value, 0f, 200f);
            // A destination farther from all active players is preferred;
            // distance from the victim remains the primary requested range.
            float bestScore = float.NegativeInfinity;
            bool found = false;
            // The number of samples is three per node, clamped to 75–280. Ten nodes give 75, and
            // fifty give 150.
            int candidates = Mathf.Clamp(nodes.Length * 3, 75, 280);
            for (int attempt = 0; attempt < candidates; attempt++)
            {
                GameObject node = nodes[_random.Next(nodes.Length)];
                if (node == null) continue;
                float angle = (float)(_random.NextDouble() * Math.PI * 2.0);
                float offset = (float)_random.NextDouble() * 1.6f;
                // Each sample is jittered up to 1.6 m around the node and must snap to the NavMesh
                // within 1.65 m, staying within 1.25 m of the node's height.
                Vector3 raw = node.transform.position + new Vector3(Mathf.Cos(angle) * offset, 0f, Mathf.Sin(angle) * offset);
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(raw, out hit, 1.65f, NavMesh.AllAreas)) continue;
                if (Mathf.Abs(hit.position.y - node.transform.position.y) > 1.25f) continue;
                float victimDistance = Vector3.Distance(currentPosition, hit.position);
                if (victimDistance < minimum || victimDistance > maximum) continue;
                if (!IsSafeFloorPosition(hit.position, true)) continue;
                float nearestPlayer;
                // The exempt index is -1, so the capture victim also counts toward clearance from
                // currentPosition.
                if (!IsFarFromPlayers(hit.position, -1, requiredClearance, out nearestPlayer)) continue;
                float score = victimDistance + Mathf.Min(nearestPlayer, 150f) * 1.7f;
                // The 0.08 m lift keeps the warp or player teleport just above the floor surface.
                if (score > bestScore) { bestScore = score; destination = hit.position + Vector3.up * 0.08f; found = true; }
            }
            if (!found)
                Plugin.DebugLog("Teleport cancelled: none of " + candidates + " AI-node candidates passed safety/distance tests (min=" + minimum + ", clearance=" + requiredClearance + ").");
            return found;
        }

        /// <summary>
        /// Searches nodes of the other zone, rescanning by tag if the cache is empty. A spot must
        /// pass the floor test, keep clearance (at least 3.5 m) from every player except the
        /// victim, and lie 14 m or more from victimOrigin. Score = min(nearest player, 100) + 0.08
        /// × victim distance, so clearance dominates.
        /// </summary>
        private bool TryFindOppositeZoneDestination(Vector3 victimOrigin, out Vector3 destination)
        {
            destination = transform.position;
            GameObject[] nodes = _insideZone ? _outsideNodes : _insideNodes;
            if (nodes == null || nodes.Length == 0) nodes = FindNodes(_insideZone ? "OutsideAINode" : "AINode");
            if (nodes == null || nodes.Length == 0 || _random == null) return false;
            float score = float.NegativeInfinity;
            bool found = false;
            for (int attempt = 0, candidates = Mathf.Clamp(nodes.Length * 3, 80, 260); attempt < candidates; attempt++)
            {
                GameObject node = nodes[_random.Next(nodes.Length)];
                if (node == null) continue;
                // Jitter is a square of ±1.2 m around the node. The NavMesh snap radius is 1.4 m,
                // and the height must stay within 1.3 m of the node.
                Vector3 raw = node.transform.position + new Vector3((float)(_random.NextDouble() - 0.5) * 2.4f, 0f, (float)(_random.NextDouble() - 0.5) * 2.4f);
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(raw, out hit, 1.4f, NavMesh.AllAreas)) continue;
                if (Mathf.Abs(hit.position.y - node.transform.position.y) > 1.3f) continue;
                if (!IsSafeFloorPosition(hit.position, true)) continue;
                float nearest;
                if (!IsFarFromPlayers(hit.position, _victimIndex, Mathf.Clamp(Plugin.MinDistanceFromPlayers.Value, 3.5f, 200f), out nearest)) continue;
                float victimDistance = Vector3.Distance(victimOrigin, hit.position);
                if (victimDistance >= 14f)
                {
                    float value = Mathf.Min(nearest, 100f) + victimDistance * 0.08f;
                    if (value > score) { score = value; destination = hit.position + Vector3.up * 0.08f; found = true; }
                }
            }
            if (!found) Plugin.DebugLog("Cross-zone attempt failed: no safe floor in opposite zone; using normal rules.");
            return found;
        }

        /// <summary>
        /// Finds an exterior landing 5–28 m from the ship's outside spawn point, and only while the
        /// ship has landed and is not leaving. Two out of three attempts sample outside nodes, and
        /// every third samples a 7–24 m ring around the door. The score peaks at 14 m from the
        /// door, with a small bonus of at most 2.1 for player clearance.
        /// </summary>
        private bool TryFindShipFallbackDestination(out Vector3 destination)
        {
            destination = transform.position;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || !round.shipHasLanded || round.shipIsLeaving || round.outsideShipSpawnPosition == null || _random == null) return false;
            Vector3 door = round.outsideShipSpawnPosition.position;
            GameObject[] nodes = _outsideNodes;
            if (nodes == null || nodes.Length == 0) nodes = FindNodes("OutsideAINode");
            float score = float.NegativeInfinity;
            bool found = false;
            for (int attempt = 0, candidates = 96; attempt < candidates; attempt++)
            {
                Vector3 raw;
                if (nodes != null && nodes.Length > 0 && attempt % 3 != 0)
                {
                    GameObject node = nodes[_random.Next(nodes.Length)];
                    if (node == null) continue;
                    raw = node.transform.position;
                }
                else
                {
                    float angle = (float)(_random.NextDouble() * Math.PI * 2.0);
                    float ring = Mathf.Lerp(7f, 24f, (float)_random.NextDouble());
                    raw = door + new Vector3(Mathf.Cos(angle) * ring, 0f, Mathf.Sin(angle) * ring);
                }
                // This horizontal pre-check drops node samples beyond 28 m before the costlier
                // NavMesh and physics tests.
                if (Vector3.Distance(new Vector3(raw.x, door.y, raw.z), door) > 28f) continue;
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(raw, out hit, 2f, NavMesh.AllAreas)) continue;
                if (Mathf.Abs(hit.position.y - door.y) > 6f) continue;
                float doorDistance = Vector3.Distance(hit.position, door);
                if (doorDistance < 5f || doorDistance > 28f) continue;
                if (!IsSafeFloorPosition(hit.position, true)) continue;
                float nearest;
                if (!IsFarFromPlayers(hit.position, _victimIndex, 3.5f, out nearest)) continue;
                // For example, a spot 14 m from the door with the nearest player 30 m off scores 0
                // + 2.1. A spot 20 m out scores about -6 + bonus, so the door distance dominates.
                float value = -Mathf.Abs(doorDistance - 14f) + Mathf.Min(nearest, 30f) * 0.07f;
                if (value > score) { destination = hit.position + Vector3.up * 0.08f; score = value; found = true; }
            }
            return found;
        }


        /// <summary>
        /// Tries 56 points on a ring of ApproachTeleportRadius (clamped to 4.8–15) around a
        /// same-zone target. Each candidate is jittered by ±0.7 m and must end within 1.6 m of the
        /// ring. It must also be at least 8 m from the enemy's current spot, pass the floor test,
        /// and keep 4.5 m from other players. The point closest to the exact ring radius wins.
        /// </summary>
        private bool TryFindApproachDestination(PlayerControllerB target, out Vector3 destination)
        {
            destination = transform.position;
            if (target == null || _random == null || agent == null || !agent.enabled || !target.isPlayerControlled || target.isPlayerDead || target.isInsideFactory != _insideZone) return false;
            float ring = Mathf.Clamp(Plugin.ApproachTeleportRadius.Value, 4.8f, 15f);
            float bestScore = float.NegativeInfinity;
            bool found = false;
            for (int attempt = 0; attempt < 56; attempt++)
            {
                float angle = (float)(_random.NextDouble() * Math.PI * 2.0);
                float candidateDistance = ring + ((float)_random.NextDouble() - 0.5f) * 1.4f;
                Vector3 raw = target.transform.position + new Vector3(Mathf.Cos(angle) * candidateDistance, 0f, Mathf.Sin(angle) * candidateDistance);
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(raw, out hit, 1.25f, agent.areaMask)) continue;
                // The 1.25 m height limit keeps the landing on the target's own floor level.
                if (Mathf.Abs(hit.position.y - target.transform.position.y) > 1.25f) continue;
                float distance = Vector3.Distance(hit.position, target.transform.position);
                if (Mathf.Abs(distance - ring) > 1.6f) continue;
                if (Vector3.Distance(hit.position, transform.position) < 8f) continue;
                if (!IsSafeFloorPosition(hit.position, true)) continue;
                float nearest;
                if (!IsFarFromPlayers(hit.position, _victimIndex, 4.5f, out nearest)) continue;
                float score = -Mathf.Abs(distance - ring);
                if (score > bestScore) { destination = hit.position + Vector3.up * 0.08f; bestScore = score; found = true; }
            }
            return found;
        }
        /// <summary>
        /// Picks a forward hop toward the target for a blink chain. Samples lie about
        /// ChaseBlinkStepDistance (clamped to 4–15) along the line, scaled by 0.75–1.15, and up to
        /// 3 m to either side. Each must cut the gap by at least 2.5 m without coming closer than
        /// max(4.8, ring − 0.75). Score = metres gained − 0.25 × |hop length − preferred|. It
        /// refuses when the horizontal gap is under 10 m.
        /// </summary>
        private bool TryFindChaseStepDestination(PlayerControllerB target, out Vector3 destination)
        {
            destination = transform.position;
            if (target == null || _random == null || agent == null || !agent.enabled || !target.isPlayerControlled || target.isPlayerDead || target.isInsideFactory != _insideZone) return false;
            Vector3 origin = transform.position;
            Vector3 toward = target.transform.position - origin; toward.y = 0f;
            float current = toward.magnitude;
            if (current < 10f) return false;
            Vector3 dir = toward / current;
            // side is the horizontal perpendicular to dir and spreads the samples laterally.
            Vector3 side = new Vector3(-dir.z, 0f, dir.x);
            float preferred = Mathf.Clamp(Plugin.ChaseBlinkStepDistance.Value, 4f, 15f);
            float bestScore = float.NegativeInfinity;
            bool found = false;
            for (int attempt = 0; attempt < 84; attempt++)
            {
                float along = preferred * Mathf.Lerp(0.75f, 1.15f, (float)_random.NextDouble());
                float lateral = Mathf.Lerp(-3f, 3f, (float)_random.NextDouble());
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(origin + dir * along + side * lateral, out hit, 1.9f, agent.areaMask)) continue;
                if (Mathf.Abs(hit.position.y - origin.y) > 1.6f) continue;
                float walked = Vector3.Distance(hit.position, origin);
                // For example, with a preferred step of 8, a hop counts only if it is between 3.5
                // m and 11.6 m long.
                if (walked < 3.5f || walked > preferred * 1.45f) continue;
                float nextDistance = Vector3.Distance(hit.position, target.transform.position);
                if (nextDistance > Vector3.Distance(origin, target.transform.position) - 2.5f) continue;
                if (nextDistance < Mathf.Max(4.8f, Plugin.ApproachTeleportRadius.Value - 0.75f)) continue;
                if (!IsSafeFloorPosition(hit.position, true)) continue;
                float nearest;
                if (!IsFarFromPlayers(hit.position, _victimIndex, 3.5f, out nearest)) continue;
                float score = (current - nextDistance) - Mathf.Abs(walked - preferred) * 0.25f;
                if (score > bestScore) { destination = hit.position + Vector3.up * 0.08f; bestScore = score; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Casts from `from` to `to` and treats the view as blocked by the first collider hit that
        /// belongs neither to this enemy nor to any player. Because of that test, RaycastAll's
        /// unsorted order does not matter. Points closer than 0.1 m always count as visible.
        /// </summary>
        private bool HasClearView(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance <= 0.1f) return true;
            RaycastHit[] hits = Physics.RaycastAll(from, delta / distance, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null) continue;
                Transform receiver = hit.transform;
                if (receiver == transform || receiver.IsChildOf(transform)) continue;
                if (receiver.GetComponentInParent<PlayerControllerB>() != null) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks whether the local camera sees this enemy within maxDistance and inside a cone
        /// whose cosine limit is angleDot, with nothing between them. With eyesOnly it aims at the
        /// eye transform, or 2.6 m up when there is none. Otherwise it aims at the body, 1.75 m up.
        /// </summary>
        private bool IsLocallyVisible(PlayerControllerB me, float angleDot, float maxDistance, bool eyesOnly)
        {
            if (me == null || me.isPlayerDead || me.gameplayCamera == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) return false;
            Vector3 cameraPosition = me.gameplayCamera.transform.position;
            Vector3 point = eyesOnly
                ? (eye != null ? eye.position : transform.position + Vector3.up * 2.6f)
                : transform.position + Vector3.up * 1.75f;
            Vector3 delta = point - cameraPosition;
            float distance = delta.magnitude;
            return distance > 0.1f && distance <= maxDistance && Vector3.Dot(me.gameplayCamera.transform.forward, delta / distance) >= angleDot && HasClearView(cameraPosition, point);
        }

        /// <summary>
        /// Every 0.1 s, builds up how long the local player has looked the enemy in the eye (within
        /// about 29.5 degrees, since the cosine limit is 0.87). Once the total reaches GazeSeconds,
        /// it asks the server to provoke, then waits 8 seconds before another report.
        /// </summary>
        private void DetectLocalEyeContact()
        {
            if (Time.time < _nextGazeTime) return;
            // lastTick is the previous _nextGazeTime, so lastTick − 0.1 is the previous tick time.
            float lastTick = _nextGazeTime; _nextGazeTime = Time.time + 0.1f;
            if (_holding || _counterAttacking || _pendingPostCaptureEscape || Time.time < _nextGazeNotify) return;
            GameNetworkManager gameManager = GameNetworkManager.Instance;
            PlayerControllerB me = gameManager != null ? gameManager.localPlayerController : null;
            if (me == null || me.isPlayerDead) return;
            bool staring = IsLocallyVisible(me, 0.87f, Mathf.Max(2f, Plugin.GazeDistance.Value), true);
            // Each tick adds the real time since the last tick, clamped to 0.05–0.3 s, and 0.12 s
            // on the very first tick. Looking away resets the total to zero. With GazeSeconds 1,
            // about ten ticks of continuous staring are needed.
            _eyeContactTime = staring ? _eyeContactTime + Mathf.Clamp(lastTick > 0f ? Time.time - (lastTick - 0.1f) : 0.12f, 0.05f, 0.3f) : 0f;
            if (_eyeContactTime < Mathf.Clamp(Plugin.GazeSeconds.Value, 0.1f, 5f)) return;
            _eyeContactTime = 0f;
            _nextGazeNotify = Time.time + 8f;
            // The local player's index in allPlayerScripts is what GazeServerRpc checks against
            // the sender's client ID.
            int index = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, me);
            if (index < 0) return;
            Plugin.DebugLog("Local gaze: player index=" + index + "; sending provocation to server.");
            GazeServerRpc(index);
        }

        /// <summary>
        /// Runs on each client for its own player. When the enemy's body is in view within about 51
        /// degrees (cosine 0.63) and within FearSightRange, it raises fear once per
        /// FearPulseCooldown.
        /// </summary>
        private void UpdateLocalFear()
        {
            if (!Plugin.FearOnSight.Value || Time.time < _nextFearPulse || _holding || _counterAttacking) return;
            GameNetworkManager gameManager = GameNetworkManager.Instance;
            PlayerControllerB me = gameManager != null ? gameManager.localPlayerController : null;
            if (!IsLocallyVisible(me, 0.63f, Mathf.Clamp(Plugin.FearSightRange.Value, 2f, 80f), false)) return;
            _nextFearPulse = Time.time + Mathf.Clamp(Plugin.FearPulseCooldown.Value, 1f, 120f);
            TriggerVanillaFear(me);
        }

        /// <summary>
        /// Finds, once per process, an instance method named JumpToFearLevel whose first parameter
        /// is a float. It calls that method with FearLevel clamped to 0–2 and fills any further
        /// parameters with their declared defaults, or with default values. Any exception is logged
        /// as a warning and does not propagate.
        /// </summary>
        private static void TriggerVanillaFear(PlayerControllerB me)
        {
            if (me == null) return;
            try
            {
                if (!_fearMethodSearched)
                {
                    _fearMethodSearched = true;
                    MethodInfo[] methods = typeof(PlayerControllerB).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    foreach (MethodInfo method in methods)
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        if (method.Name == "JumpToFearLevel" && parameters.Length >= 1 && parameters[0].ParameterType == typeof(float))
                        {
                            _fearMethod = method;
                            break;
                        }
                    }
                }
                if (_fearMethod == null)
                {
                    Plugin.DebugLog("Vanilla fear method unavailable on this game build.");
                    return;
                }
                // Extra parameters without defaults get a default instance for value types and
                // null for reference types, so the call works whatever the method's arity.
                ParameterInfo[] original = _fearMethod.GetParameters();
                object[] args = new object[original.Length];
                args[0] = Mathf.Clamp(Plugin.FearLevel.Value, 0f, 2f);
                for (int i = 1; i < args.Length; i++)
                    args[i] = original[i].HasDefaultValue ? original[i].DefaultValue : (original[i].ParameterType.IsValueType ? Activator.CreateInstance(original[i].ParameterType) : null);
                _fearMethod.Invoke(me, args);
                Plugin.DebugLog("Vanilla fear visual triggered for local viewer.");
            }
            catch (Exception exception)
            {
                Plugin.ModLogger?.LogWarning("Enderman fear visual failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Server-side turn toward the anger target during the roar, at 620 degrees per second on
        /// the horizontal plane only.
        /// </summary>
        private void FaceAngerTarget()
        {
            PlayerControllerB target = GetPlayer(_angerTargetIndex);
            if (target == null || target.isPlayerDead) return;
            Vector3 direction = target.transform.position - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.1f) return;
            Quaternion desired = Quaternion.LookRotation(direction);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, desired, 620f * Time.deltaTime);
        }

        [ClientRpc]
        private void StartRoarFacingClientRpc(int playerIndex, float seconds)
        {
            _clientRoarTarget = playerIndex;
            _clientRoarUntil = Time.time + seconds;
        }
        /// <summary>
        /// Makes playerIndex the provoked victim and stops the enemy. If no roar is running, a new
        /// one starts for AngerRoarSeconds (clamped to 1–10). If a roar is already running, only
        /// the target is switched and clients get the remaining time, so the roar animation is not
        /// restarted.
        /// </summary>
        private void BeginAngerRoar(int playerIndex, string reason)
        {
            if (_holding || _counterAttacking || isEnemyDead) return;
            _initialSearch = false;
            // refresh must be read before the fields below change, because it decides whether a
            // new roar starts.
            bool refresh = _roarUntil > Time.time;
            _angerTargetIndex = playerIndex;
            _victimIndex = playerIndex;
            targetPlayer = GetPlayer(playerIndex);
            _isProvoked = true;
            CancelChaseBlinkChain();
            if (agent != null && agent.enabled && agent.isOnNavMesh) { agent.isStopped = true; agent.ResetPath(); }
            SetWalkingState(false);
            if (refresh)
            {
                StartRoarFacingClientRpc(playerIndex, _roarUntil - Time.time);
                Plugin.DebugLog("Anger target changed during non-looping roar: " + playerIndex);
                return;
            }
            float duration = Mathf.Clamp(Plugin.AngerRoarSeconds.Value, 1f, 10f);
            _roarUntil = Time.time + duration;
            StartRoarFacingClientRpc(playerIndex, duration);
            PlayAnimationClientRpc("Roar");
            EmitCueClientRpc((byte)EndermanCue.Roar);
            _nextPathUpdate = 0f;
            Plugin.DebugLog("Anger started by " + reason + " player=" + playerIndex + ". Standing still for " + Plugin.AngerRoarSeconds.Value.ToString("0.##") + "s.");
        }

        /// <summary>
        /// Each machine applies the base hit and lowers its own enemyHP. The owner performs the
        /// kill once HP reaches 0. Hits with force 0 or less do nothing beyond the base call.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead || force <= 0) return;
            // The server registers the attacker directly. A client forwards only hits made by its
            // own local player, so each hit is reported once.
            if (playerWhoHit != null)
            {
                if (IsServer)
                {
                    int index = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, playerWhoHit);
                    if (index >= 0) RegisterAttack(index);
                }
                else
                {
                    GameNetworkManager gameManager = GameNetworkManager.Instance;
                    if (gameManager != null && playerWhoHit == gameManager.localPlayerController)
                        AttackServerRpc(Array.IndexOf(StartOfRound.Instance.allPlayerScripts, playerWhoHit));
                }
            }
            enemyHP -= force;
            Plugin.DebugLog("Hit force=" + force + ", remaining HP=" + enemyHP + ", owner=" + IsOwner);
            if (enemyHP <= 0 && IsOwner && !isEnemyDead) KillEnemyOnOwnerClient();
        }

        /// <summary>
        /// Records a physical attack on the server. It starts the attacker's retaliation counter at
        /// zero, makes them the priority target, and clears any pending gaze provoker. What follows
        /// depends on the current state: interrupt a grab, queue behind a counterattack, break off
        /// a rest phase with a roar, or roar or retarget during a hunt.
        /// </summary>
        private void RegisterAttack(int playerIndex)
        {
            if (!IsServer || isEnemyDead) return;
            PlayerControllerB attacker = GetPlayer(playerIndex);
            if (attacker == null || attacker.isPlayerDead || !attacker.isPlayerControlled) return;
            // Per-player retaliation counter at zero when first attacking.
            if (!_teleportsAfterAttack.ContainsKey(playerIndex)) _teleportsAfterAttack[playerIndex] = 0;
            _priorityAttacker = playerIndex;
            EmitCueClientRpc((byte)EndermanCue.Attack);
            _gazeProvoker = -1;
            // activeHunt must be captured before _isProvoked is forced true, otherwise every hit
            // would count as an already angry chase.
            bool activeHunt = _isProvoked && !_waitingBetweenHunts;
            _isProvoked = true;
            if (_holding)
            {
                InterruptCaptureForCounterattack(playerIndex);
            }
            else if (_counterAttacking)
            {
                Plugin.DebugLog("Another attacker queued during counterstrike: " + playerIndex);
            }
            else if (_waitingBetweenHunts)
            {
                _waitingBetweenHunts = false;
                _nextHuntTime = 0f;
                _nextRestTeleportTime = 0f;
                _nextRestWanderTime = 0f;
                // SelectNextTarget runs before the roar; BeginAngerRoar then makes the attacker
                // the victim.
                SelectNextTarget();
                BeginAngerRoar(playerIndex, "physical attack while roaming");
                Plugin.DebugLog("Attacked while roaming: phase 3 interrupted; priority is attacker.");
            }
            else
            {
                if (_roarUntil > Time.time)
                {
                    _angerTargetIndex = playerIndex;
                    _victimIndex = playerIndex;
                    targetPlayer = attacker;
                    // Do not restart Animator state: repeated hits only refresh the
                    // short warning window, otherwise the clip stays stuck on frame 0.
                    StartRoarFacingClientRpc(playerIndex, _roarUntil - Time.time);
                    Plugin.DebugLog("Hit during Roar: target updated, no animation restart.");
                }
                // Already in an angry chase/provoked pursuit: retarget
                // without roaring again.
                else if (activeHunt)
                {
                    _angerTargetIndex = playerIndex;
                    _victimIndex = playerIndex;
                    targetPlayer = attacker;
                    Plugin.DebugLog("Hit during angry chase: retargeted without a new Roar.");
                }
                else BeginAngerRoar(playerIndex, "physical attack");
            }
            int total; _successfulTeleports.TryGetValue(playerIndex, out total);
            Plugin.DebugLog("Physical attack by player=" + playerIndex + ", retaliatory teleports already used=" + _teleportsAfterAttack[playerIndex] + ", total teleports=" + total + (_counterAttacking ? "; counterattacking now" : _waitingBetweenHunts ? "; phase 3" : "; priority hunt"));
        }

        /// <summary>
        /// The server accepts a client's attack report only when the sender owns the named player
        /// and is within 10 m of the enemy.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void AttackServerRpc(int playerIndex, ServerRpcParams rpcParams = default)
        {
            if (!IsServer || isEnemyDead) return;
            PlayerControllerB attacker = GetPlayer(playerIndex);
            // Comparing actualClientId with the RPC sender stops one client from reporting an
            // attack for another player's slot.
            if (attacker == null || attacker.isPlayerDead || attacker.actualClientId != rpcParams.Receive.SenderClientId) return;
            if (Vector3.Distance(attacker.transform.position, transform.position) > 10f) return;
            RegisterAttack(playerIndex);
        }
        /// <summary>
        /// Accepts a client's eye-contact report only while the enemy is not busy with a grab, a
        /// counterattack or an escape. The sender must own the player, who must be eligible and
        /// within GazeDistance + 3 m (at least 7 m).
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void GazeServerRpc(int playerIndex, ServerRpcParams rpcParams = default)
        {
            if (!IsServer || isEnemyDead || _holding || _counterAttacking || _pendingPostCaptureEscape) return;
            PlayerControllerB player = GetPlayer(playerIndex);
            if (player == null || player.isPlayerDead || player.actualClientId != rpcParams.Receive.SenderClientId) return;
            if (!IsAvailable(playerIndex, true)) return;
            if (Vector3.Distance(player.transform.position, transform.position) > Mathf.Max(7f, Plugin.GazeDistance.Value + 3f)) return;
            // Do not turn from a physical rampage into a gaze hunt simply by staring.
            if (_priorityAttacker >= 0 && IsAvailable(_priorityAttacker, true)) return;
            // A player who is already the provoked anger target does not restart the roar by
            // staring again.
            if (_angerTargetIndex == playerIndex && _isProvoked) return;
            _gazeProvoker = playerIndex;
            // Staring during a rest phase ends it at once, clearing the rest timers the same way
            // RegisterAttack does.
            if (_waitingBetweenHunts) { _waitingBetweenHunts = false; _nextHuntTime = 0f; _nextRestTeleportTime = 0f; _nextRestWanderTime = 0f; }
            BeginAngerRoar(playerIndex, "eye contact");
            // The stare cue plays at most once every 15 seconds, however often the roar is
            // triggered.
            if (Time.time >= _nextStareSoundTime) { _nextStareSoundTime = Time.time + 15f; EmitCueClientRpc((byte)EndermanCue.Stare); }
            Plugin.DebugLog("Eyes provoked immediate angry chase of player=" + playerIndex + "; no physical-attack teleport penalty.");
        }

        [ClientRpc]
        private void ToggleHoldClientRpc(int playerIndex, bool enable)
        {
            GameNetworkManager gameManager = GameNetworkManager.Instance;
            PlayerControllerB me = gameManager != null ? gameManager.localPlayerController : null;
            if (me == null || (int)me.playerClientId != playerIndex) return;
            if (enable)
            {
                _localGrabGroundPosition = me.transform.position;
                _localGrabStartingPosition = me.transform.position;
                _localGrabStartTime = Time.time;
                _localGrabbedIndex = playerIndex;
                _localFrozen = true;
                me.inSpecialInteractAnimation = true;
                me.inAnimationWithEnemy = this;
                me.disableMoveInput = true;
            }
            else
            {
                UnfreezeLocalPlayer(me, true);
            }
        }

        /// <summary>
        /// Every client first updates the victim's zone flags when the region changed, so each copy
        /// of that player agrees on inside or outside. Then only the victim's own client unfreezes
        /// without restoring ground and is either killed by strangulation or teleported to
        /// destination.
        /// </summary>
        [ClientRpc]
        private void ResolveCaptureClientRpc(int playerIndex, bool kill, Vector3 destination, bool changeRegion = false, bool destinationInside = true)
        {
            if (changeRegion)
            {
                PlayerControllerB regionPlayer = GetPlayer(playerIndex);
                if (regionPlayer != null)
                {
                    regionPlayer.isInsideFactory = destinationInside;
                    regionPlayer.isInElevator = false;
                    regionPlayer.isInHangarShipRoom = false;
                }
            }
            GameNetworkManager gameManager = GameNetworkManager.Instance;
            PlayerControllerB me = gameManager != null ? gameManager.localPlayerController : null;
            if (me == null || (int)me.playerClientId != playerIndex) return;
            UnfreezeLocalPlayer(me);
            if (me.isPlayerDead) return;
            if (kill)
            {
                me.KillPlayer(Vector3.zero, true, CauseOfDeath.Strangulation);
            }
            else
            {
                me.TeleportPlayer(destination, false, 0f, false, true);
                // The flags are written again after TeleportPlayer, so the teleport cannot leave
                // older zone values on the local player.
                if (changeRegion) {
                    me.isInsideFactory = destinationInside;
                    me.isInElevator = false;
                    me.isInHangarShipRoom = false;
                }
            }
        }
        /// <summary>
        /// Moves the frozen local player over 0.75 s, with SmoothStep easing, from the grab
        /// position to a point GrabHoldDistance (1.1–3 m) in front of the enemy. That point is
        /// GrabLiftHeight (0.25–1.4 m) above the original ground height. For example, 0.375 s into
        /// the grab, SmoothStep gives 0.5, so the player is halfway.
        /// </summary>
        private void UpdateLocalLift()
        {
            if (!_localFrozen) return;
            GameNetworkManager gameManager = GameNetworkManager.Instance;
            PlayerControllerB me = gameManager != null ? gameManager.localPlayerController : null;
            if (me == null || me.isPlayerDead || (int)me.playerClientId != _localGrabbedIndex) return;
            float height = Mathf.Clamp(Plugin.GrabLiftHeight.Value, 0.25f, 1.4f);
            float forward = Mathf.Clamp(Plugin.GrabHoldDistance.Value, 1.1f, 3f);
            Vector3 holdDestination = transform.position + transform.forward * forward;
            Vector3 target = new Vector3(holdDestination.x, _localGrabGroundPosition.y + height, holdDestination.z);
            float normalized = Mathf.Clamp01((Time.time - _localGrabStartTime) / 0.75f);
            normalized = Mathf.SmoothStep(0f, 1f, normalized);
            me.transform.position = Vector3.Lerp(_localGrabStartingPosition, target, normalized);
        }

        /// <summary>
        /// Returns control to the local player. restoreGround is used only for a plain release, and
        /// a living player is then teleported back to where they were grabbed. It does nothing when
        /// this client is not frozen.
        /// </summary>
        private void UnfreezeLocalPlayer(PlayerControllerB me, bool restoreGround = false)
        {
            if (!_localFrozen) return;
            me.inSpecialInteractAnimation = false;
            me.inAnimationWithEnemy = null;
            me.disableMoveInput = false;
            _localFrozen = false;
            _localGrabbedIndex = -1;
            if (restoreGround && !me.isPlayerDead) me.TeleportPlayer(_localGrabGroundPosition, false, 0f, false, true);
        }

        /// <summary>
        /// The last state sent is cached, so the walk or idle animation RPC goes out only on a
        /// change and not every frame.
        /// </summary>
        private void SetWalkingState(bool walking)
        {
            if (_isWalking == walking) return;
            _isWalking = walking;
            PlayAnimationClientRpc(walking ? "Walk" : "Idle");
        }

        [ClientRpc]
        private void PlayAnimationClientRpc(string clip)
        {
            // The runtime animator child is preferred. The Animator crossfade of 0.12 s is used
            // only when no such child exists and a controller is assigned.
            EndermanRuntimeAnimator runtime = GetComponentInChildren<EndermanRuntimeAnimator>(true);
            if (runtime != null) { runtime.Play(clip); return; }
            if (creatureAnimator != null && creatureAnimator.runtimeAnimatorController != null) creatureAnimator.CrossFadeInFixedTime(clip, 0.12f);
        }

        [ClientRpc]
        private void EmitDeathClientRpc(Vector3 position, Quaternion rotation)
        {
            SpawnDeathVisualLocally(position, rotation);
        }

        /// <summary>
        /// Plays the death cue, hides the live model's renderers, and spawns a separate object at
        /// the death pose. That object plays the Death clip and gets a finale component timed to
        /// the clip's length (at least 1 s, default 3 s, clamped to 0.5–12). The flag makes this
        /// run once per machine, and any failure is logged as an error.
        /// </summary>
        private void SpawnDeathVisualLocally(Vector3 position, Quaternion rotation)
        {
            if (_deathVisualEmitted) return;
            _deathVisualEmitted = true;
            Plugin.ModLogger?.LogInfo("Enderman Death visual spawned locally; purple finale scheduled.");
            EndermanSounds.PlayAt(EndermanCue.Death, position);
            try
            {
                EndermanRuntimeAnimator oldRuntime = GetComponentInChildren<EndermanRuntimeAnimator>(true);
                if (oldRuntime != null) foreach (Renderer renderer in oldRuntime.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                GameObject detached = new GameObject("MutantEnderman_DeathAnimation");
                detached.transform.SetPositionAndRotation(position, rotation);
                EndermanRuntimeAnimator runtime = EndermanRuntimeVisual.Create(detached.transform).GetComponent<EndermanRuntimeAnimator>();
                if (runtime != null) runtime.Play("Death");
                float deathDuration = 3f;
                if (EndermanRuntimeVisual.Clips != null)
                    foreach (EndermanRuntimeVisual.ClipData clip in EndermanRuntimeVisual.Clips)
                        if (clip != null && clip.name == "Death") deathDuration = Mathf.Max(1f, clip.duration);
                detached.AddComponent<EndermanDeathVisualFinale>().Initialize(Mathf.Clamp(deathDuration, 0.5f, 12f));
                Plugin.DebugLog("Detached Death visual playing " + deathDuration.ToString("0.##") + "s; purple poof will appear just before it vanishes.");
            }
            catch (Exception e) { Plugin.ModLogger?.LogError("Death animation visual failed: " + e); }
        }

        /// <summary>
        /// An ordinary death (destroy false) shows the death visual: the server broadcasts it once
        /// and a client shows it locally if it has not already. Every machine then releases a
        /// frozen local player, and the server drops its hold. Busy states are cleared before the
        /// base kill so no timer can act on a dead enemy.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            if (!destroy)
            {
                if (IsServer && !_deathRpcSent)
                {
                    _deathRpcSent = true;
                    EmitDeathClientRpc(transform.position, transform.rotation);
                    Plugin.DebugLog("Lethal hit: Death RPC dispatched once.");
                }
                else if (!IsServer && !_deathVisualEmitted)
                {
                    SpawnDeathVisualLocally(transform.position, transform.rotation);
                }
            }
            if (_localFrozen)
            {
                GameNetworkManager gameManager = GameNetworkManager.Instance;
                if (gameManager != null && gameManager.localPlayerController != null)
                    UnfreezeLocalPlayer(gameManager.localPlayerController);
            }
            if (IsServer && _holding)
            {
                ToggleHoldClientRpc(_victimIndex, false);
                _holding = false;
            }
            _counterAttacking = false;
            _roarUntil = 0f;
            CancelChaseBlinkChain();
            _waitingBetweenHunts = false;
            _pendingPostCaptureEscape = false;
            // IsServer is read before base.KillEnemy, so the release decision uses the value from
            // before the base call.
            bool wasServer = IsServer;
            base.KillEnemy(destroy);
            if (wasServer) Plugin.ReleaseLiveSpawn(this);
        }

        public override void OnNetworkDespawn()
        {
            // The live-spawn claim is released on the server here as well as in KillEnemy, so an
            // instance that despawns without dying also gives up its claim.
            if (IsServer) Plugin.ReleaseLiveSpawn(this);
            base.OnNetworkDespawn();
        }
    }
}
