// Stand-in for the host game's own classes (global namespace): the enemy director and its setups, the Valuable
// Thrower's prefab in plain form, the enemy's parts (agent, body, vision, hearing, health, spawn and despawn), players,
// level points and the SemiFunc helpers; only what the plug-in and the example host call. GameScene.Load makes the
// scene. What the game sends to every peer goes to each peer's copy of an enemy here (the same ViewID).
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new();
    public List<EnemySetup> enemiesDifficulty2 = new();
    public List<EnemySetup> enemiesDifficulty3 = new();

    private void Awake() => instance = this;

    // The game picks its enemies here; the stand-in leaves that to the host's spawn command.
    private void Start() { }
}

public class RarityPreset : ScriptableObject { }

public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new();
    public RarityPreset rarityPreset;
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax;
}

public enum EnemyState { Roaming, Spawn, Despawn }
public enum EnemyType { Light, Medium, Heavy, VeryHeavy }

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName;
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin = 60f;
    public float SpawnedTimeMax = 120f;
    public GameObject EnableObject;
    public Enemy Enemy;
    /// <summary>The game's order to leave, cleared when the leave starts.</summary>
    public bool forceLeave;
    private float spawnedTimer;

    private void Awake() => Enemy = EnableObject.transform.Find("Controller").GetComponent<Enemy>();

    private void Update()
    {
        if (EnableObject.activeSelf && (spawnedTimer -= Time.deltaTime) <= 0f) Enemy.CurrentState = EnemyState.Despawn;
    }

    public void SpawnedTimerSet(float time) => spawnedTimer = time;

    /// <summary>Every copy shows its enemy at the position and raises OnSpawn.</summary>
    public void Spawn(Vector3 position) => Enemy.OnEveryCopy(e =>
    {
        var parent = e.GetComponentInParent<EnemyParent>();
        parent.transform.position = position;
        parent.spawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        parent.forceLeave = false;
        parent.EnableObject.SetActive(true);
        e.Rigidbody.transform.localPosition = e.Rigidbody.home;
        e.NavMeshAgent.Warp(position);
        e.Health.healthCurrent = e.Health.health;
        e.CurrentState = EnemyState.Spawn;
        e.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
    });

    /// <summary>Every copy hides its enemy and raises OnDespawn.</summary>
    public void Despawn() => Enemy.OnEveryCopy(e =>
    {
        e.EnemyParent.EnableObject.SetActive(false);
        e.GetComponent<EnemyStateDespawn>().OnDespawn.Invoke();
    });
}

public class EnemyJump
{
    public bool jumping;
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public EnemyType Type;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyJump Jump = new();
    public EnemyParent EnemyParent;
    public EnemyVision Vision;
    public EnemyStateInvestigate StateInvestigate;
    public EnemyHealth Health;
    private float stunTimer;

    private void Awake()
    {
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Rigidbody = transform.parent.Find("Rigidbody").GetComponent<EnemyRigidbody>();
        EnemyParent = GetComponentInParent<EnemyParent>();
        Vision = GetComponent<EnemyVision>();
        StateInvestigate = GetComponent<EnemyStateInvestigate>();
        Health = GetComponent<EnemyHealth>();
    }

    private void Update() => stunTimer -= Time.deltaTime;

    public bool IsStunned() => stunTimer > 0f;
    public void Stun(float seconds) => stunTimer = seconds;

    /// <summary>Runs the action on each peer's copy of this enemy, as that peer, as the game's RPCs would.</summary>
    public void OnEveryCopy(System.Action<Enemy> action)
    {
        foreach (var view in PhotonView.Copies(GetComponent<PhotonView>().ViewID))
            GameObject.As(view.gameObject.peer, () => action(view.GetComponent<Enemy>()));
    }
}

/// <summary>Moves the controller straight toward its destination across the floor, as an agent would.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    private NavMeshAgent agent;
    private Vector3? destination;
    private float stopTimer, overrideTimer, overrideSpeed;
    public Vector3 AgentVelocity { get; private set; }

    private void Awake() => agent = GetComponent<NavMeshAgent>();

    public void SetDestination(Vector3 position) => destination = position;
    public void ResetPath() => destination = null;
    public void Stop(float seconds) => stopTimer = seconds;

    public void OverrideAgent(float speed, float acceleration, float seconds)
    {
        // The acceleration argument is not read here: for the given seconds, this stub only puts
        // the speed in place of agent.speed for each step toward the destination.
        overrideSpeed = speed;
        overrideTimer = seconds;
    }

    /// <summary>Puts the agent on the walkable surface under the point.</summary>
    public void Warp(Vector3 position)
    {
        transform.position = NavMesh.SamplePosition(position, out var hit, 5f, NavMesh.AllAreas) ? hit.position : position;
        destination = null;
    }

    private void Update()
    {
        stopTimer -= Time.deltaTime;
        overrideTimer -= Time.deltaTime;
        AgentVelocity = Vector3.zero;
        if (destination is not { } d || stopTimer > 0f) return;
        var to = d - transform.position;
        to.y = 0f;
        // It stops a radius short, where its body would meet a player standing there. There is no path-finding: a box
        // taller than a step stops it just before its centre gets there.
        var step = Mathf.Max(0f, Mathf.Min((overrideTimer > 0f ? overrideSpeed : agent.speed) * Time.deltaTime, to.magnitude - agent.radius));
        if (Physics.Raycast(transform.position + Vector3.up * 0.5f, to, step + 0.3f, LayerMask.GetMask("Default"))) return;
        transform.position += to.normalized * step;
        AgentVelocity = to.normalized * step / Time.deltaTime;
    }
}

/// <summary>The body: follows the controller's rotation and its position across the floor; its height changes only
/// by what the plug-in does.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public float notMovingTimer;
    public UnityEvent onGrabbed = new();
    public PlayerAvatar onGrabbedPlayerAvatar;
    internal Vector3 home;
    private Transform controller;
    private Vector3 last;

    private void Awake()
    {
        home = transform.localPosition;
        controller = transform.parent.Find("Controller");
    }

    // The body follows at once here.
    public void OverrideFollowPosition(float time, float speed) { }

    private void Update()
    {
        var c = controller.position;
        transform.position = new Vector3(c.x, transform.position.y, c.z);
        transform.rotation = controller.rotation;
        notMovingTimer = (transform.position - last).sqrMagnitude < 1e-8f ? notMovingTimer + Time.deltaTime : 0f;
        last = transform.position;
    }
}

/// <summary>Raises onVisionTriggered for each living player within VisionDistance whom a ray reaches unblocked.</summary>
public class EnemyVision : MonoBehaviour
{
    public float VisionDistance = 10f;
    public float VisionDistanceClose;
    public float VisionDistanceCloseCrouch;
    public Transform VisionTransform;
    public UnityEvent onVisionTriggered = new();
    public PlayerAvatar onVisionTriggeredPlayer;

    private void Update()
    {
        foreach (var p in SemiFunc.PlayerGetList())
        {
            var to = p.PlayerVisionTarget.VisionTransform.position - VisionTransform.position;
            if (p.isDisabled || p.deadSet || to.magnitude > VisionDistance ||
                Physics.Raycast(VisionTransform.position, to, to.magnitude, SemiFunc.LayerMaskGetVisionObstruct())) continue;
            onVisionTriggeredPlayer = p;
            onVisionTriggered.Invoke();
        }
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public float rangeMultiplier = 1f;
    public UnityEvent onInvestigateTriggered = new();
    public Vector3 onInvestigateTriggeredPosition;
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new();
}

public class EnemyStateDespawn : MonoBehaviour
{
    public UnityEvent OnDespawn = new();
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public Vector3 hurtDirection;
    public UnityEvent onHurt = new();
    public UnityEvent onDeath = new();

    /// <summary>Every copy loses the health and raises onHurt, or onDeath at zero.</summary>
    public void Hurt(int damage, Vector3 direction) => GetComponent<Enemy>().OnEveryCopy(e =>
    {
        var h = e.Health;
        if (h.healthCurrent <= 0) return;
        h.healthCurrent -= damage;
        h.hurtDirection = direction;
        (h.healthCurrent <= 0 ? h.onDeath : h.onHurt).Invoke();
    });
}

public class EnemyValuableThrower : MonoBehaviour { }

public class EnemyValuableThrowerAnim : MonoBehaviour
{
    public ParticleSystem particleBits;
    public ParticleSystem particleImpact;
    public ParticleSystem particleDirectionalBits;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerTumble : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public string playerName;
    public bool isDisabled;
    public bool deadSet;
    public PhotonView photonView;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerHealth playerHealth;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        var avatar = GetComponent<PlayerAvatar>();
        if (avatar.deadSet) return;
        health = System.Math.Max(0, health - damage);
        Debug.Log($"[Damage] {avatar.playerName} takes {damage} from enemy {enemyIndex}, health {health}");
        if (health > 0) return;
        avatar.deadSet = true;
        Debug.Log($"[Damage] {avatar.playerName} dies");
    }
}

public class LevelPoint : MonoBehaviour { }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();
}

public class CameraShake
{
    private readonly string kind;
    public CameraShake(string kind) => this.kind = kind;
    /// <summary>
    /// In this stub a shake is only a log line with its kind, strength and position. distanceMin,
    /// distanceMax and time are not read, and no camera is moved.
    /// </summary>
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) =>
        Debug.Log($"[Camera] {kind} {strength} at {position}");
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake = new("shake");
    public CameraShake CameraImpact = new("impact");
    public List<PlayerAvatar> PlayerList = new();
}

public class AudioManager
{
    public enum AudioType { Default }
}

public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 1f;
    public float VolumeRandom;
    public float PitchRandom;
    public float SpatialBlend;

    /// <summary>
    /// Only the random clip and VolumeRandom are used here. PitchRandom, SpatialBlend and Type are
    /// not read, so each clip plays at its normal pitch as a one-shot from Unity's PlayClipAtPoint.
    /// </summary>
    public void Play(Vector3 position) =>
        AudioSource.PlayClipAtPoint(Sounds[Random.Range(0, Sounds.Length)], position, Volume * (1f - Random.Range(0f, VolumeRandom)));
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.PlayerCount > 1;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender is { IsMasterClient: true };
    public static int EnemyGetIndex(Enemy enemy) => Object.FindObjectsOfType<Enemy>().Where(e => e.gameObject.peer == 0).ToList().IndexOf(enemy);
    public static bool EnemySpawn(Enemy enemy) => enemy.CurrentState == EnemyState.Spawn;
    // The stand-in's level has no pause after it starts.
    public static bool EnemySpawnIdlePause() => false;
    public static bool EnemyForceLeave(Enemy enemy) => enemy.EnemyParent.forceLeave;
    public static void EnemyLeaveStart(Enemy enemy) => enemy.EnemyParent.forceLeave = false;
    // No carts here to jump over.
    public static void EnemyCartJump(Enemy enemy) { }
    public static void EnemyCartJumpReset(Enemy enemy) { }
    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;

    /// <summary>The host's enemies within range × rangeMultiplier of a noise hear it.</summary>
    public static void EnemyInvestigate(Vector3 position, float range)
    {
        foreach (var e in Object.FindObjectsOfType<EnemyStateInvestigate>().Where(e => e.gameObject.peer == 0))
        {
            if (Vector3.Distance(e.transform.position, position) > range * e.rangeMultiplier) continue;
            e.onInvestigateTriggeredPosition = position;
            e.onInvestigateTriggered.Invoke();
        }
    }

    private static IEnumerable<LevelPoint> Points => LevelGenerator.Instance.LevelPathPoints;

    private static float PlayerDistance(Vector3 position) =>
        PlayerGetList().Where(p => !p.isDisabled).Select(p => Vector3.Distance(p.transform.position, position)).DefaultIfEmpty(float.MaxValue).Min();

    private static LevelPoint Pick(IEnumerable<LevelPoint> points)
    {
        var list = points.ToList();
        return list.Count == 0 ? null : list[Random.Range(0, list.Count)];
    }

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance) =>
        Pick(Points.Where(p => Vector3.Distance(p.transform.position, position) is var d && d >= minDistance && d <= maxDistance));

    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoom) =>
        Pick(Points.Where(p => PlayerDistance(p.transform.position) is var d && d >= minDistance && d <= maxDistance));

    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance) =>
        Points.Where(p => Vector3.Distance(p.transform.position, position) >= minDistance).OrderBy(p => PlayerDistance(p.transform.position)).LastOrDefault();

    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position) =>
        PlayerGetList().Where(p => !p.isDisabled && !p.deadSet && Vector3.Distance(p.transform.position, position) <= range)
            .OrderBy(p => Vector3.Distance(p.transform.position, position)).FirstOrDefault();
}

/// <summary>The stand-in's scene: directors, level, the vanilla enemy setups and the Valuable Thrower's prefab.</summary>
public static class GameScene
{
    private static readonly Shader EnemyShader = new("Hurtable/Enemy", ("_AlbedoColor", ShaderPropertyType.Color),
        ("_AlbedoTexture", ShaderPropertyType.Texture), ("_ColorOverlay", ShaderPropertyType.Color), ("_ColorOverlayAmount", ShaderPropertyType.Float),
        ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionTexture", ShaderPropertyType.Texture), ("_MetallicTexture", ShaderPropertyType.Texture),
        ("_SmoothnessTexture", ShaderPropertyType.Texture), ("_NormalTexture", ShaderPropertyType.Texture));

    private static GameObject Child(GameObject parent, string name)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent.transform, false);
        return g;
    }

    private static EnemySetup Setup(string name, GameObject prefab)
    {
        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = name;
        setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        setup.rarityPreset.name = "Rarity of " + name;
        if (!prefab) return setup;
        Resources.table["Enemies/" + name] = prefab;
        setup.spawnObjects.Add(new PrefabRef { PrefabName = name, ResourcePath = "Enemies/" + name });
        return setup;
    }

    /// <summary>Makes the scene; the director it returns is not yet active, so its Awake has not run.</summary>
    public static EnemyDirector Load()
    {
        var game = new GameObject("Game");
        GameDirector.instance = game.AddComponent<GameDirector>();
        LevelGenerator.Instance = game.AddComponent<LevelGenerator>();
        LevelGenerator.Instance.Generated = true;
        var director = new GameObject("Enemy Director");
        director.SetActive(false);
        var d = director.AddComponent<EnemyDirector>();
        d.enemiesDifficulty1.Add(Setup("Enemy - Duck", null));
        d.enemiesDifficulty2.Add(Setup("Enemy - Valuable Thrower", ThrowerPrefab()));
        d.enemiesDifficulty3.Add(Setup("Enemy - Slow Walker", null));
        return d;
    }

    private static GameObject ThrowerPrefab()
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        var root = Child(holder, "Enemy - Valuable Thrower");
        var parent = root.AddComponent<EnemyParent>();
        parent.EnableObject = Child(root, "Enable Object");
        parent.EnableObject.SetActive(false);
        var controller = Child(parent.EnableObject, "Controller");
        foreach (var type in new[] { typeof(Enemy), typeof(EnemyHealth), typeof(NavMeshAgent), typeof(EnemyNavMeshAgent), typeof(EnemyVision),
                     typeof(EnemyStateInvestigate), typeof(EnemyStateSpawn), typeof(EnemyStateDespawn), typeof(EnemyValuableThrower), typeof(PhotonView) })
            controller.AddComponent(type);
        Child(controller, "Center");
        var body = Child(parent.EnableObject, "Rigidbody");
        body.AddComponent<EnemyRigidbody>();
        body.AddComponent<Rigidbody>();
        Child(body, "Collider").AddComponent<CapsuleCollider>();
        Child(body, "Grounded").AddComponent<BoxCollider>().isTrigger = true;
        var visuals = Child(parent.EnableObject, "Visuals");
        visuals.AddComponent<Animator>();
        var anim = visuals.AddComponent<EnemyValuableThrowerAnim>();
        anim.particleBits = Child(visuals, "Particle Bits").AddComponent<ParticleSystem>();
        anim.particleImpact = Child(visuals, "Particle Impact").AddComponent<ParticleSystem>();
        anim.particleDirectionalBits = Child(visuals, "Particle Directional Bits").AddComponent<ParticleSystem>();
        Child(Child(visuals, "Mesh"), "Body").AddComponent<MeshRenderer>().sharedMaterial = new Material(EnemyShader) { name = "Enemy" };
        Child(visuals, "Pickup Parent");
        controller.GetComponent<EnemyVision>().VisionTransform = Child(visuals, "Vision Transform").transform;
        return root;
    }

    /// <summary>A player's avatar, with its health, view and the point that enemies see.</summary>
    public static PlayerAvatar Player(string name, int viewID)
    {
        var g = new GameObject(name) { tag = "Player" };
        var p = g.AddComponent<PlayerAvatar>();
        p.playerName = name;
        p.playerHealth = g.AddComponent<PlayerHealth>();
        p.photonView = g.AddComponent<PhotonView>();
        p.photonView.ViewID = viewID;
        p.PlayerVisionTarget = g.AddComponent<PlayerVisionTarget>();
        p.PlayerVisionTarget.VisionTransform = Child(g, "Vision").transform;
        p.PlayerVisionTarget.VisionTransform.localPosition = new Vector3(0f, 1.5f, 0f);
        GameDirector.instance.PlayerList.Add(p);
        return p;
    }
}
