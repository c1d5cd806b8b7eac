/*
 * Emits purple particle bursts at teleport and death positions. Play and PlayDeath check their
 * config toggles, then Burst scales the intensity and plays a recolored clone of a Bracken emitter
 * (when preferred and found), a freshly built purple dust system and an EndermanPurpleSparkBurst.
 * The found emitter and the fallback material are cached in static fields shared by all calls, and
 * a failed emitter search is retried at most every 30 seconds. Each spawned GameObject is
 * scheduled for destruction a few seconds after it starts.
 */
using UnityEngine;

namespace MutantEndermanV81;

internal static class EndermanTeleportParticles
{
    /// <summary>
    /// Once set, it is reused without searching; Unity's overloaded null check makes a destroyed
    /// emitter read as null, which triggers a new search.
    /// </summary>
    private static ParticleSystem? _brackenDeathEmitter;
    /// <summary>
    /// Time.time before which no new emitter search is attempted.
    /// </summary>
    private static float _nextSourceSearchTime;
    private static Material? _fallbackMaterial;
    private static bool _warnedNoShader;
    private static bool _hasLoggedSource;
    /// <summary>
    /// Counts teleport bursts so only the first eight are logged; death bursts short-circuit the
    /// condition and never advance it.
    /// </summary>
    private static int _playDiagnostics;

    internal static void Play(Vector3 position)
    {
        // The null check covers config entries that have not been bound yet.
        if (Plugin.TeleportParticlesEnabled is null || !Plugin.TeleportParticlesEnabled.Value)
            return;

        Burst(position, 1f, false);
    }

    internal static void PlayDeath(Vector3 position)
    {
        if (Plugin.DeathParticlesEnabled is null || !Plugin.DeathParticlesEnabled.Value)
            return;

        Burst(position, 1.7f, true);
    }

    private static void Burst(Vector3 position, float multiplier, bool isDeath)
    {
        // Example: a configured 3 clamps to 2, giving 3.4 for a death burst; a configured 0.1
        // becomes 0.25 for a teleport.
        float intensity = Mathf.Clamp(Plugin.TeleportParticlesIntensity.Value, 0.25f, 2f) * multiplier;
        try
        {
            // The fallback dust below plays whether or not the clone played.
            if (Plugin.TeleportParticlesPreferBracken.Value && TryGetBrackenDeathEmitter(out ParticleSystem? source))
                PlayCopiedBrackenDust(source!, position, intensity);

            PlayFallbackPurpleDust(position, intensity);
            EndermanPurpleSparkBurst.Create(position, intensity);
            if (isDeath || _playDiagnostics++ < 8)
                Plugin.ModLogger?.LogInfo($"{(isDeath ? "Death" : "Teleport")} purple VFX emitted at {position}.");
        }
        catch (System.Exception ex)
        {
            Plugin.ModLogger?.LogWarning($"Purple VFX failed: {ex}");
        }
    }

    private static bool TryGetBrackenDeathEmitter(out ParticleSystem? source)
    {
        if (_brackenDeathEmitter != null)
        {
            source = _brackenDeathEmitter;
            return true;
        }

        source = null;
        if (Time.time < _nextSourceSearchTime)
            return false;

        // The next search time is set before searching, so an empty or throwing search also waits
        // 30 seconds.
        _nextSourceSearchTime = Time.time + 30f;

        try
        {
            // FindObjectsOfTypeAll also returns inactive objects and loaded prefabs, so an emitter
            // can be found with no Bracken spawned.
            FlowermanAI[] all = Resources.FindObjectsOfTypeAll<FlowermanAI>();
            foreach (FlowermanAI candidate in all)
            {
                if (candidate == null || candidate.gameObject == null)
                    continue;

                ParticleSystem[] emitters = candidate.GetComponentsInChildren<ParticleSystem>(true);
                if (emitters is null || emitters.Length == 0)
                    continue;

                ParticleSystem? best = null;
                int bestScore = -1;
                foreach (ParticleSystem emitter in emitters)
                {
                    if (emitter == null || emitter.gameObject == null)
                        continue;

                    // Emitters sharing a GameObject with the enemy AI or a NetworkObject are
                    // skipped, since cloning them would copy that AI or networked object.
                    if (emitter.GetComponent<EnemyAI>() != null)
                        continue;
                    if (emitter.GetComponent<Unity.Netcode.NetworkObject>() != null)
                        continue;

                    string name = emitter.gameObject.name.ToLowerInvariant();
                    int score = 0;
                    // Example: "DeathDust" scores 5 + 4 = 9; a lone "Smoke" emitter scores 2 + 1 =
                    // 3; a keyword-free name among several emitters scores 0.
                    if (name.Contains("death") || name.Contains("dying") || name.Contains("die")) score += 5;
                    if (name.Contains("dust") || name.Contains("ash") || name.Contains("poof") || name.Contains("decompose")) score += 4;
                    if (name.Contains("smoke") || name.Contains("disappear")) score += 2;
                    if (emitters.Length == 1) score += 1;

                    // Strict comparison means the first emitter with the top score wins ties.
                    if (score > bestScore)
                    {
                        best = emitter;
                        bestScore = score;
                    }
                }

                // A zero score is rejected, and the first candidate with a positive best is kept
                // without looking at later candidates.
                if (best != null && bestScore > 0)
                {
                    _brackenDeathEmitter = best;
                    source = best;
                    if (!_hasLoggedSource)
                    {
                        Plugin.ModLogger?.LogInfo($"Teleport particles: using a PURPLE CLONE of Bracken particle emitter '{best.gameObject.name}'.");
                        _hasLoggedSource = true;
                    }
                    return true;
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.ModLogger?.LogWarning($"Bracken particle lookup unavailable: {ex.Message}");
        }

        return false;
    }

    private static void PlayCopiedBrackenDust(ParticleSystem original, Vector3 position, float intensity)
    {
        if (original == null || original.gameObject == null)
        {
            PlayFallbackPurpleDust(position, intensity);
            return;
        }

        // The whole GameObject, children included, is cloned, and every emitter in it is recolored
        // below.
        GameObject clone = Object.Instantiate(original.gameObject);
        clone.name = "MutantEnderman_PurpleBrackenDeathDust";
        clone.transform.SetParent(null, true);
        clone.transform.position = position + Vector3.up * 0.85f;
        clone.SetActive(true);

        ParticleSystem[] cloneEmitters = clone.GetComponentsInChildren<ParticleSystem>(true);
        if (cloneEmitters is null || cloneEmitters.Length == 0)
        {
            // Burst still calls the fallback afterward, so the fallback dust plays twice on this
            // path.
            Object.Destroy(clone);
            PlayFallbackPurpleDust(position, intensity);
            return;
        }

        foreach (ParticleSystem ps in cloneEmitters)
        {
            if (ps == null)
                continue;

            ps.gameObject.SetActive(true);
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.50f, 1.20f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.35f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.00f, 3.40f);
            // World simulation keeps particles where they were emitted rather than following the
            // clone's transform.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;

            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.32f, 0.07f, 0.65f, 0.95f),
                new Color(0.84f, 0.43f, 1f, 1f));
            // The original cap is kept when it is larger than 96.
            main.maxParticles = Mathf.Max(main.maxParticles, 96);

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(MakePurpleFade());

            // Clear drops any particles the clone carried over before the one-off emission.
            ps.Clear(true);
            ps.Play(true);
            // Example: intensity 1 emits 28; 3.4 gives 95, clamped to 80; 0.25 gives 7, raised to
            // 8.
            ps.Emit(Mathf.Clamp(Mathf.RoundToInt(28 * intensity), 8, 80));
        }

        // Five seconds outlasts the 1.2-second maximum lifetime set above.
        Object.Destroy(clone, 5f);
    }

    /// <summary>
    /// Builds a new gradient on each call, from light lilac through violet to deep purple, with
    /// alpha falling from 0.98 to 0 at the end of life.
    /// </summary>
    private static Gradient MakePurpleFade()
    {
        Gradient gradient = new();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.81f, 0.39f, 1f), 0f),
                new GradientColorKey(new Color(0.49f, 0.12f, 0.91f), 0.5f),
                new GradientColorKey(new Color(0.16f, 0.02f, 0.37f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0.98f, 0f),
                new GradientAlphaKey(0.70f, 0.55f),
                new GradientAlphaKey(0f, 1f)
            });
        return gradient;
    }

    private static void PlayFallbackPurpleDust(Vector3 position, float intensity)
    {
        GameObject fx = new("MutantEnderman_PurpleDustFallback")
        {
            transform =
            {
                position = position + Vector3.up * 0.85f
            }
        };

        ParticleSystem ps = fx.AddComponent<ParticleSystem>();
        // A freshly added ParticleSystem may already be playing, and Unity only lets duration be
        // changed while stopped.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = false;
        main.playOnAwake = false;
        main.duration = 0.70f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 1.15f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.50f, 2.60f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.21f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.32f, 0.06f, 0.75f, 0.95f),
            new Color(0.86f, 0.40f, 1.00f, 0.98f));
        main.maxParticles = 120;

        ParticleSystem.EmissionModule emission = ps.emission;
        // With zero rate, only the explicit Emit call below produces particles.
        emission.rateOverTime = 0f;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.85f;

        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
        colorOverLifetime.enabled = true;
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(MakePurpleFade());

        ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = ps.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Particles shrink from full size to zero over their lifetime with ease-in-out timing.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));

        ParticleSystemRenderer? renderer = ps.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Without a material, particles render with whatever material the renderer already
            // has, which may show nothing.
            Material? mat = GetFallbackMaterial();
            if (mat != null)
                renderer.sharedMaterial = mat;
        }

        ps.Play(true);
        // Example: intensity 1 emits 52; 3.4 gives 177, clamped to 110; 0.25 gives 13.
        ps.Emit(Mathf.Clamp(Mathf.RoundToInt(52 * intensity), 12, 110));
        // Three seconds outlasts the 1.15-second maximum lifetime.
        Object.Destroy(fx, 3f);
    }

    /// <summary>
    /// A created material is cached; if no shader is found, null is returned, the lookup repeats on
    /// every call, and the warning is logged only once.
    /// </summary>
    private static Material? GetFallbackMaterial()
    {
        if (_fallbackMaterial != null)
            return _fallbackMaterial;

        // HDRP shaders are tried first, then built-in particle and sprite shaders.
        Shader shader = Shader.Find("HDRP/Unlit");
        if (shader == null)
            shader = Shader.Find("HDRP/Lit");
        if (shader == null)
            shader = Shader.Find("Particles/Standard Unlit");
        if (shader == null)
            shader = Shader.Find("Sprites/Default");

        if (shader == null)
        {
            if (!_warnedNoShader)
            {
                Plugin.ModLogger?.LogWarning("No compatible particle shader found; fallback dust may be invisible.");
                _warnedNoShader = true;
            }
            return null;
        }

        _fallbackMaterial = new Material(shader)
        {
            name = "MutantEnderman_PurpleTeleportDustMaterial"
        };
        // Whichever of the two color properties the chosen shader exposes gets the same purple.
        if (_fallbackMaterial.HasProperty("_BaseColor"))
            _fallbackMaterial.SetColor("_BaseColor", new Color(0.73f, 0.22f, 1f, 1f));
        if (_fallbackMaterial.HasProperty("_Color"))
            _fallbackMaterial.SetColor("_Color", new Color(0.73f, 0.22f, 1f, 1f));
        return _fallbackMaterial;
    }
}
