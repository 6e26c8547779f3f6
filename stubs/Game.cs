// Stand-in for the game's own classes (global namespace), which come with the game: the round,
// extraction pads, grabbable bodies, players, enemies, items, drones and the zero-gravity staff's
// orb and affect. SampleLevel builds one small level with the content the plugin looks for and
// drives it as the players would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public static class SemiFunc
{
    public enum Rarity { Common, Uncommon, Rare }

    public enum itemType { tool, drone, staff, gun, melee, medieval_bow, grenade, mine }

    public static bool IsMultiplayer() => PhotonNetwork.CurrentRoom != null;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RoundDirector.instance != null;
}

public class Sound
{
    public string name;

    /// <summary>
    /// This stub's Play only prints the sound's name and position and ignores all four multiplier
    /// arguments, whereas the game's Sound plays its audio at that position.
    /// </summary>
    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f) =>
        Console.WriteLine($"[Sound] {name} at {position}");
}

public class RoundDirector : MonoBehaviourPun
{
    public static RoundDirector instance;
    public List<GameObject> extractionPointList = new();
    public List<CosmeticWorldObject> cosmeticWorldObjects = new();

    private void Awake() => instance = this;

    private void Start() => extractionPointList = FindObjectsOfType<ExtractionPoint>().Select(p => p.gameObject).ToList();
}

public class ExtractionPoint : MonoBehaviourPun
{
    public Transform platform;
    public GameObject roomVolume;
    public Sound soundButton, soundCancel;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new();

    private void Awake() => instance = this;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new();

    private void Awake() => instance = this;
}

public class CosmeticWorldObjectSetup
{
    public SemiFunc.Rarity rarity;
    public PrefabRef prefab;
}

public class Item : ScriptableObject
{
    public SemiFunc.itemType itemType;
    public PrefabRef prefab;
}

public class PrefabRef
{
    public string ResourcePath;
    public Object Bundle;

    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath) ?? PhotonNetwork.PrefabPool.GetValueOrDefault(ResourcePath);
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

// Counted by the round from its Start on.
public class CosmeticWorldObject : MonoBehaviour
{
    public bool tutorialActive = true;
    public PhysGrabObject physGrabObject;

    private void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    private void Start() => RoundDirector.instance.cosmeticWorldObjects.Add(this);
}

public class ValuableDiscoverCustom : MonoBehaviour
{
    public List<Transform> customMap = new();
    public bool discovered;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable;
}

public class PhysGrabObjectCollider : MonoBehaviour { }

// A grabbable body. Its overrides hold while their timers run.
public class PhysGrabObject : MonoBehaviourPun
{
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public bool isValuable;
    public float indestructibleTimer, kinematicTimer, zeroGravityTimer;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        isValuable = GetComponent<ValuableObject>() != null;
    }

    public void OverrideIndestructible(float time) => indestructibleTimer = time;

    public void OverrideKinematic(float time)
    {
        kinematicTimer = time;
        rb.isKinematic = true;
    }

    public void OverrideZeroGravity(float time)
    {
        zeroGravityTimer = time;
        rb.useGravity = false;
    }

    private void FixedUpdate()
    {
        indestructibleTimer -= Time.fixedDeltaTime;
        if (kinematicTimer > 0f && (kinematicTimer -= Time.fixedDeltaTime) <= 0f) rb.isKinematic = false;
        if (zeroGravityTimer > 0f && (zeroGravityTimer -= Time.fixedDeltaTime) <= 0f) rb.useGravity = true;
    }

    /// <summary>
    /// This stub's GrabStarted only prints a line naming the player and the body, whereas in the
    /// game a grab actually begins.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PlayerAvatar player) => Console.WriteLine($"[Game] {player.name} grabs {name}");
}

public class PlayerAvatar : MonoBehaviourPun
{
    public PlayerTumble tumble;

    private void Awake() => tumble = GetComponentInChildren<PlayerTumble>();
}

public class PlayerTumble : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    private void Awake() => physGrabObject = GetComponent<PhysGrabObject>();
}

public class PlayerDeathHead : MonoBehaviour { }

public class EnemyParent : MonoBehaviourPun { }

public class ValuableObject : MonoBehaviour { }

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
}

public class ItemDroneSounds
{
    public Sound DroneStart, DroneEnd;
}

public class ItemDrone : MonoBehaviour
{
    public static List<ItemDrone> activeDrones = new();
    private const float MagnetRange = 3f;
    public bool itemActivated, targetNonValuables, magnetActive;
    public PhysGrabObject magnetTargetPhysGrabObject;
    public ItemDroneSounds itemDroneSounds;

    private void OnEnable() => activeDrones.Add(this);

    private void OnDisable() => activeDrones.Remove(this);

    // Switched on with battery, the magnet holds the nearest valuable in range, or the nearest body
    // of any kind when targetNonValuables is set.
    private void Update()
    {
        var battery = GetComponent<ItemBattery>();
        magnetTargetPhysGrabObject = itemActivated && battery != null && battery.batteryLife > 0f
            ? FindObjectsOfType<PhysGrabObject>()
                .Where(o => o.gameObject != gameObject && (targetNonValuables || o.isValuable))
                .Select(o => (body: o, distance: Vector3.Distance(o.transform.position, transform.position)))
                .Where(o => o.distance <= MagnetRange).OrderBy(o => o.distance).FirstOrDefault().body
            : null;
        magnetActive = magnetTargetPhysGrabObject != null;
    }
}

public class ItemDroneZeroGravity : MonoBehaviour { }

public class ItemStaffZeroGravity : MonoBehaviour
{
    public PrefabRef projectilePrefab;
}

public class SlowProjectile : MonoBehaviour
{
    public float speed = 4f;

    private void Update() => transform.position += transform.forward * (speed * Time.deltaTime);
}

public class SemiAreaOfEffect : MonoBehaviourPun
{
    public PrefabRef semiAffectPrefab;

    // One affect on the body behind each view: a player's tumble, or the view's own body.
    [PunRPC]
    public void CreateAffectsRPC(int[] viewIds, float[] times, Vector3 position, Vector3 direction)
    {
        for (var i = 0; i < viewIds.Length; i++)
        {
            var view = PhotonView.Find(viewIds[i]);
            var player = view != null ? view.GetComponent<PlayerAvatar>() : null;
            var body = player != null ? player.tumble.physGrabObject : view?.GetComponentInChildren<PhysGrabObject>();
            if (body == null) continue;
            var affect = Instantiate(semiAffectPrefab.Prefab, body.transform.position, Quaternion.identity).GetComponent<SemiAffect>();
            affect.direction = direction;
            affect.positionOfOriginalAreaOfEffect = position;
            affect.SetupSingleplayer(body.transform, body, times[i], player);
        }
    }
}

// Follows its target and removes itself when its timer runs out.
public class SemiAffect : MonoBehaviour
{
    public float timer, timerTotal;
    public Vector3 direction, positionOfOriginalAreaOfEffect;
    public PhysGrabObject physGrabObject;
    private Transform _target;

    public void SetupSingleplayer(Transform target, PhysGrabObject body, float time, PlayerAvatar player)
    {
        _target = target;
        physGrabObject = body;
        timer = timerTotal = time;
    }

    private void Update()
    {
        if (_target != null) transform.position = _target.position;
        timer -= Time.deltaTime;
        if (timer <= 0f) Destroy(gameObject);
    }
}

// While it lasts, the body has no gravity and drifts slowly along the affect's direction.
public class SemiAffectZeroGravity : MonoBehaviour
{
    private const float DriftSpeed = 1f;
    private const float DriftPull = 2f;

    private void FixedUpdate()
    {
        var affect = GetComponent<SemiAffect>();
        var body = affect.physGrabObject;
        if (body == null) return;
        body.OverrideZeroGravity(0.1f);
        var along = Vector3.Dot(body.rb.linearVelocity, affect.direction);
        if (along < DriftSpeed)
            body.rb.linearVelocity += affect.direction * Math.Min(DriftPull * Time.fixedDeltaTime, DriftSpeed - along);
    }
}

// The sample level: two pads (pad 0's room holds a player, an enemy, a valuable, a weapon and a
// plain item; pad 1's is empty), a dead player's head and a zero-gravity drone outside both, and
// the item dictionary with the zero-gravity staff and drone.
public class SampleLevel
{
    private static Dictionary<string, Item> _items;
    private static PrefabRef _commonBox;

    public ExtractionPoint[] pads;
    public PlayerAvatar player;
    public PhysGrabObject enemy, valuable, weapon, item, head;
    public ItemDrone drone;

    public static SampleLevel Build()
    {
        _items ??= Items();
        var directors = new GameObject("Level");
        directors.AddComponent<StatsManager>().itemDictionary = new(_items);
        directors.AddComponent<ValuableDirector>().cosmeticWorldObjectSetups.Add(
            new CosmeticWorldObjectSetup { rarity = SemiFunc.Rarity.Common, prefab = _commonBox });

        var level = new SampleLevel { pads = new[] { Pad(0, Vector3.zero), Pad(1, new Vector3(30f, 0f, 0f)) } };
        var playerObject = Networked("Player", new Vector3(1f, 0f, 0f));
        Body(new GameObject("Player Tumble"), new Vector3(0.6f, 1.8f, 0.6f)).transform.SetParent(playerObject.transform, false);
        playerObject.GetComponentInChildren<PhysGrabObject>().gameObject.AddComponent<PlayerTumble>();
        level.player = playerObject.AddComponent<PlayerAvatar>();
        var enemyObject = Networked("Enemy", new Vector3(-1.5f, 0f, -3f));
        enemyObject.AddComponent<EnemyParent>();
        var enemyBody = Body(new GameObject("Enemy Body"), Vector3.one);
        enemyBody.transform.SetParent(enemyObject.transform, false);
        level.enemy = enemyBody.GetComponent<PhysGrabObject>();
        level.valuable = Place(Body(new GameObject("Valuable"), Vector3.one * 0.5f, typeof(ValuableObject)), new Vector3(3.5f, 0f, 3f));
        level.weapon = Spawn("Item Gun", new Vector3(-3.5f, 0f, 3f));
        level.item = Spawn("Item Tool", new Vector3(1.5f, 0f, -3.5f));
        level.head = Place(Body(new GameObject("Dead Player Head"), Vector3.one * 0.4f, typeof(PlayerDeathHead)), new Vector3(0f, 0f, 10f));
        level.drone = Spawn("Item Drone Zero Gravity", new Vector3(0f, 1f, 15f)).GetComponent<ItemDrone>();
        Networked("Round Director", Vector3.zero).AddComponent<RoundDirector>();
        return level;
    }

    // The player grabs the button box nearest to the pad.
    public void Press(int pad)
    {
        var box = NearestBox(pad);
        if (box != null) box.physGrabObject.GrabStarted(player);
        else Console.WriteLine("[Game] no box to grab");
    }

    // The dead player's head drops from a metre above the button box nearest to the pad.
    public void DropHead(int pad)
    {
        var box = NearestBox(pad);
        head.rb.position = (box != null ? box.transform.position : pads[pad].transform.position) + Vector3.up;
        head.rb.linearVelocity = Vector3.zero;
    }

    private CosmeticWorldObject NearestBox(int pad) => Object.FindObjectsOfType<CosmeticWorldObject>()
        .OrderBy(b => Vector3.Distance(b.transform.position, pads[pad].transform.position)).FirstOrDefault();

    // The drone is switched on beside the spot over the pad's platform where an anchor sits.
    public void SwitchOnDrone(int pad)
    {
        drone.transform.position = pads[pad].platform.TransformPoint(new Vector3(0.6f, 1.55f, -1.5f));
        drone.itemActivated = true;
    }

    public static bool Floating(PhysGrabObject body) =>
        Object.FindObjectsOfType<SemiAffectZeroGravity>().Any(z => z.GetComponent<SemiAffect>().physGrabObject == body);

    // Each body of the level: its height, and whether a zero-gravity affect holds it.
    public void Status()
    {
        Console.WriteLine($"[Status] at {Time.time:F1} s");
        foreach (var body in Object.FindObjectsOfType<PhysGrabObject>())
            Console.WriteLine($"  {body.name,-30} height {body.transform.position.y,5:F2}{(Floating(body) ? "  zero-g" : "")}");
        if (PhotonNetwork.CurrentRoom is { } room)
            Console.WriteLine($"  room properties: {string.Join(", ", room.CustomProperties.Select(p => $"{p.Key}={p.Value}"))}");
    }

    private static ExtractionPoint Pad(int index, Vector3 position)
    {
        var pad = Networked($"Extraction Point {index}", position);
        var platform = Child(pad, "Platform");
        var floor = platform.AddComponent<BoxCollider>();
        floor.size = new Vector3(4f, 0.2f, 4f);
        floor.center = new Vector3(0f, -0.1f, 0f);
        var room = Child(pad, "Room Volume");
        var volume = room.AddComponent<BoxCollider>();
        volume.isTrigger = true;
        volume.size = new Vector3(10f, 6f, 10f);
        volume.center = new Vector3(0f, 3f, 0f);
        var point = pad.AddComponent<ExtractionPoint>();
        point.platform = platform.transform;
        point.roomVolume = room;
        point.soundButton = new Sound { name = "Extraction Button" };
        point.soundCancel = new Sound { name = "Extraction Cancel" };
        return point;
    }

    private static Dictionary<string, Item> Items()
    {
        var affect = GameObject.Prefab("Zero Gravity Affect");
        affect.AddComponent<SemiAffect>();
        affect.AddComponent<SemiAffectZeroGravity>();
        Child(affect, "Particles").AddComponent<ParticleSystem>();
        var orb = GameObject.Prefab("Zero Gravity Orb");
        orb.AddComponent<PhotonView>();
        orb.AddComponent<SlowProjectile>();
        orb.AddComponent<SemiAreaOfEffect>().semiAffectPrefab = Ref(affect);
        var staff = GameObject.Prefab("Item Staff Zero Gravity");
        staff.AddComponent<ItemStaffZeroGravity>().projectilePrefab = Ref(orb);
        var drone = Body(GameObject.Prefab("Item Drone Zero Gravity"), Vector3.one * 0.5f, typeof(ItemBattery), typeof(ItemDroneZeroGravity));
        drone.GetComponent<Rigidbody>().isKinematic = true;
        drone.AddComponent<ItemDrone>().itemDroneSounds = new ItemDroneSounds
        {
            DroneStart = new Sound { name = "Drone Zero Gravity Start" },
            DroneEnd = new Sound { name = "Drone Zero Gravity End" },
        };
        _commonBox = Ref(Body(GameObject.Prefab("Cosmetic Box Common"), Vector3.one * 0.5f,
            typeof(PhysGrabObjectImpactDetector), typeof(CosmeticWorldObject), typeof(ValuableDiscoverCustom)));
        var items = new[]
        {
            ItemOf(staff, SemiFunc.itemType.staff),
            ItemOf(drone, SemiFunc.itemType.drone),
            ItemOf(Body(GameObject.Prefab("Item Gun"), Vector3.one * 0.5f), SemiFunc.itemType.gun),
            ItemOf(Body(GameObject.Prefab("Item Tool"), Vector3.one * 0.5f), SemiFunc.itemType.tool),
        };
        return items.ToDictionary(i => i.name);
    }

    private static Item ItemOf(GameObject prefab, SemiFunc.itemType type)
    {
        var entry = new Item { name = prefab.name, itemType = type, prefab = Ref(prefab) };
        prefab.AddComponent<ItemAttributes>().item = entry;
        return entry;
    }

    private static PrefabRef Ref(GameObject prefab)
    {
        Resources.Register("Prefabs/" + prefab.name, prefab);
        return new PrefabRef { ResourcePath = "Prefabs/" + prefab.name };
    }

    private static GameObject Networked(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID();
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // A grabbable body standing on its pivot: view, rigidbody and box collider on the grab layer,
    // the given parts, then its PhysGrabObject.
    private static GameObject Body(GameObject go, Vector3 size, params Type[] parts)
    {
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        var view = go.AddComponent<PhotonView>();
        if (go.IsLive) view.ViewID = PhotonNetwork.AllocateViewID();
        go.AddComponent<Rigidbody>();
        var collider = go.AddComponent<BoxCollider>();
        collider.size = size;
        collider.center = new Vector3(0f, size.y * 0.5f, 0f);
        foreach (var part in parts) go.AddComponent(part);
        go.AddComponent<PhysGrabObject>();
        return go;
    }

    private static PhysGrabObject Place(GameObject go, Vector3 position)
    {
        go.transform.position = position;
        return go.GetComponent<PhysGrabObject>();
    }

    private static PhysGrabObject Spawn(string prefab, Vector3 position)
    {
        var go = Object.Instantiate(Resources.Load<GameObject>("Prefabs/" + prefab), position, Quaternion.identity);
        go.name = prefab;
        go.GetComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID();
        return go.GetComponent<PhysGrabObject>();
    }
}
