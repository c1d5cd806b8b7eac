/*
 * Loads the mod as a BepInEx plugin. At startup it runs this assembly's runtime RPC initializers,
 * strips retired keys from the existing config file, binds the editable settings and rewrites a
 * few specific stored values. It then starts sound loading and, when either spawn pool is enabled
 * with a positive weight, builds one networked enemy prefab and registers it with LethalLib for
 * the indoor and/or outdoor pools. Other code reads the static fields as settings; the
 * FixedConfigValue fields hold constants that are not bound to the file. At runtime one static
 * slot records the live Enderman: TryClaimLiveSpawn fills it, and ReleaseLiveSpawn or the ship
 * phase empties it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LethalLib.Modules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace MutantEndermanV81
{
    /// <summary>
    /// The BepInDependency on evaisa.lethallib makes BepInEx load LethalLib first, which
    /// RegisterSharedEnemy needs for NetworkPrefabs and Enemies.
    /// </summary>
    [BepInPlugin("community.mutantenderman.v81", "Mutant Enderman V81", "0.2.7")]
    [BepInDependency("evaisa.lethallib")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake and null until then, so ModLogger and DebugLog do nothing before the
        /// plugin has loaded.
        /// </summary>
        internal static Plugin Instance;
        internal static ConfigEntry<bool> SpawnInside;
        internal static ConfigEntry<bool> SpawnOutside;
        internal static ConfigEntry<string> MoonRules;
        internal static ConfigEntry<int> InsideWeight;
        internal static ConfigEntry<int> OutsideWeight;

        /// <summary>
        /// These values are fixed in code and not bound to the config file; callers read them
        /// through .Value in the same way as the ConfigEntry fields.
        /// </summary>
        internal static readonly FixedConfigValue<float> GrabLiftHeight = new(0.75f);
        internal static readonly FixedConfigValue<float> GrabHoldDistance = new(1.75f);
        internal static readonly FixedConfigValue<bool> AllowExteriorTeleport = new(true);
        internal static readonly FixedConfigValue<bool> ApproachTeleportEnabled = new(true);
        internal static readonly FixedConfigValue<bool> DeathParticlesEnabled = new(true);

        internal static readonly FixedConfigValue<float> SearchNoticeRange = new(35f);
        internal static readonly FixedConfigValue<bool> TeleportParticlesEnabled = new(true);
        internal static readonly FixedConfigValue<bool> TeleportParticlesPreferBracken = new(true);
        internal static readonly FixedConfigValue<bool> ShipFallbackEnabled = new(true);
        internal static readonly FixedConfigValue<bool> FearOnSight = new(true);
        internal static readonly FixedConfigValue<float> FearSightRange = new(25f);
        internal static readonly FixedConfigValue<float> FearLevel = new(1.3f);
        internal static readonly FixedConfigValue<float> FearPulseCooldown = new(45f);
        internal static readonly FixedConfigValue<bool> SoundEnabled = new(true);
        internal static readonly FixedConfigValue<float> SoundVolume = new(1.2f);
        internal static readonly FixedConfigValue<float> VoiceFullVolumeDistance = new(12f);
        internal static readonly FixedConfigValue<float> VoiceMaxDistance = new(70f);
        internal static readonly FixedConfigValue<float> SfxFullVolumeDistance = new(6f);
        internal static readonly FixedConfigValue<float> SfxMaxDistance = new(30f);
        internal static readonly FixedConfigValue<float> IdleSoundMinInterval = new(10f);
        internal static readonly FixedConfigValue<float> IdleSoundMaxInterval = new(24f);
        /// <summary>
        /// Bound in Awake and null until then, so reading .Value before Awake has run throws.
        /// </summary>
        internal static ConfigEntry<float> HoldSeconds;
        internal static ConfigEntry<int> TeleportsBeforeKill;
        internal static ConfigEntry<int> TeleportsAfterAttackBeforeKill;
        internal static ConfigEntry<float> StalkSpeed;
        internal static ConfigEntry<float> ProvokedSpeed;
        internal static ConfigEntry<float> DetectionDistance;
        internal static ConfigEntry<float> GrabDistance;
        internal static ConfigEntry<float> GazeSeconds;
        internal static ConfigEntry<float> GazeDistance;
        internal static ConfigEntry<int> HitPoints;
        internal static ConfigEntry<float> TeleportMinDistance;
        internal static ConfigEntry<float> TeleportMaxDistance;
        internal static ConfigEntry<float> MinDistanceFromPlayers;
        internal static ConfigEntry<float> PostCaptureEscapeDelay;
        internal static ConfigEntry<float> ApproachTeleportRadius;
        internal static ConfigEntry<float> ApproachTeleportCooldown;
        internal static ConfigEntry<float> ApproachTeleportMinChaseDistance;
        internal static ConfigEntry<bool> ChaseBlinkChainEnabled;
        internal static ConfigEntry<float> ChaseBlinkChainChance;
        internal static ConfigEntry<float> ChaseBlinkStepDistance;
        internal static ConfigEntry<float> ChaseBlinkStepInterval;
        internal static ConfigEntry<int> ChaseBlinkMaxSteps;
        internal static ConfigEntry<float> CrossZoneChance;
        
        /// <summary>
        /// Tracks the one live Enderman for the whole lobby. Null or a dead instance means the slot
        /// is open. ReleaseLiveSpawn clears it, and Update clears it while the ship is in its ship
        /// phase.
        /// </summary>
        private static MutantEndermanAI _activeSpawn;

        internal static ConfigEntry<float> TeleportParticlesIntensity;
        internal static ConfigEntry<float> HuntCooldownSeconds;
        internal static ConfigEntry<float> RestTeleportMinInterval;
        internal static ConfigEntry<float> RestTeleportMaxInterval;
        internal static ConfigEntry<int> CounterAttackDamage;
        internal static ConfigEntry<float> AngerRoarSeconds;
        internal static ConfigEntry<bool> Logging;

        /// <summary>
        /// Null until Awake assigns Instance, which is why static callers write ModLogger?.
        /// </summary>
        internal static ManualLogSource ModLogger => Instance != null ? Instance.Logger : null;

        /// <summary>
        /// Guards InitializePatchedRpcs so the initializers run at most once per process, even if
        /// Awake runs again.
        /// </summary>
        private static bool _patchedRpcsInitialized;

        // Intentionally shares one enemy contingent across the entire lobby:
        // natural spawning cannot create a second live Enderman anywhere while one lives.
        internal static bool TryClaimLiveSpawn(MutantEndermanAI spawned)
        {
            // Refuses while another instance is still alive; a dead holder is simply replaced.
            // Example: the slot holds A with isEnemyDead false, so B asks and gets false; once A
            // dies, B asks and is stored. A second call from the same live instance also returns
            // false, because it is now the live holder.
            if (spawned == null) return false;
            if (_activeSpawn != null && !_activeSpawn.isEnemyDead) return false;
            _activeSpawn = spawned;
            ModLogger?.LogInfo("[MutantEnderman Spawn] Natural/manual candidate accepted. Exactly one live Enderman permitted.");
            return true;
        }

        internal static void ReleaseLiveSpawn(MutantEndermanAI defeated)
        {
            // Only the current holder can reopen the slot, so releasing a stale or different
            // instance leaves the live claim untouched.
            if (!ReferenceEquals(_activeSpawn, defeated)) return;
            _activeSpawn = null;
            // Sets the spawn counter on the shared EnemyType back to zero; RegisterSharedEnemy
            // gives that type a MaxCount of 1.
            if (defeated.enemyType != null) defeated.enemyType.numberSpawned = 0;
            ModLogger?.LogInfo("[MutantEnderman Spawn] Slot reopened after death/despawn. Future spawns use normal Moon Rules and inside/outside weights; no forced replacement.");
        }

        private void Update()
        {
            var start = StartOfRound.Instance;
            // Checked every frame. Emptying the slot during the ship phase means a holder left
            // from the last round cannot make TryClaimLiveSpawn refuse in the next one.
            // numberSpawned is not reset here.
            if (start != null && start.inShipPhase) _activeSpawn = null;
        }

        /// <summary>
        /// Calls, by hand, this assembly's static methods that carry the
        /// RuntimeInitializeOnLoadMethod attribute, and counts the successful calls for the log
        /// line at the end.
        /// </summary>
        private static void InitializePatchedRpcs()
        {
            // The flag is set before the loop, so a failure partway through is not retried on a
            // later call.
            if (_patchedRpcsInitialized)
                return;
            _patchedRpcsInitialized = true;
            int invoked = 0;
            // Only static methods are examined, public or not, and only attributes declared
            // directly on the method, since inherit is false. Each match is invoked with no
            // arguments.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0)
                        continue;
                    try
                    {
                        method.Invoke(null, null);
                        invoked++;
                    }
                    catch (Exception e)
                    {
                        // The error is logged with the method name and then rethrown. Awake calls
                        // this outside its try block, so the exception leaves Awake before
                        // Instance is set or any setting is bound.
                        Debug.LogError("[Mutant Enderman] RPC initializer failed: " + type.FullName + "." + method.Name + " - " + e);
                        throw;
                    }
                }
            }
            Debug.Log("[Mutant Enderman] Runtime RPC initializers invoked: " + invoked);
        }

        /// <summary>
        /// The steps run in this order: RPC initializers, Instance, config cleanup, bindings, value
        /// rewrites, the Detailed Logs bind, then assets and registration. Everything from loading
        /// the visual onward sits inside a try, so a failure there is only logged.
        /// </summary>
        private void Awake()
        {
            // Runs before Instance is assigned, so the RPC initializers cannot rely on
            // Plugin.Instance or ModLogger.
            InitializePatchedRpcs();

            Instance = this;
            // Rewrites the file and reloads Config before any Bind call, so every entry below is
            // created from the cleaned file.
            RemoveLegacyHiddenSettings();
            SpawnInside = Config.Bind("Spawn", "Inside", true,
                "Allows the Mutant Enderman to spawn NATURALLY inside the facility.\n" +
                "true = added to the indoor spawn pool; false = no natural indoor spawns.\n" +
                "Manual spawning with tools such as Imperium is unaffected. This is the SAME enemy type used outdoors.");
            SpawnOutside = Config.Bind("Spawn", "Outside", true,
                "Allows the SAME Mutant Enderman to spawn NATURALLY outside the facility.\n" +
                "true = added to the outdoor spawn pool; false = no natural outdoor spawns.\n" +
                "Disabling both Inside and Outside only prevents natural spawning. It does not disable manual spawns or the AI's teleport behavior.");
            MoonRules = Config.Bind("Spawn", "Moon Rules", "all:30",
                "Controls which moons or moon groups allow this enemy and their spawn WEIGHT.\n" +
                "Examples: all:30 | vanilla:25 | modded:50 | Titan:100 | Gloom:0 | none.\n" +
                "Named moons override group rules; 0 blocks that moon. Weights are NOT percentage chances.\n" +
                "Combine with Inside Weight and Outside Weight to adjust how often the enemy appears.");
            // Read twice in RegisterSharedEnemy: as the gate for indoor registration and as the
            // value passed to MoonRuleParser.Scale. A value of 0 or below skips the indoor pool
            // entirely.
            InsideWeight = Config.Bind("Spawn", "Inside Weight", 20,
                "RELATIVE indoor spawn weight, NOT a percentage chance.\n" +
                "0 = disables natural indoor spawning; higher values make the Enderman more common relative to other enemies in the pool.\n" +
                "Affected by Moon Rules and still limited by the game's spawn rules.");
            OutsideWeight = Config.Bind("Spawn", "Outside Weight", 20,
                "RELATIVE outdoor spawn weight, NOT a percentage chance.\n" +
                "0 = disables natural outdoor spawning; higher values favor the Enderman over other outdoor enemies.\n" +
                "Moon Rules and moon spawn limits still apply. This does NOT create a second enemy type.");
            HoldSeconds = Config.Bind("Grab", "Hold Duration", 5f,
                "Time in SECONDS that the Enderman holds a player before teleporting or killing them.\n" +
                "Default: 5 seconds. Effective range: 0.5 to 60 seconds.\n" +
                "If another player hits the Enderman during the grab, it releases the victim and counterattacks regardless of this setting.");
            TeleportsBeforeKill = Config.Bind("Grab", "Teleports Before Kill", 4,
                "Number of COMPLETED teleports a player can survive under the normal rules.\n" +
                "Default: 4. The following capture (the fifth) is lethal.\n" +
                "Cancelled or failed teleports do not count. Retaliation against a player who hits the Enderman may kill them sooner.");
            TeleportsAfterAttackBeforeKill = Config.Bind("Aggression", "Teleports After Attack Before Kill", 1,
                "Number of ADDITIONAL teleports a player can survive after successfully HITTING the Enderman.\n" +
                "Default: 1. The next teleport is survivable, but the following capture is lethal.\n" +
                "If the player already survived 4 teleports, their next capture is immediately lethal. Repeated hits do NOT reset this limit.\n" +
                "Eye contact triggers anger but does NOT activate this shorter retaliation limit.");
            TeleportMinDistance = Config.Bind("Teleport", "Minimum Distance", 45f,
                "MINIMUM distance, in METERS, for a LONG teleport that carries the captured player away.\n" +
                "Default: 45 m. If no safe floor exists far enough away, the capture is cancelled.\n" +
                "This does not control short teleports during a chase.");
            TeleportMaxDistance = Config.Bind("Teleport", "Maximum Distance", 240f,
                "Preferred MAXIMUM search distance, in METERS, for a LONG teleport with the captured player.\n" +
                "Default: 240 m. This does not permit leaving the map or bypassing NavMesh safety checks.\n" +
                "The destination must also satisfy Minimum Distance and Minimum Player Clearance.");
            MinDistanceFromPlayers = Config.Bind("Teleport", "Minimum Player Clearance", 25f,
                "Minimum distance, in METERS, between the victim's teleport destination and every other living player.\n" +
                "Default: 25 m. The captured victim is excluded from this check.\n" +
                "Higher values isolate destinations but may cause teleports to fail on small maps. Effective range: 0 to 200 m.");
            CrossZoneChance = Config.Bind("Teleport", "Cross Zone Grab Chance", 0.05f,
                "Chance per successful NON-LETHAL grab to carry the target between the facility and the exterior.\n" +
                "Default: 0.05 = 5%. Set 0 to disable or 1 to attempt every capture.\n" +
                "The roll is made ONCE per capture by the host. It only succeeds if a safe floor is found in the opposite zone; otherwise normal teleport rules apply.");
            PostCaptureEscapeDelay = Config.Bind("Teleport", "Escape Delay After Arrival", 0.7f,
                "Time in SECONDS the Enderman stays beside the victim after arriving before teleporting away ALONE.\n" +
                "Default: 0.7 s. Effective range: 0.25 to 8 s.\n" +
                "Does not change the grab duration or the rest duration.");
            ApproachTeleportRadius = Config.Bind("Teleport", "Approach Teleport Distance", 5f,
                "DESIRED distance, in METERS, between the Enderman and its target after an approach teleport.\n" +
                "Default: 5 m. Effective range: 4.8 to 15 m.\n" +
                "This is approximate: the teleport only happens when a safe NavMesh floor and enough free space are found.");
            ApproachTeleportCooldown = Config.Bind("Teleport", "Approach Teleport Cooldown", 7f,
                "Minimum time in SECONDS between approach teleport attempts during a chase.\n" +
                "Default: 7 s. Effective range: 3 to 120 s.\n" +
                "Lower values = more frequent teleport attempts; higher values = more running and fewer teleports.");
            ApproachTeleportMinChaseDistance = Config.Bind("Teleport", "Approach Teleport Min Chase Distance", 14f,
                "Minimum distance, in METERS, between the Enderman and its target before it can attempt an approach teleport.\n" +
                "Default: 14 m. Prevents unnecessary teleports when already close to the player.\n" +
                "The destination radius is controlled separately by Approach Teleport Distance.");
            ChaseBlinkChainEnabled = Config.Bind("Teleport", "Chase Blink Chain Enabled", true,
                "Allows SOME approaches to use a CHAIN OF SHORT TELEPORTS instead of one direct jump.\n" +
                "true = the Enderman may choose a sequence; false = only direct approach teleports are used.\n" +
                "Only the Enderman moves, never the player. Every landing position must pass floor safety checks.");
            ChaseBlinkChainChance = Config.Bind("Teleport", "Chase Blink Chain Chance", 0.70f,
                "Probability of choosing SHORT TELEPORT CHAINS when an approach teleport becomes available.\n" +
                "Range: 0 to 1. 0 = never; 0.70 = 70% of eligible attempts; 1 = always.\n" +
                "This is NOT a chance per second and does not guarantee success without safe landing spots.");
            ChaseBlinkStepDistance = Config.Bind("Teleport", "Chase Blink Step Distance", 7f,
                "DESIRED distance, in METERS, covered by each short teleport in a chain.\n" +
                "Default: 7 m. Effective range: 4 to 15 m.\n" +
                "Shorter steps create more frequent-looking jumps; longer steps cover more ground but need safe landing spots.");
            ChaseBlinkStepInterval = Config.Bind("Teleport", "Chase Blink Step Interval", 0.65f,
                "Delay in SECONDS between consecutive short teleports in a chain.\n" +
                "Default: 0.65 s. Effective range: 0.5 to 3.5 s.\n" +
                "Lower values make the chain faster. This does not change the cooldown between hunts.");
            ChaseBlinkMaxSteps = Config.Bind("Teleport", "Chase Blink Max Steps", 14,
                "MAXIMUM number of short teleports in one chase sequence.\n" +
                "Default: 14. Effective range: 2 to 20.\n" +
                "The chain ends early if the target is reached, lost, or no safe floor can be found.");
            TeleportParticlesIntensity = Config.Bind("Particles", "Teleport Particles Intensity", 1f,
                "Multiplier for the AMOUNT of purple particles emitted on each teleport.\n" +
                "Default: 1. Lower values reduce particles and may improve FPS.\n" +
                "Effective range: 0.25 to 2.0. Does not change enemy size or audio volume.");
            HuntCooldownSeconds = Config.Bind("Teleport", "Cooldown Between Hunts", 100f,
                "Duration of the REST PHASE (phase 3), in SECONDS, after teleporting or killing a player.\n" +
                "Default: 100 s. Setting 0 effectively removes the delay. While resting, the Enderman walks and teleports alone.\n" +
                "Being hit or provoked by eye contact can immediately restart the hunt.\n" +
                "If hit during a grab, it releases the victim, counterattacks, then rests for TWICE this duration.");
            RestTeleportMinInterval = Config.Bind("Teleport", "Rest Teleport Min Interval", 5f,
                "Minimum interval in SECONDS between the Enderman's RANDOM teleports while RESTING.\n" +
                "Default: 5 s. Effective minimum: 1 s.\n" +
                "A new random delay between the minimum and maximum is chosen for each teleport decision.");
            RestTeleportMaxInterval = Config.Bind("Teleport", "Rest Teleport Max Interval", 30f,
                "Maximum interval in SECONDS between the Enderman's random teleports while RESTING.\n" +
                "Default: 30 s. Effective maximum: 600 s.\n" +
                "If lower than Rest Teleport Min Interval, the minimum value is used instead.");
            CounterAttackDamage = Config.Bind("Aggression", "Counterattack Damage Per Hit", 35,
                "Damage dealt by EACH of the TWO hits against a player who interrupts a grab by attacking.\n" +
                "Default: 35 damage per hit, up to 70 damage if both hits connect.\n" +
                "0 = retaliation deals no damage, but the Enderman still releases the victim and escapes into a doubled rest phase.");
            StalkSpeed = Config.Bind("AI", "Stalk Speed", 5.0f,
                "NORMAL movement speed while following a target, in METERS PER SECOND.\n" +
                "Default: 5 m/s. Increase this to make regular chases harder.\n" +
                "Does not affect teleport speed or the duration of a grab.");
            ProvokedSpeed = Config.Bind("AI", "Provoked Speed", 7.5f,
                "ANGRY movement speed, in METERS PER SECOND, after being hit or provoked by eye contact.\n" +
                "Default: 7.5 m/s; normally higher than Stalk Speed.\n" +
                "Increasing it makes angry pursuits faster, without changing attack damage.");
            DetectionDistance = Config.Bind("AI", "Follow Range", 70f,
                "Maximum distance, in METERS, at which the Enderman can start or continue following a normal target in its target list.\n" +
                "Default: 70 m. Players prioritized for attacking the Enderman may bypass some of this limitation.\n" +
                "Different from Eye Contact Range, which only controls provocation by staring.");
            GrabDistance = Config.Bind("AI", "Grab Distance", 2f,
                "Distance, in METERS, at which the Enderman can initiate a grab.\n" +
                "Default: 2 m. Higher values allow grabs from farther away; lower values require closer contact.\n" +
                "This is NOT the Enderman's general detection range.");
            AngerRoarSeconds = Config.Bind("AI", "Anger Roar Duration", 4.5f,
                "SECONDS the Enderman stands COMPLETELY STILL while performing its Roar animation after seeing a player look into its eyes or being hit.\n" +
                "Default: 4.5 s. The original Roar animation lasts about 5.88 s; shorter values may transition into chasing before the clip ends. Effective range: 1-10 s.\n" +
                "After the pause it starts running at Provoked Speed and can initiate fast chase teleports.");
            GazeSeconds = Config.Bind("AI", "Eye Contact Duration", 2f,
                "CONTINUOUS eye contact time, in SECONDS, needed to anger the Enderman.\n" +
                "Default: 2 s. Effective range: 0.1 to 5 s.\n" +
                "The player must be within range with no wall blocking line of sight. Staring does not shorten the teleport survival limit as a physical hit does.");
            GazeDistance = Config.Bind("AI", "Eye Contact Range", 20f,
                "Maximum distance, in METERS, at which the Enderman can detect the player looking at its face.\n" +
                "Default: 20 m. Raise this to make eye contact trigger anger from farther away.\n" +
                "The player must aim roughly at the head and have a clear line of sight.");
            // RegisterSharedEnemy floors this at 1 when copying it into enemyHP, so 0 or a
            // negative value yields 1 HP.
            HitPoints = Config.Bind("AI", "Health", 12, "Enderman HEALTH POINTS (HP).\n" +
                "Default: 12 HP. Weapon and tool damage is processed by the game.\n" +
                "Lower values make it easier to kill. The code enforces at least 1 HP even if configured as 0.");

            // Migrate only the previous exact or near-default values; non-default user
            // tuning is preserved.
            if (Mathf.Approximately(ChaseBlinkChainChance.Value, 0.45f)) ChaseBlinkChainChance.Value = 0.70f;
            // Example: a stored 0.9 becomes 0.65, while 0.85 stays as the user set it.
            if (Mathf.Approximately(ChaseBlinkStepInterval.Value, 0.9f)) ChaseBlinkStepInterval.Value = 0.65f;
            if (Mathf.Approximately(ApproachTeleportCooldown.Value, 11f)) ApproachTeleportCooldown.Value = 7f;
            if (Mathf.Approximately(StalkSpeed.Value, 3.1f)) StalkSpeed.Value = 5f;
            if (Mathf.Approximately(ProvokedSpeed.Value, 5.2f)) ProvokedSpeed.Value = 7.5f;
            // This is an integer setting, so an exact comparison replaces Mathf.Approximately;
            // only exactly 9 is changed to 12.
            if (HitPoints.Value == 9) HitPoints.Value = 12;
            if (Mathf.Approximately(TeleportMinDistance.Value, 18f)) TeleportMinDistance.Value = 45f;
            if (Mathf.Approximately(TeleportMaxDistance.Value, 55f)) TeleportMaxDistance.Value = 240f;
            // DebugLog dereferences this entry, so DebugLog must not be called before this bind.
            Logging = Config.Bind("Debug", "Detailed Logs", false,
                "Enables extra BepInEx LogOutput messages about AI, target switches, grabs, teleports, and floor-validation failures.\n" +
                "true = verbose diagnostics for testing; false = normal logging with less noise and overhead.");

            // Assets are looked up next to the plugin DLL: sounds in a Sounds subfolder, and the
            // visual loader receives the same directory.
            string modDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // StartCoroutine runs the loader across later frames instead of finishing here; this
            // line also sits outside the try block below.
            StartCoroutine(EndermanSounds.LoadAll(Path.Combine(modDir, "Sounds")));

            try
            {
                EndermanRuntimeVisual.Load(modDir);
                var rules = MoonRuleParser.Parse(MoonRules.Value, Logger);
                // Registration needs at least one pool that is both enabled and weighted above 0.
                // Example: Inside true with weight 0 and Outside false registers nothing, so no
                // prefab or enemy type is created.
                if ((SpawnInside.Value && InsideWeight.Value > 0) || (SpawnOutside.Value && OutsideWeight.Value > 0))
                    RegisterSharedEnemy(rules);
                Logger.LogInfo("Mutant Enderman v0.2.7: ONE enemy type registered for configured indoor/outdoor spawn pools. Runtime animations loaded. Gameplay validation required.");
            }
            catch (Exception e) { Logger.LogError("Failed to initialize Mutant Enderman: " + e); }
        }

        /// <summary>
        /// Deletes retired keys from the existing .cfg in a single line-by-line pass, then reloads
        /// Config. The file and a one-time backup are written only when at least one key was
        /// removed.
        /// </summary>
        private void RemoveLegacyHiddenSettings()
        {
            try
            {
                string path = Config.ConfigFilePath;
                if (!File.Exists(path)) return;
                // Section and key names are matched case-insensitively. Keys are grouped under the
                // section header they appear in, so a key with the same name in another section is
                // kept.
                var retired = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Audio"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Enabled", "Volume", "Voice Full Volume Distance", "Voice Maximum Distance", "Effects Full Volume Distance", "Effects Maximum Distance", "Idle Min Interval", "Idle Max Interval" },
                    ["Particles"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Death Particles Enabled", "Teleport Particles Enabled", "Use Bracken Death Particles" },
                    ["AI"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Search Notice Range" },
                    ["Fear"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Blur On Sight", "Sight Range", "Fear Strength", "Fear Pulse Cooldown" },
                    ["Grab"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Lift Height", "Hold Distance" },
                    ["Teleport"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Allow Outside Teleport", "Ship Fallback Enabled", "Approach Teleport Enabled" }
                };

                // output collects the kept lines. buffered holds blank and comment lines until the
                // next line decides whether they are kept or dropped along with a retired key.
                var output = new List<string>();
                var buffered = new List<string>();
                // Lines before the first header have an empty section, which matches no retired
                // group, so they are kept.
                string section = "";
                bool changed = false;
                foreach (string line in File.ReadAllLines(path))
                {
                    // t, the trimmed line, is only used to classify; the untrimmed line is what
                    // gets written back, so indentation is preserved.
                    string t = line.Trim();
                    // A header flushes pending comments into output first, so comments at the end
                    // of one section stay with that section.
                    if (t.StartsWith("[") && t.EndsWith("]"))
                    {
                        output.AddRange(buffered);
                        buffered.Clear();
                        // The section name is the text between the brackets, trimmed; for example,
                        // '[ Fear ]' gives 'Fear'.
                        section = t.Substring(1, t.Length - 2).Trim();
                        output.Add(line);
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    // Only lines that contain '=' and do not start with '#' or ';' count as
                    // settings; a comment containing '=' goes to the buffer instead.
                    if (equals >= 0 && !t.StartsWith("#") && !t.StartsWith(";"))
                    {
                        // The key is the trimmed text before the first '='. Example: 'Idle Min
                        // Interval = 10' under [Audio] yields 'Idle Min Interval', which is
                        // dropped.
                        string key = line.Substring(0, equals).Trim();
                        if (retired.TryGetValue(section, out var keys) && keys.Contains(key))
                        {
                            // Discard contiguous comments directly above the retired key; this is the
                            // common TOML layout and prevents leaving orphaned descriptions behind.
                            buffered.Clear();
                            changed = true;
                            continue;
                        }
                        output.AddRange(buffered);
                        buffered.Clear();
                        output.Add(line);
                        continue;
                    }
                    // Blank lines go into the same buffer as comments, so a blank separator above
                    // a retired key's description is dropped with it. Example: key A, a blank
                    // line, two '##' lines, then retired key B: only key A survives up to whatever
                    // follows B.
                    if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";")) { buffered.Add(line); continue; }
                    // A non-comment line ends the previous value, so inter-entry blank lines and
                    // comments owned by retained settings stay in place and reattach to their key.
                    output.AddRange(buffered);
                    buffered.Clear();
                    output.Add(line);
                }
                // Flushes any comments or blank lines that trail the last entry.
                output.AddRange(buffered);
                if (!changed) return;
                // The backup is copied from the untouched file before it is overwritten. It is
                // never replaced once it exists, so it keeps the first contents it was made from.
                string backup = path + ".backup-before-0.2.7";
                if (!File.Exists(backup)) File.Copy(path, backup);
                File.WriteAllLines(path, output);
                // Reload makes the in-memory Config reflect the rewritten file before Awake binds
                // its entries.
                Config.Reload();
                Logger.LogInfo("Config migration: retired 21 hidden keys; retained 35 editable settings and saved a backup.");
            }
            catch (Exception e)
            {
                // Any I/O or parse failure only logs a warning. Startup continues, and binding
                // proceeds against whatever the file holds at that point.
                Logger.LogWarning("Could not migrate the previous .cfg; manual deletion of the 21 hidden keys may be needed: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the networked prefab and one EnemyType entirely in code, then registers that same
        /// type with LethalLib once for each enabled pool.
        /// </summary>
        private void RegisterSharedEnemy(MoonRuleParser.Rules rules)
        {
            // LethalLib's NetworkPrefabs supplies the networked root object; every component and
            // child below is attached to it.
            var prefab = NetworkPrefabs.CreateNetworkPrefab("MutantEnderman");
            prefab.tag = "Enemy";
            // NameToLayer returns -1 for an unknown name, so the layer is only assigned when an
            // Enemies layer exists.
            int enemiesLayer = LayerMask.NameToLayer("Enemies");
            if (enemiesLayer >= 0) prefab.layer = enemiesLayer;
            var agent = prefab.AddComponent<NavMeshAgent>();
            // The agent's starting speed follows Stalk Speed with a floor of 0.1 m/s, so a
            // configured 0 or negative speed gives 0.1.
            agent.radius = 0.65f; agent.height = 3.3f; agent.speed = Math.Max(0.1f, StalkSpeed.Value);
            agent.acceleration = 12f; agent.angularSpeed = 280f; agent.stoppingDistance = 1.25f;

            GameObject visual = EndermanRuntimeVisual.Create(prefab.transform);
            // Passing true includes inactive children, so an Animator in a disabled part of the
            // visual is still found; the result is null if the visual has none.
            var animator = visual.GetComponentInChildren<Animator>(true);
            var sfx = prefab.AddComponent<AudioSource>();
            sfx.spatialBlend = 1f; sfx.playOnAwake = false; sfx.dopplerLevel = 0f; sfx.rolloffMode = AudioRolloffMode.Linear;
            // Linear rolloff runs from full volume at minDistance to silence at maxDistance.
            // minDistance is clamped to 1-200 m, and maxDistance stays at least 1 m beyond it, up
            // to 500 m. Example: the fixed 6 and 30 stay 6 and 30, while a full-volume distance of
            // 250 would give 200 and a maximum of at least 201.
            sfx.minDistance = Mathf.Clamp(SfxFullVolumeDistance.Value, 1f, 200f);
            sfx.maxDistance = Mathf.Clamp(SfxMaxDistance.Value, sfx.minDistance + 1f, 500f);
            // Set up like the effects source but with the voice distances; the AI receives the two
            // sources separately, as creatureSFX and creatureVoice.
            var voice = prefab.AddComponent<AudioSource>();
            voice.spatialBlend = 1f; voice.playOnAwake = false; voice.dopplerLevel = 0f; voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = Mathf.Clamp(VoiceFullVolumeDistance.Value, 1f, 200f);
            voice.maxDistance = Mathf.Clamp(VoiceMaxDistance.Value, voice.minDistance + 1f, 500f);
            // The AI is handed the components created above; enemyType and enemyHP are filled in
            // further down, once the type exists.
            var ai = prefab.AddComponent<MutantEndermanAI>();
            ai.agent = agent;
            ai.creatureAnimator = animator;
            ai.creatureSFX = sfx;
            ai.creatureVoice = voice;
            ai.syncMovementSpeed = 9f;
            ai.AIIntervalTime = 0.25f;
            var eye = new GameObject("EyesPoint");
            eye.transform.SetParent(prefab.transform, false);
            // Places the eye point 2.6 m up and 0.2 m forward of the root, in the prefab's local
            // space.
            eye.transform.localPosition = new Vector3(0f, 2.6f, 0.2f);
            ai.eye = eye.transform;

            var scanNode = new GameObject("ScanNode");
            scanNode.transform.SetParent(prefab.transform, false);
            scanNode.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            // Same -1 check as for the Enemies layer. Without this layer the node keeps the
            // default layer, and only a warning is logged.
            int scanLayer = LayerMask.NameToLayer("ScanNode");
            if (scanLayer >= 0) scanNode.layer = scanLayer;
            else Logger.LogWarning("ScanNode layer missing: enemy scanner may not detect Mutant Enderman.");
            // Setting this tag can throw; the scan node still works without it.
            try { scanNode.tag = "DoNotSet"; }
            catch (UnityException) { }
            // The scan node gets a trigger sphere of radius 1.1 m; its text, range and
            // line-of-sight requirement are written to ScanNodeProperties below.
            var scanCollider = scanNode.AddComponent<SphereCollider>();
            scanCollider.radius = 1.1f;
            scanCollider.isTrigger = true;
            var scanProperties = scanNode.AddComponent<ScanNodeProperties>();
            scanProperties.headerText = "Mutant Enderman";
            scanProperties.subText = "Hostile creature";
            scanProperties.nodeType = 1;
            scanProperties.minRange = 0;
            scanProperties.maxRange = 35;
            scanProperties.scrapValue = 0;
            scanProperties.creatureScanID = -1;
            scanProperties.requiresLineOfSight = true;

            var collisionObject = new GameObject("EnemyCollision");
            collisionObject.transform.SetParent(prefab.transform, false);
            // Copies the prefab's layer, so this must follow the Enemies layer assignment above.
            collisionObject.layer = prefab.layer;
            var collision = collisionObject.AddComponent<CapsuleCollider>();
            collision.height = 3.5f; collision.radius = 0.65f; collision.center = new Vector3(0f, 1.75f, 0f);
            // The capsule is a trigger on a kinematic rigidbody with gravity off, so physics
            // neither pushes it nor makes it fall. The EnemyAICollisionDetect relay on it is
            // pointed at the AI through mainScript.
            collision.isTrigger = true;
            var rigidbody = collisionObject.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true; rigidbody.useGravity = false;
            var relay = collisionObject.AddComponent<EnemyAICollisionDetect>();
            relay.mainScript = ai;

            // A single enemy type shared by the indoor and outdoor spawn pools.
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = "MutantEndermanType";
            type.enemyName = "Mutant Enderman";
            type.enemyPrefab = prefab;
            type.isOutsideEnemy = false;
            type.isDaytimeEnemy = false;
            type.PowerLevel = 2f;
            // A MaxCount of 1 on the type sits alongside the single-live-Enderman slot kept by
            // TryClaimLiveSpawn.
            type.MaxCount = 1;
            type.canDie = true;
            type.canBeStunned = true;
            // Both curves are flat at 1 over the range 0 to 1.
            type.probabilityCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            type.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            // This one type object is passed to both registrations below, so indoor and outdoor
            // spawns share it and its numberSpawned counter.
            ai.enemyType = type;
            ai.enemyHP = Math.Max(1, HitPoints.Value);

            if (SpawnInside.Value && InsideWeight.Value > 0)
            {
                // Each pool scales the same parsed group and named moon rules, so the two pools
                // can differ only through the weight argument, Inside Weight or Outside Weight.
                var groupWeights = MoonRuleParser.Scale(rules.Groups, Math.Max(0, InsideWeight.Value));
                var namedWeights = MoonRuleParser.Scale(rules.Named, Math.Max(0, InsideWeight.Value));
                // SpawnType.Default is used for the indoor pool here, and SpawnType.Outside for
                // the outdoor one below.
                Enemies.RegisterEnemy(type, Enemies.SpawnType.Default, groupWeights, namedWeights, null, null);
                Logger.LogInfo("Shared Mutant Enderman: registered INSIDE spawn pool.");
            }
            if (SpawnOutside.Value && OutsideWeight.Value > 0)
            {
                var groupWeights = MoonRuleParser.Scale(rules.Groups, Math.Max(0, OutsideWeight.Value));
                var namedWeights = MoonRuleParser.Scale(rules.Named, Math.Max(0, OutsideWeight.Value));
                Enemies.RegisterEnemy(type, Enemies.SpawnType.Outside, groupWeights, namedWeights, null, null);
                Logger.LogInfo("Shared Mutant Enderman: registered OUTSIDE spawn pool.");
            }
        }

        internal static void DebugLog(string message)
        {
            // Silent unless the plugin has loaded and Detailed Logs is on; messages get the
            // [MutantEnderman] prefix and are written at Info level.
            if (Instance != null && Logging.Value) Instance.Logger.LogInfo("[MutantEnderman] " + message);
        }
    }
}
