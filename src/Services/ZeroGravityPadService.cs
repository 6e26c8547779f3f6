/*
 * Runs a half-second loop that, on the host, finds the zero-gravity staff's affect prefab and orb,
 * keeps one anchor sphere on each active extraction pad, and each tick sweeps the space above
 * every qualifying pad for players, enemies and objects to float. With VanillaPlus on (drone
 * mode), a pad qualifies when a powered zero-gravity drone's magnet holds its anchor. With it off
 * (button mode), a pad qualifies when its anchor is toggled on. In singleplayer each target gets a
 * local affect that is refreshed every tick and pruned once the target leaves; in multiplayer
 * targets are sent through a networked orb RPC. Between ticks, FixedUpdate reads the held list to
 * keep targets under their room's ceiling, and a room property tells clients to place their own
 * anchors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using ZeroGravityExtraction.Configuration;
using UnityEngine;

namespace ZeroGravityExtraction.Services;

public class ZeroGravityPadService : MonoBehaviour
{
    /// <summary>
    /// Set by the most recently enabled instance and cleared only by that same instance when it is
    /// destroyed.
    /// </summary>
    internal static ZeroGravityPadService Instance;

    /// <summary>
    /// Duration of each float affect. It is three times TickInterval, so a target that is swept
    /// every tick never runs out.
    /// </summary>
    private const float AffectTime = 1.5f;
    private const float TickInterval = 0.5f;
    private const string RoomKey = "zge_host";

    /// <summary>
    /// FixedUpdate pushes a collider top back to this distance below the ceiling.
    /// </summary>
    private const float CeilingSkin = 0.05f;
    /// <summary>
    /// Fraction of upward speed kept, reversed, after a ceiling push; for example 2 m/s up becomes
    /// 0.6 m/s down.
    /// </summary>
    private const float CeilingBounce = 0.3f;
    /// <summary>
    /// Band below the ceiling where valuables are made indestructible even before any push happens.
    /// </summary>
    private const float CeilingSafeZone = 1f;
    // Cap on how far a collider top may read above the body's own position.
    private const float MaxTopReach = 1.5f;

    /// <summary>
    /// Parameter list of the RPC target, read once by reflection; it is null when the method is not
    /// found, and AffectArgs then falls back to a fixed argument order.
    /// </summary>
    private static readonly ParameterInfo[] AffectParams =
        typeof(SemiAreaOfEffect).GetMethod("CreateAffectsRPC",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetParameters();

    /// <summary>
    /// One float target found in this tick's sweep, with the ceiling of the pad that first found
    /// it.
    /// </summary>
    private readonly struct FloatTarget
    {
        /// <summary>
        /// Instance ID of the PlayerAvatar, EnemyParent or PhysGrabObject; it is used to remove
        /// duplicates and as the affect key.
        /// </summary>
        public readonly int Key;
        /// <summary>
        /// Zero when the object has no PhotonView; such targets are never sent in a network pulse.
        /// </summary>
        public readonly int ViewId;
        public readonly Vector3 Position;
        public readonly PhysGrabObject PhysObject;
        public readonly PlayerAvatar Player;
        /// <summary>
        /// Copied from _scanCeiling when the target registers.
        /// </summary>
        public readonly float Ceiling;
        public readonly Collider[] Colliders;

        public FloatTarget(int key, int viewId, Vector3 position, PhysGrabObject physObject, PlayerAvatar player,
            float ceiling, Collider[] colliders)
        {
            Key = key;
            ViewId = viewId;
            Position = position;
            PhysObject = physObject;
            Player = player;
            Ceiling = ceiling;
            Colliders = colliders;
        }
    }

    /// <summary>
    /// Set once by Adopt and never cleared by ResetLevelState, so one successful resolve serves
    /// every later level.
    /// </summary>
    private GameObject _affectPrefab;
    private string _orbResourcePath;
    /// <summary>
    /// Once true, Tick stops before collecting targets for the rest of the service's life.
    /// </summary>
    private bool _resolveFailed;
    private int _resolveAttempts;
    /// <summary>
    /// Set when building an anchor throws. It stops all further anchor and box creation until
    /// ResetLevelState clears it.
    /// </summary>
    private bool _anchorsFailed;
    /// <summary>
    /// Ceiling of the pad currently being swept; Register stamps it onto each new target.
    /// </summary>
    private float _scanCeiling;

    /// <summary>
    /// Target keys registered this tick, so that one object hit through many colliders or by
    /// several pads registers only once.
    /// </summary>
    private readonly HashSet<int> _seen = new();
    /// <summary>
    /// Scratch list reused by Unwanted and PruneLeftBehind; each caller must finish with it before
    /// the next call overwrites it.
    /// </summary>
    private readonly List<int> _stale = new();
    private readonly List<FloatTarget> _targets = new();
    /// <summary>
    /// This tick's targets as FixedUpdate sees them; Tick clears it first, so ceiling holding stops
    /// as soon as a tick finds nothing.
    /// </summary>
    private readonly List<FloatTarget> _held = new();
    /// <summary>
    /// Keyed by the extraction point's instance ID.
    /// </summary>
    private readonly Dictionary<int, GameObject> _anchors = new();
    private readonly Dictionary<int, GameObject> _boxes = new();
    private readonly HashSet<int> _anchorsWanted = new();
    /// <summary>
    /// Local singleplayer affects keyed by target key.
    /// </summary>
    private readonly Dictionary<int, SemiAffect> _activeAffects = new();
    /// <summary>
    /// Maps each drone this service changed to its original targetNonValuables value, so the value
    /// can be restored.
    /// </summary>
    private readonly Dictionary<ItemDrone, bool> _dronesEncouraged = new();
    private readonly List<ItemDrone> _dronesToRelease = new();

    // Multiplayer floats ride a networked staff orb; every target is re-sent once per
    // NetworkPulseInterval, new ones in between.
    private const float NetworkPulseInterval = 2.5f;
    private float _nextPulse;
    private int _playerCount;
    /// <summary>
    /// Target keys already sent since the last full pulse; departed targets stay in the set until
    /// the next full pulse.
    /// </summary>
    private readonly HashSet<int> _pulsed = new();
    private readonly List<int> _viewIds = new();
    private readonly List<float> _times = new();

    // Pad toggle sounds, taken from the zero-gravity drone.
    private const float ToggleVolume = 1f;
    private const float ToggleFalloff = 3f;
    private Sound _onSound;
    private Sound _offSound;
    private bool _soundsResolved;

    /// <summary>
    /// Starting the coroutine here means each enable starts a fresh loop.
    /// </summary>
    private void OnEnable()
    {
        Instance = this;
        StartCoroutine(Loop());
    }

    private void OnDestroy()
    {
        // The check keeps a newer instance from being unregistered by an older one being
        // destroyed.
        if (ReferenceEquals(Instance, this))
            Instance = null;
        Patches.RoundDirectorStartPatch.ServiceGone(this);
    }

    /// <summary>
    /// Forgets per-level anchors, boxes, affects and drone records without destroying them, and
    /// allows anchor creation again. The resolved effect and the sound state are kept.
    /// </summary>
    internal void ResetLevelState()
    {
        _anchors.Clear();
        _boxes.Clear();
        PadBox.Forget();
        _anchorsWanted.Clear();
        _activeAffects.Clear();
        _dronesEncouraged.Clear();
        _pulsed.Clear();
        _nextPulse = 0f;
        _playerCount = 0;
        _anchorsFailed = false;
    }

    // Keep held objects below their room's ceiling: once an object's top passes the
    // ceiling skin it is pushed back down and its upward velocity is reversed and damped.
    private void FixedUpdate()
    {
        // Example with a ceiling of 10: a top of 9.5 is inside the safe zone, so a valuable
        // becomes indestructible, but push is -0.45 and nothing moves. A top of 10.2 gives a push
        // of 0.25, so the body drops 0.25 and 2 m/s up becomes -0.6.
        foreach (var target in _held)
        {
            var physObject = target.PhysObject;
            Rigidbody rb = physObject != null ? physObject.rb : null;
            // Kinematic bodies are left alone, because moving them here would fight whatever
            // drives them.
            if (physObject == null || rb == null || rb.isKinematic) continue;

            // The body's own y is the fallback when the object has no solid collider.
            float top = TopOf(target.Colliders, rb.position.y);
            if (top < target.Ceiling - CeilingSafeZone) continue;

            // Valuables near the ceiling must not break on it.
            if (physObject.isValuable)
                physObject.OverrideIndestructible(1f);

            float push = top - (target.Ceiling - CeilingSkin);
            if (push <= 0f) continue;

            rb.position -= Vector3.up * push;
            var vel = rb.linearVelocity;
            if (vel.y > 0f)
            {
                vel.y = -vel.y * CeilingBounce;
                rb.linearVelocity = vel;
            }
        }
    }

    // Highest top among the enabled, non-trigger colliders, capped at MaxTopReach above
    // fallback; fallback when no collider qualifies.
    private static float TopOf(Collider[] colliders, float fallback)
    {
        var top = float.NegativeInfinity;
        foreach (var collider in colliders)
            if (collider != null && collider.enabled && !collider.isTrigger)
                top = Mathf.Max(top, collider.bounds.max.y);
        return float.IsNegativeInfinity(top) ? fallback : Mathf.Min(top, fallback + MaxTopReach);
    }

    /// <summary>
    /// Runs until the component is disabled or destroyed; Tick first runs one interval after
    /// enabling.
    /// </summary>
    private IEnumerator Loop()
    {
        var wait = new WaitForSeconds(TickInterval);
        while (true)
        {
            yield return wait;
            Tick();
        }
    }

    /// <summary>
    /// Order matters. The room is stamped before clients check it, and anchors exist before the
    /// collectors look them up. Clients stop after anchor upkeep, and the effect must be resolved
    /// before any target is collected.
    /// </summary>
    private void Tick()
    {
        _held.Clear();
        if (!PluginConfig.Enabled.Value) { SwitchOff(); return; }
        var rd = RoundDirector.instance;
        if (rd == null || !SemiFunc.RunIsLevel()) return;

        bool masterClient = SemiFunc.IsMasterClientOrSingleplayer();
        if (masterClient)
            StampRoom(true);
        // A client without the host's stamp drops every anchor, because the host is not running
        // the mod.
        if (masterClient || RoomStamped())
            EnsureAnchors();
        else
            DropAnchors(null);
        if (!masterClient) return;
        if (_resolveFailed) return;
        // Resolution is retried each tick until it succeeds or TryResolveEffect gives up.
        if (_affectPrefab == null && !TryResolveEffect()) return;

        _targets.Clear();
        _seen.Clear();
        if (PluginConfig.VanillaPlus.Value)
            CollectDroneZoneTargets();
        else
        {
            CollectButtonToggledTargets();
            // In button mode any drone left encouraged from drone mode is given back its original
            // targeting.
            ReleaseDrones(false);
        }
        _held.AddRange(_targets);
        // Multiplayer never uses local affects, so PruneLeftBehind does not run there.
        if (SemiFunc.IsMultiplayer())
        {
            NetworkPulse();
            return;
        }
        foreach (var target in _targets)
            ApplyFloat(target);
        PruneLeftBehind();
    }

    // Tear everything down once the mod is switched off. Runs on every client, since
    // anchors are local.
    private void SwitchOff()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
            StampRoom(false);
        if (_activeAffects.Count == 0 && _anchors.Count == 0 && _boxes.Count == 0 && _dronesEncouraged.Count == 0) return;
        // With _seen empty, PruneLeftBehind destroys every active affect.
        _seen.Clear();
        PruneLeftBehind();
        DropAnchors(null);
        ReleaseDrones(false);
        _pulsed.Clear();
        ZeroGravityExtraction.LogInfo("Switched off: anchors and affects torn down.");
    }

    // The room property tells clients the host runs the mod; it is set while enabled
    // and cleared on switch-off.
    private static void StampRoom(bool present)
    {
        if (!SemiFunc.IsMultiplayer()) return;
        var room = PhotonNetwork.CurrentRoom;
        if (room == null ||
            room.CustomProperties.ContainsKey(RoomKey) ==
            present) return;
        room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { RoomKey, present ? "1.2.4" : null } });
        ZeroGravityExtraction.LogVerbose(present ? "Room stamped: host runs the mod." : "Room stamp cleared.");
    }

    private static bool RoomStamped()
    {
        var room = PhotonNetwork.CurrentRoom;
        return room != null && room.CustomProperties.ContainsKey(RoomKey);
    }

    // Vanilla-plus: only pads whose anchor a powered drone holds.
    private void CollectDroneZoneTargets()
    {
        foreach (var pointObject in RoundDirector.instance.extractionPointList)
        {
            var point = ActivePoint(pointObject);
            if (point == null) continue;
            if (!IsPadPowered(point)) continue;

            FloatColumn(point);
        }
        EncourageDronesToGrabAnchors();
    }

    // Otherwise: every pad whose anchor is toggled on floats its room volume.
    private void CollectButtonToggledTargets()
    {
        foreach (var pointObject in RoundDirector.instance.extractionPointList)
        {
            var point = ActivePoint(pointObject);
            if (point == null) continue;
            if (!_anchors.TryGetValue(point.GetInstanceID(), out var anchorObject) || anchorObject == null) continue;
            var anchor = anchorObject.GetComponent<PadAnchor>();
            if (anchor == null || !anchor.ZeroGravityOn) continue;

            FloatPadVolume(point);
        }
    }

    /// <summary>
    /// A pad counts as active only while its room volume exists and is active in the hierarchy.
    /// </summary>
    private static ExtractionPoint ActivePoint(GameObject pointObject)
    {
        if (pointObject == null) return null;
        var point = pointObject.GetComponent<ExtractionPoint>();
        return point != null && point.roomVolume != null && point.roomVolume.activeInHierarchy ? point : null;
    }

    // Toggles the anchor of the given pad.
    internal void TogglePadByPoint(ExtractionPoint point, string source)
    {
        if (!_anchors.TryGetValue(point.GetInstanceID(), out var anchorObject) || anchorObject == null) return;
        var anchor = anchorObject.GetComponent<PadAnchor>();
        if (anchor != null)
            anchor.Toggle(source);
    }

    // Plays the drone's start/end sound at the pad, falling back to the pad's own button
    // and cancel sounds.
    internal void PlayToggleSound(bool on, ExtractionPoint point)
    {
        ResolveToggleSounds();
        var position = AnchorPosition(point);
        var sound = on ? _onSound : _offSound;
        if (sound != null) sound.Play(position, ToggleVolume, ToggleFalloff, 1f, 1f);
        else if (point != null) (on ? point.soundButton : point.soundCancel)?.Play(position, ToggleVolume, 1f, 1f, 1f);
    }

    /// <summary>
    /// Falls back from the anchor to the pad, then to the main camera, then to the world origin.
    /// </summary>
    private Vector3 AnchorPosition(ExtractionPoint point)
    {
        if (point != null && _anchors.TryGetValue(point.GetInstanceID(), out var anchorObject) && anchorObject != null)
            return anchorObject.transform.position;
        if (point != null) return point.transform.position;
        return Camera.main != null ? Camera.main.transform.position : Vector3.zero;
    }

    // Start/end sounds of the zero-gravity drone, read from its item prefab.
    private void ResolveToggleSounds()
    {
        if (_soundsResolved || StatsManager.instance == null) return;
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            var go = item != null ? item.prefab?.Prefab : null;
            var drone = go != null ? go.GetComponentInChildren<ItemDrone>(true) : null;
            if (drone == null || drone.GetComponentInChildren<ItemDroneZeroGravity>(true) == null) continue;
            var sounds = drone.itemDroneSounds;
            if (sounds == null) continue;
            _onSound = sounds.DroneStart;
            _offSound = sounds.DroneEnd;
            _soundsResolved = true;
            return;
        }
    }

    // One anchor per active pad, kept current; anchors of pads no longer active are dropped.
    private void EnsureAnchors()
    {
        bool masterClient = SemiFunc.IsMasterClientOrSingleplayer();
        bool buttonMode = !PluginConfig.VanillaPlus.Value;
        _anchorsWanted.Clear();
        foreach (var pointObject in RoundDirector.instance.extractionPointList)
        {
            var point = ActivePoint(pointObject);
            if (point == null) continue;
            int key = point.GetInstanceID();
            // The master client places anchors in both modes. A client places them only in drone
            // mode, since in button mode the condition fails for clients.
            if (masterClient || !buttonMode)
            {
                _anchorsWanted.Add(key);
                EnsureAnchor(point);
            }
            // Boxes exist only in button mode on the master client, and not after anchor creation
            // has failed. In every other master-client case, any existing box is removed.
            if (masterClient && buttonMode && !_anchorsFailed)
                EnsureBox(point, key);
            else if (masterClient)
                DropBox(key);
        }
        // Removes anchors for pads that were not visited this pass, including pads whose room
        // volume went inactive.
        DropAnchors(_anchorsWanted);
    }

    // One box per pad in button mode, spawned by the master client.
    private void EnsureBox(ExtractionPoint point, int key)
    {
        // A destroyed box still in the map counts as missing and is spawned again.
        if (_boxes.TryGetValue(key, out var box) && box != null) return;
        var boxObject = PadBox.Spawn(point);
        if (boxObject != null) _boxes[key] = boxObject;
    }

    private void DropBox(int key)
    {
        if (!_boxes.TryGetValue(key, out var box)) return;
        PadBox.Despawn(box);
        _boxes.Remove(key);
    }

    // Drops every anchor not in keep (all of them when keep is null); the master client
    // drops its boxes the same way.
    private void DropAnchors(HashSet<int> keep)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
            DropBoxes(keep);
        // Iterates the shared _stale list rather than the dictionary itself, so entries can be
        // removed inside the loop.
        foreach (var key in Unwanted(_anchors, keep))
        {
            if (_anchors[key] != null) Destroy(_anchors[key]);
            _anchors.Remove(key);
        }
    }

    private void DropBoxes(HashSet<int> keep)
    {
        foreach (var key in Unwanted(_boxes, keep))
            DropBox(key);
    }

    /// <summary>
    /// The returned list is the shared _stale list, valid only until the next call to Unwanted or
    /// PruneLeftBehind.
    /// </summary>
    private List<int> Unwanted(Dictionary<int, GameObject> entries, HashSet<int> keep)
    {
        _stale.Clear();
        foreach (var key in entries.Keys)
            if (keep == null || !keep.Contains(key)) _stale.Add(key);
        return _stale;
    }

    /// <summary>
    /// Lets active zero-gravity drones target non-valuables, which makes the anchor a possible
    /// target. The original value is recorded only the first time each drone is seen.
    /// </summary>
    private void EncourageDronesToGrabAnchors()
    {
        foreach (var drone in ItemDrone.activeDrones)
        {
            if (drone == null) continue;
            if (drone.itemActivated && drone.GetComponent<ItemDroneZeroGravity>() != null && !_dronesEncouraged.ContainsKey(drone))
            {
                _dronesEncouraged[drone] = drone.targetNonValuables;
                drone.targetNonValuables = true;
            }
        }
        // Then restores any encouraged drone that is no longer deployed.
        ReleaseDrones(true);
    }

    // Restores each encouraged drone's targeting; with keepDeployed, drones that are
    // still active stay encouraged.
    private void ReleaseDrones(bool keepDeployed)
    {
        // Collects the drones first and removes them after the loop, because the dictionary cannot
        // change while it is being enumerated.
        if (_dronesEncouraged.Count == 0) return;
        _dronesToRelease.Clear();
        foreach (var entry in _dronesEncouraged)
        {
            var drone = entry.Key;
            if (keepDeployed && StillDeployed(drone)) continue;
            _dronesToRelease.Add(drone);
            // A destroyed drone is still dropped from the map; only its restore is skipped.
            if (drone != null)
                drone.targetNonValuables = entry.Value;
        }
        foreach (var drone in _dronesToRelease)
            _dronesEncouraged.Remove(drone);
    }

    private static bool StillDeployed(ItemDrone drone)
    {
        return drone != null && drone.itemActivated && ItemDrone.activeDrones.Contains(drone);
    }

    // An invisible sphere on the pad's platform, on the PhysGrabObject layer; outside
    // button mode it is a grabbable body the drone can hold.
    private void EnsureAnchor(ExtractionPoint point)
    {
        if (_anchorsFailed) return;
        int key = point.GetInstanceID();
        bool buttonMode = !PluginConfig.VanillaPlus.Value;
        // An existing anchor built for the other mode is destroyed and rebuilt, so switching the
        // config takes effect on the next tick.
        if (_anchors.TryGetValue(key, out var existing) && existing != null)
        {
            var anchor = existing.GetComponent<PadAnchor>();
            if (anchor != null && anchor.ButtonMode == buttonMode) return;
            Destroy(existing);
            _anchors.Remove(key);
        }

        try
        {
            var parent = point.platform != null ? point.platform : point.transform;
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "ZeroGravityExtraction_Anchor";
            go.tag = "Phys Grab Object";
            go.layer = LayerMask.NameToLayer("PhysGrabObject");
            // Parenting keeps the anchor moving with the platform, placed at GrabOffset in its
            // local space.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = AnchorSettings.GrabOffset;
            go.transform.localRotation = Quaternion.identity;
            go.GetComponent<Renderer>().enabled = false;
            if (buttonMode)
            {
                // Button mode: no collider and no grab body.
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            }
            else
            {
                // In drone mode these components make the sphere a networked, grabbable body whose
                // PhysGrabObject IsPadPowered compares against a drone's magnet target.
                go.AddComponent<PhotonView>();
                go.AddComponent<Rigidbody>();
                go.AddComponent<PhysGrabObject>();
                go.AddComponent<PhysGrabObjectCollider>();
            }
            var padAnchor = go.AddComponent<PadAnchor>();
            padAnchor.ButtonMode = buttonMode;
            padAnchor.Point = point;
            go.AddComponent<AnchorLock>();
            _anchors[key] = go;
            ZeroGravityExtraction.LogVerbose($"Anchor placed on pad {key} ({(buttonMode ? "button" : "drone")}).");
        }
        catch (Exception ex)
        {
            // After this, no further anchors or boxes are created this level.
            _anchorsFailed = true;
            ZeroGravityExtraction.Logger.LogWarning($"Anchor creation failed: {ex.Message}");
        }
    }

    // Vanilla-plus: sweep a column standing on the platform above the anchor.
    private void FloatColumn(ExtractionPoint point)
    {
        // The sweep is a box 5 wide, 26 tall and 5 deep, centred 13 above the platform under the
        // anchor's x/z offset and turned with the platform. It includes triggers.
        var platform = point.platform != null ? point.platform : point.transform;
        var half = new Vector3(AnchorSettings.ZoneRadius, AnchorSettings.ZoneHeight * 0.5f, AnchorSettings.ZoneRadius);
        var center = platform.TransformPoint(new Vector3(
            AnchorSettings.GrabOffset.x, 0f, AnchorSettings.GrabOffset.z)) + platform.up * (AnchorSettings.ZoneHeight * 0.5f);

        // Set before the sweep, so every target registered by this pad gets this room's ceiling.
        _scanCeiling = RoomTop(point);
        foreach (var hit in Physics.OverlapBox(center, half, platform.rotation, Physics.AllLayers,
                     QueryTriggerInteraction.Collide))
            Consider(hit);
    }

    // Button mode: sweep the pad's room volume, raised so the space above it counts too.
    private void FloatPadVolume(ExtractionPoint point)
    {
        // Each box keeps its collider's bottom and raises its top by 20. The centre moves up by 10
        // and the half-height grows by 10, so the minimum stays at centre minus extents. The
        // ceiling still comes from the room volume's own top.
        _scanCeiling = RoomTop(point);
        foreach (var col in point.roomVolume.GetComponentsInChildren<Collider>())
        {
            var bounds = col.bounds;
            var center = bounds.center + Vector3.up * (AnchorSettings.Headroom * 0.5f);
            var half = bounds.extents + Vector3.up * (AnchorSettings.Headroom * 0.5f);
            foreach (var hit in Physics.OverlapBox(center, half, Quaternion.identity, Physics.AllLayers,
                         QueryTriggerInteraction.Collide))
                Consider(hit);
        }
    }

    // Highest collider top of the pad's room volume: the ceiling held objects stay under.
    private static float RoomTop(ExtractionPoint point)
    {
        // Negative infinity when the room volume has no colliders.
        var top = float.NegativeInfinity;
        foreach (var col in point.roomVolume.GetComponentsInChildren<Collider>())
            top = Mathf.Max(top, col.bounds.max.y);
        return top;
    }

    /// <summary>
    /// True only when an activated zero-gravity drone with battery left and an active magnet is
    /// holding this pad's anchor body. Button-mode anchors have no PhysGrabObject, so they are
    /// never powered.
    /// </summary>
    private bool IsPadPowered(ExtractionPoint point)
    {
        if (!_anchors.TryGetValue(point.GetInstanceID(), out var anchor) || anchor == null) return false;
        var anchorPhys = anchor.GetComponent<PhysGrabObject>();
        if (anchorPhys == null) return false;

        foreach (var drone in ItemDrone.activeDrones)
        {
            if (drone == null || !drone.itemActivated) continue;
            if (drone.GetComponent<ItemDroneZeroGravity>() == null) continue;
            var battery = drone.GetComponent<ItemBattery>();
            if (battery == null || battery.batteryLife <= 0f) continue;
            if (!drone.magnetActive) continue;

            if (drone.magnetTargetPhysGrabObject == anchorPhys)
                return true;
        }

        return false;
    }

    // Players float by their tumble body, enemies by their child body, everything else
    // by its own body, each as the config allows.
    private void Consider(Collider hit)
    {
        // The player check comes first, so a collider under a player never registers as an enemy
        // or item even when that option is off.
        var player = hit.GetComponentInParent<PlayerAvatar>();
        if (player != null)
        {
            if (PluginConfig.FloatPlayers.Value)
                Register(player.GetInstanceID(), ViewIdOf(player.photonView), player.transform.position,
                    player.tumble.physGrabObject, player);
            return;
        }

        var enemy = hit.GetComponentInParent<EnemyParent>();
        if (enemy != null)
        {
            if (PluginConfig.FloatEnemies.Value)
                Register(enemy.GetInstanceID(), ViewIdOf(enemy.photonView), enemy.transform.position,
                    enemy.GetComponentInChildren<PhysGrabObject>(), null);
            return;
        }

        var physObject = hit.GetComponentInParent<PhysGrabObject>();
        // A cosmetic object that is not in the round's list is skipped entirely, whatever the
        // config says.
        if (physObject != null && physObject.TryGetComponent<CosmeticWorldObject>(out var cosmetic)
            && !RoundDirector.instance.cosmeticWorldObjects.Contains(cosmetic))
            return;

        if (physObject != null && PhysObjectAllowed(physObject))
            Register(physObject.GetInstanceID(), ViewIdOf(physObject.photonView), physObject.transform.position,
                physObject, null);
    }

    private static int ViewIdOf(PhotonView view)
    {
        return view != null ? view.ViewID : 0;
    }

    /// <summary>
    /// The first matching category decides: valuable, then cosmetic box, then weapon, then any
    /// other item.
    /// </summary>
    private static bool PhysObjectAllowed(PhysGrabObject physObject)
    {
        if (physObject.GetComponent<ValuableObject>() != null)
            return PluginConfig.FloatValuables.Value;

        if (physObject.GetComponent<CosmeticWorldObject>() != null)
            return PluginConfig.FloatCosmeticBoxes.Value;

        var attrs = physObject.GetComponent<ItemAttributes>();
        if (attrs != null && attrs.item != null && IsWeapon(attrs.item.itemType))
            return PluginConfig.FloatWeapons.Value;

        return PluginConfig.FloatItems.Value;
    }

    private static bool IsWeapon(SemiFunc.itemType type)
    {
        return type == SemiFunc.itemType.gun
            || type == SemiFunc.itemType.melee
            || type == SemiFunc.itemType.medieval_bow
            || type == SemiFunc.itemType.grenade
            || type == SemiFunc.itemType.mine;
    }

    private void Register(int key, int viewId, Vector3 position, PhysGrabObject physObject, PlayerAvatar player)
    {
        // The first registration of a key wins, so an object inside two pads' sweeps keeps the
        // first pad's ceiling.
        if (!_seen.Add(key)) return;
        var colliders = physObject != null ? physObject.GetComponentsInChildren<Collider>() : Array.Empty<Collider>();
        _targets.Add(new FloatTarget(key, viewId, position, physObject, player, _scanCeiling, colliders));
    }

    // Multiplayer: float the targets through a networked staff orb.
    private void NetworkPulse()
    {
        int players = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0;
        // A player count change makes the next send a full pulse.
        if (players != _playerCount)
        {
            _playerCount = players;
            _nextPulse = 0f;
        }

        // An empty sweep clears _pulsed, so targets that return are sent again right away.
        if (_targets.Count == 0) { _pulsed.Clear(); return; }
        // A full pulse sends every target; in between only targets not yet sent go out.
        bool full = Time.time >= _nextPulse;
        _viewIds.Clear();
        _times.Clear();
        foreach (var target in _targets)
            if (target.ViewId != 0 && (full || !_pulsed.Contains(target.Key)))
            {
                _viewIds.Add(target.ViewId);
                _times.Add(AffectTime);
            }
        if (_viewIds.Count > 0)
            FireOrb(_viewIds.ToArray(), _times.ToArray());
        if (full)
        {
            _nextPulse = Time.time + NetworkPulseInterval;
            _pulsed.Clear();
        }
        // Every target is marked sent, including those with no view ID that were never sent.
        foreach (var target in _targets)
            _pulsed.Add(target.Key);
    }

    /// <summary>
    /// The orb is spawned far below the level with its SlowProjectile disabled, used for one RPC to
    /// all clients, and destroyed a second later. If the orb has no area-of-effect view, it is
    /// destroyed immediately.
    /// </summary>
    private void FireOrb(int[] viewIds, float[] times)
    {
        if (string.IsNullOrEmpty(_orbResourcePath)) return;
        var position = new Vector3(0f, -1000f, 0f);
        var orbObject = PhotonNetwork.Instantiate(_orbResourcePath, position, Quaternion.identity);
        if (orbObject == null) return;
        var slow = orbObject.GetComponent<SlowProjectile>();
        if (slow != null) slow.enabled = false;
        var aoe = orbObject.GetComponentInChildren<SemiAreaOfEffect>(true);
        if (aoe == null || aoe.photonView == null)
        {
            PhotonNetwork.Destroy(orbObject);
            return;
        }
        // The affects are created on every client, then the orb is removed.
        aoe.photonView.RPC("CreateAffectsRPC", RpcTarget.All, AffectArgs(viewIds, times, position, Vector3.up));
        StartCoroutine(DestroyOrbLater(orbObject));
    }

    // Arguments matched to the RPC's compiled signature: the first Vector3 is the
    // position, later ones the direction; other arrays are sent empty.
    private static object[] AffectArgs(int[] viewIds, float[] times, Vector3 position, Vector3 direction)
    {
        if (AffectParams == null)
            return new object[] { viewIds, times, position, direction };
        var args = new List<object>();
        bool coordSpent = false, idsSpent = false, timesSpent = false;
        // Example: for (int[], float[], Vector3, Vector3, bool[]) this produces ids, times,
        // position, direction and a bool array of length viewIds.Length. A second int[] or float[]
        // parameter gets a new array of the same length instead.
        foreach (var param in AffectParams)
        {
            var type = param.ParameterType;
            if (type == typeof(Vector3)) { args.Add(coordSpent ? direction : position); coordSpent = true; }
            else if (type == typeof(int[]) && !idsSpent) { args.Add(viewIds); idsSpent = true; }
            else if (type == typeof(float[]) && !timesSpent) { args.Add(times); timesSpent = true; }
            else if (type.IsArray) args.Add(Array.CreateInstance(type.GetElementType(), viewIds.Length));
        }
        return args.ToArray();
    }

    private IEnumerator DestroyOrbLater(GameObject orb)
    {
        yield return new WaitForSeconds(1f);
        if (orb != null) PhotonNetwork.Destroy(orb);
    }

    /// <summary>
    /// An affect that is still alive only has its timer reset, so a target seen every tick keeps
    /// floating without a second affect.
    /// </summary>
    private void ApplyFloat(FloatTarget target)
    {
        if (target.PhysObject == null) return;
        if (_activeAffects.TryGetValue(target.Key, out var existing) && existing != null)
        {
            existing.timer = existing.timerTotal;
            return;
        }

        var affectObject = Instantiate(_affectPrefab, target.Position, Quaternion.identity);
        var affect = affectObject.GetComponent<SemiAffect>();
        // Float straight up from the target's own position.
        affect.direction = Vector3.up;
        affect.positionOfOriginalAreaOfEffect = target.Position;
        // The affect is bound to the target's own physics body for AffectTime seconds.
        affect.SetupSingleplayer(target.PhysObject.transform, target.PhysObject, AffectTime, target.Player);

        foreach (var particles in affect.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            // With no stop action, a stopped particle system neither destroys nor disables its
            // GameObject.
            main.stopAction = ParticleSystemStopAction.None;
        }

        _activeAffects[target.Key] = affect;
    }

    /// <summary>
    /// Destroys affects of targets that were not seen this tick and removes their keys; destroyed
    /// entries are dropped without the Destroy call.
    /// </summary>
    private void PruneLeftBehind()
    {
        if (_activeAffects.Count == 0) return;
        _stale.Clear();
        foreach (var entry in _activeAffects)
        {
            if (!_seen.Contains(entry.Key))
            {
                if (entry.Value != null) Destroy(entry.Value.gameObject);
                _stale.Add(entry.Key);
            }
        }
        foreach (var key in _stale)
            _activeAffects.Remove(key);
    }

    /// <summary>
    /// Returns false without counting an attempt until item data exists. The first staff entry
    /// whose orb resource path loads is adopted; otherwise the first entry whose orb prefab loads
    /// from elsewhere is used. After 5 counted misses it gives up for good.
    /// </summary>
    private bool TryResolveEffect()
    {
        var stats = StatsManager.instance;
        if (stats == null || stats.itemDictionary.Count == 0) return false;

        bool staffSeen = false;
        int skipped = 0;
        Item registered = null;
        GameObject registeredAffect = null;
        string registeredOrb = null;
        foreach (var entry in stats.itemDictionary.Values)
        {
            var prefab = entry != null ? entry.prefab?.Prefab : null;
            var staff = prefab != null ? prefab.GetComponentInChildren<ItemStaffZeroGravity>(true) : null;
            if (staff == null) continue;
            staffSeen = true;

            PrefabRef orbRef = staff.projectilePrefab;
            // Bundle-backed or invalid projectile refs are skipped.
            if (orbRef == null || orbRef.Bundle != null || !orbRef.IsValid()) { skipped++; continue; }
            var orb = orbRef.Prefab;
            var aoe = orb != null ? orb.GetComponentInChildren<SemiAreaOfEffect>(true) : null;
            var affectRef = aoe != null ? aoe.semiAffectPrefab : null;
            var affect = affectRef?.Prefab;
            // Only a staff whose orb's affect carries the zero-gravity component can be adopted.
            if (affect == null || affect.GetComponentInChildren<SemiAffectZeroGravity>(true) == null) continue;

            string orbPath = orbRef.ResourcePath;
            if (Resources.Load(orbPath) != null)
            {
                Adopt(entry, affect, orbPath, skipped, "vanilla");
                return true;
            }
            // Its orb loaded from elsewhere (e.g. a mod's prefab pool): the first such entry is kept
            // as the fallback.
            if (registered == null)
            {
                registered = entry;
                registeredAffect = affect;
                registeredOrb = orbPath;
            }
        }
        if (registered != null)
        {
            Adopt(registered, registeredAffect, registeredOrb, skipped, "registered by another mod, no vanilla staff found");
            return true;
        }

        if (++_resolveAttempts >= 5)
        {
            _resolveFailed = true;
            ZeroGravityExtraction.Logger.LogWarning(
                $"Zero-gravity staff effect not found (scanned {stats.itemDictionary.Count} items, staff present: {staffSeen}, bundle look-alikes skipped: {skipped}); floating disabled.");
        }
        return false;
    }

    /// <summary>
    /// Stores the affect prefab for local floats and the orb path for networked ones; both are used
    /// as long as the service lives.
    /// </summary>
    private void Adopt(Item item, GameObject affectPrefab, string orbPath, int skipped, string how)
    {
        _affectPrefab = affectPrefab;
        _orbResourcePath = orbPath;
        ZeroGravityExtraction.LogInfo($"Resolved zero-gravity effect from '{item.name}' ({how}; bundle look-alikes skipped: {skipped}).");
    }
}
