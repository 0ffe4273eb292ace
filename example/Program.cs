// The example host. BepInEx's part: loads Rrambaduli.dll from the plug-in folder (--plugins, by default
// BepInEx/plugins, where the build puts it) and adds each [BepInPlugin] class, with its config in --config (by default
// BepInEx/config). The game's part: the scene and the enemy director (--remove NAME leaves a vanilla enemy out), then
// one command a line from the scenario file named on the command line, else from standard input (see README).
using System.Globalization;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

// Builds a headless run of the plug-in and drives it from a script. It sets the invariant culture
// first, so float.Parse and the printed numbers read "0.5" the same on every machine. It then
// loads the plug-in assembly, builds the scene, wakes the enemy director and prints the three
// enemy pools. Each script line is stripped of its '#' comment, echoed, and dispatched as one
// command. A command can add level geometry, place players, spawn one Rrambaduli copy per peer,
// act on the host copy, step frames or print status. A line with missing or malformed arguments
// prints a notice and is skipped.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// Yields the word after the first match of name, or fallback when the name is absent; with
// `--remove X --remove Y` only X is ever read.
string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 ? args[i + 1] : fallback;
// The scenario is the first word that neither starts with "--" nor follows one, so `--plugins dir
// run.txt` picks run.txt; with no such word, commands come from standard input.
var scenario = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).FirstOrDefault();
// Must be set before the plug-ins are created, because BaseUnityPlugin's constructor reads
// Paths.ConfigPath to place its .cfg file.
Paths.ConfigPath = Option("--config", Paths.ConfigPath);

var plugin = Assembly.LoadFrom(Path.GetFullPath(Path.Combine(Option("--plugins", Path.Combine("BepInEx", "plugins")), "Rrambaduli.dll")));
// Each plug-in class gets its own GameObject named after the type. This happens before
// GameScene.Load, so the plug-ins exist before the director and its pools do.
foreach (var type in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
    new GameObject(type.Name).AddComponent(type);

var director = GameScene.Load();
// A local function rather than a variable, so the lists are read again after the director wakes
// and anything added to the pools during that first frame shows in the printout.
List<EnemySetup>[] Pools() => [director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3];
// --remove NAME takes a vanilla enemy out of the pools before the director wakes.
foreach (var pool in Pools()) pool.RemoveAll(s => s.name == Option("--remove", null));
// Activating the director lets its Awake set EnemyDirector.instance; the single 1/60 s step lets
// the new objects run once before the pools are read.
director.gameObject.SetActive(true);
PlayerLoop.Step(1f / 60f);
var pools = Pools();
for (var i = 0; i < 3; i++)
    Console.WriteLine($"Tier {i + 1}: {string.Join(", ", pools[i].Select(s => $"{s.name} ({s.rarityPreset.name})"))}");

var players = new Dictionary<string, PlayerAvatar>();
// One EnemyParent per peer, at the index passed to GameObject.As as the peer number, so index 0 is
// always the host's copy.
var copies = new List<EnemyParent>();
// Reads three words from index i as x, y, z; for `box 0 0 0 4 1 4`, At(w, 1) gives the position
// (0,0,0) and At(w, 4) gives the size (4,1,4).
Vector3 At(string[] w, int i) => new(float.Parse(w[i]), float.Parse(w[i + 1]), float.Parse(w[i + 2]));
// Reads a public or private field by name, for the AI's internal state in status. A missing field
// makes GetField return null, so GetValue throws NullReferenceException and the line is skipped.
object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o);

foreach (var line in scenario != null ? File.ReadLines(scenario) : ReadInput())
{
    // Text after '#' is dropped and runs of spaces collapse, so `wait 2  # settle` becomes [wait,
    // 2].
    var w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    Console.WriteLine($"> {string.Join(' ', w)}");
    // Taken before the command runs, so on a spawn line it still holds the previous copy or null.
    // Enemy commands act on the host copy only; whether the other copies follow depends on the
    // method called.
    var host = copies.FirstOrDefault()?.Enemy;
    try
    {
        switch (w[0])
        {
            case "box":
                var box = new GameObject("Box").AddComponent<BoxCollider>();
                box.transform.position = At(w, 1);
                box.size = At(w, 4);
                break;
            case "point":
                var point = new GameObject("Level Point").AddComponent<LevelPoint>();
                point.transform.position = At(w, 1);
                LevelGenerator.Instance.LevelPathPoints.Add(point);
                break;
            case "player":
                var place = At(w, 2);
                // View IDs count up from 1000 (1000, 1001, …), apart from the enemy's ViewID 1; a
                // repeated name only moves the existing avatar.
                if (!players.TryGetValue(w[1], out var avatar)) players[w[1]] = avatar = GameScene.Player(w[1], 1000 + players.Count);
                avatar.transform.position = place;
                break;
            case "client":
                // Only raises the peer count; the next spawn line then makes the missing second
                // copy.
                PhotonNetwork.PlayerCount = 2;
                break;
            case "spawn":
                // Searched by name across all three tiers, so the plug-in may register it under
                // any difficulty.
                var setup = pools.SelectMany(p => p).FirstOrDefault(s => s.name == "Enemy - Rrambaduli");
                if (setup == null)
                {
                    Console.WriteLine("No Enemy - Rrambaduli in the director's pools.");
                    break;
                }
                // Each peer has its copy, with the same ViewID.
                while (copies.Count < PhotonNetwork.PlayerCount)
                    GameObject.As(copies.Count, () =>
                    {
                        // Made inside GameObject.As with peer number copies.Count, so copy 0 is
                        // the host's and copy 1 the client's. Later spawn lines make no new copies
                        // once every peer has one.
                        var copy = Object.Instantiate(Resources.Load<GameObject>(setup.spawnObjects[0].ResourcePath), At(w, 1), Quaternion.identity);
                        // Every copy's first PhotonView gets ViewID 1, which is how
                        // Enemy.OnEveryCopy finds all copies of this enemy.
                        copy.GetComponentsInChildren<PhotonView>(true)[0].ViewID = 1;
                        copies.Add(copy.GetComponent<EnemyParent>());
                    });
                // Spawning through the host copy is enough, since EnemyParent.Spawn repeats the
                // work on every copy.
                copies[0].Spawn(At(w, 1));
                break;
            case "noise":
                // Only the host's enemies hear it, within range times their rangeMultiplier;
                // `noise 0 0 5 10` reaches an enemy up to 10 units away at the default multiplier
                // of 1.
                SemiFunc.EnemyInvestigate(At(w, 1), float.Parse(w[4]));
                break;
            case "hit":
                // Before any spawn, host is null; the NullReferenceException is caught and the
                // line skipped.
                host!.Health.Hurt(int.Parse(w[1]), Vector3.forward);
                break;
            case "stun":
                host!.Stun(float.Parse(w[1]));
                break;
            case "grab":
                // The grabbing player is set before the event is raised, so listeners can read who
                // grabbed; an unknown name throws KeyNotFoundException and skips the line.
                host!.Rigidbody.onGrabbedPlayerAvatar = players[w[1]];
                host.Rigidbody.onGrabbed.Invoke();
                break;
            case "leave":
                host!.EnemyParent.forceLeave = true;
                break;
            case "despawn":
                // A zero timer makes EnemyParent.Update switch the shown enemy to Despawn on its
                // next frame.
                host!.EnemyParent.SpawnedTimerSet(0f);
                break;
            case "wait":
                // Seconds become whole 60 Hz frames, truncated: `wait 0.5` runs 30 steps, and
                // `wait 0.01` runs none.
                for (var frames = (int)(float.Parse(w[1]) * 60f); frames > 0; frames--) PlayerLoop.Step(1f / 60f);
                break;
            case "status":
                foreach (var copy in copies)
                {
                    // Found by type name because the AI's type lives in the loaded plug-in
                    // assembly, which this host does not reference at compile time.
                    var ai = copy.Enemy.GetComponents<MonoBehaviour>().First(b => b.GetType().Name == "RrAI");
                    Console.WriteLine($"{(copy.Enemy.gameObject.peer == 0 ? "host" : "client")}: {Field(ai, "currentState")} at " +
                        $"{copy.Enemy.Rigidbody.transform.position}, aim {Field(ai, "aimDir")}, health {copy.Enemy.Health.healthCurrent}");
                }
                foreach (var p in players.Values)
                    Console.WriteLine($"{p.playerName} at {p.transform.position}, health {p.playerHealth.health}");
                break;
            default:
                // An unknown command word is treated as a bad line.
                throw new FormatException();
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or KeyNotFoundException or NullReferenceException)
    {
        // Only the listed parse and lookup errors are skipped; any other exception ends the run.
        Console.WriteLine($"Bad line, skipped: {line}");
    }
}

// Yields lines lazily until end of input, so commands typed interactively run one at a time.
static IEnumerable<string> ReadInput()
{
    while (Console.ReadLine() is { } line) yield return line;
}
