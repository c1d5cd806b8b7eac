// Stand-in for the game's own classes that the plug-in uses (EnemyAI, EnemyType, StartOfRound,
// GameNetworkManager, PlayerControllerB and the rest): a plain stand-in that lets the plug-in run,
// not a rebuild of the game. Player 0 is the host's local player.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath { Unknown, Bludgeoning, Strangulation }

public class TerminalNode : ScriptableObject { }
public class TerminalKeyword : ScriptableObject { }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy, isDaytimeEnemy, canDie = true, canBeStunned;
    public float PowerLevel = 1f;
    public int MaxCount = 1, numberSpawned;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
}

public abstract class EnemyAI : NetworkBehaviour
{
    internal static int spawnedCount;
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX, creatureVoice;
    public Transform eye;
    public PlayerControllerB targetPlayer;
    public float syncMovementSpeed, AIIntervalTime = 0.2f;
    public int enemyHP = 3, thisEnemyIndex;
    public bool isEnemyDead, isOutside;

    /// <summary>Gives the enemy its index in the round.</summary>
    public virtual void Start() { thisEnemyIndex = spawnedCount++; }
    public virtual void Update() { }
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    /// <summary>Marks it dead; with destroy, despawns it.</summary>
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        Console.WriteLine("[Round] " + enemyType?.enemyName + " killed" + (destroy ? " and despawned" : ""));
        if (!destroy) return;
        if (NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
        else Destroy(gameObject);
    }
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner && !isEnemyDead) KillEnemy(overrideDestroy);
    }
    /// <summary>
    /// checkForPath is ignored here; the game's version checks for a path to the position when it
    /// is set and returns false if none is found.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false) => agent != null && agent.enabled && agent.SetDestination(position);
}

public class FlowermanAI : EnemyAI { }
public class GrabbableObject : NetworkBehaviour { }
public class EnemyAICollisionDetect : MonoBehaviour { public EnemyAI mainScript; }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, scrapValue, creatureScanID;
    public bool requiresLineOfSight;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public int randomMapSeed, currentLevelID;
    public bool inShipPhase, shipHasLanded, shipIsLeaving;
    public Transform outsideShipSpawnPosition;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId;
        public int health = 100;
        public float fearLevel;
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory, isInElevator, isInHangarShipRoom;
        public bool inSpecialInteractAnimation, disableMoveInput;
        public EnemyAI inAnimationWithEnemy;
        public Camera gameplayCamera;
        public CauseOfDeath causeOfDeath;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            Console.WriteLine("[Player] " + name + " took " + damageNumber + " damage, health " + Math.Max(0, health));
            if (health <= 0) KillPlayer(force, true, causeOfDeath);
        }
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            Console.WriteLine("[Player] " + name + " died: " + causeOfDeath);
        }
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            Console.WriteLine("[Player] " + name + " teleported to " + pos);
        }
        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (onlyGoUp && targetFearLevel <= fearLevel) return;
            fearLevel = targetFearLevel;
            Console.WriteLine("[Player] " + name + " fear level " + targetFearLevel.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
