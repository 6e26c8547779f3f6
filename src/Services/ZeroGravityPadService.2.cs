using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using ZeroGravityExtraction.Configuration;
using ZeroGravityExtraction.Patches;

namespace ZeroGravityExtraction.Services;

/// <summary>
/// Drives the extraction pads. With Vanilla+ on, a powered zero-gravity drone latched onto the
/// pad's anchor is the switch and floats a column above the pad. Otherwise the pad's own button
/// toggles floating over the pad's room volume.
///
/// What floats is decided on the master client (or in singleplayer). In multiplayer the float is
/// delivered by a network orb whose affects reach every client. It is re-pulsed while targets
/// stay in range, so late joiners catch up.
/// </summary>
public class ZeroGravityPadService : MonoBehaviour
{
	private const float AffectTime = 1.5f;
	private const float TickInterval = 0.5f;
	internal static ZeroGravityPadService? Instance;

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

	private const string RoomKey = "zge_host";

	private void OnEnable()
	{
		Instance = this;
		StartCoroutine(Loop());
	}

	private void OnDestroy()
	{
		if (Instance == this) Instance = null;
		RoundDirectorStartPatch.ServiceGone(this);
	}

	private System.Collections.IEnumerator Loop()
	{
		var wait = new WaitForSeconds(TickInterval);
		while (true)
		{
			yield return wait;
			Tick();
		}
	}

	private const float NetworkPulseInterval = 2.5f;

	// New targets get an orb at once; every target is pulsed again once the interval passes
	// or the player count changes.
	private float _nextPulse;
	private int _playerCount;

	private void Tick()
	{
		if (!PluginConfig.Enabled.Value)
		{
			SwitchOff();
			return;
		}
		if (RoundDirector.instance == null || !SemiFunc.RunIsLevel()) return;

		var host = SemiFunc.IsMasterClientOrSingleplayer();
		if (host) StampRoom(true);

		// Guests only place anchors once the host's room stamp shows that it runs the mod.
		if (host || RoomStamped())
			EnsureAnchors();
		else
			DropAnchors(null);
		if (!host) return;
		if (_resolveFailed) return;
		if (_affectPrefab == null && !TryResolveEffect()) return;

		_targets.Clear();
		_seen.Clear();
		if (PluginConfig.VanillaPlus.Value)
			CollectDroneZoneTargets();
		else
		{
			CollectButtonToggledTargets();
			ReleaseDrones(keepDeployed: false);
		}

		if (SemiFunc.IsMultiplayer())
		{
			NetworkPulse();
		}
		else
		{
			foreach (var target in _targets) ApplyFloat(target);
			PruneLeftBehind();
		}
	}

	// Tears down affects, anchors, boxes and drone overrides; the host also clears its room stamp.
	private void SwitchOff()
	{
		if (SemiFunc.IsMasterClientOrSingleplayer()) StampRoom(false);
		if (_activeAffects.Count == 0 && _anchors.Count == 0 && _boxes.Count == 0 && _dronesEncouraged.Count == 0) return;
		_seen.Clear();
		PruneLeftBehind();
		DropAnchors(null);
		ReleaseDrones(keepDeployed: false);
		_pulsed.Clear();
		ZeroGravityExtraction.LogInfo("Switched off: anchors and affects torn down.");
	}

	private static void StampRoom(bool present)
	{
		if (!SemiFunc.IsMultiplayer()) return;
		var room = PhotonNetwork.CurrentRoom;
		if (room == null || room.CustomProperties.ContainsKey(RoomKey) == present) return;
		room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { RoomKey, present ? "1.2.2" : null } });
		ZeroGravityExtraction.LogVerbose(present ? "Room stamped: host runs the mod." : "Room stamp cleared.");
	}

	private static bool RoomStamped()
	{
		var room = PhotonNetwork.CurrentRoom;
		return room != null && room.CustomProperties.ContainsKey(RoomKey);
	}

	private void CollectDroneZoneTargets()
	{
		foreach (var pointObject in RoundDirector.instance.extractionPointList)
		{
			var point = ActivePoint(pointObject);
			if (point != null && IsPadPowered(point)) FloatColumn(point);
		}
		EncourageDronesToGrabAnchors();
	}

	private void CollectButtonToggledTargets()
	{
		foreach (var pointObject in RoundDirector.instance.extractionPointList)
		{
			var point = ActivePoint(pointObject);
			if (point != null && _anchors.TryGetValue(point.GetInstanceID(), out var anchor) && anchor != null)
			{
				var pad = anchor.GetComponent<PadAnchor>();
				if (pad != null && pad.ZeroGravityOn) FloatPadVolume(point);
			}
		}
	}

	private static ExtractionPoint? ActivePoint(GameObject pointObject)
	{
		if (pointObject == null) return null;
		var point = pointObject.GetComponent<ExtractionPoint>();
		return point != null && point.roomVolume != null && point.roomVolume.activeInHierarchy ? point : null;
	}

	internal void TogglePadByPoint(ExtractionPoint point, string source)
	{
		if (!_anchors.TryGetValue(point.GetInstanceID(), out var anchor) || anchor == null) return;
		var pad = anchor.GetComponent<PadAnchor>();
		if (pad != null) pad.Toggle(source);
	}

	// Toggle clips: the zero-gravity drone's start/end sounds, played at the anchor.
	private Sound? _onSound;
	private Sound? _offSound;
	private bool _soundsResolved;
	private const float ToggleVolume = 1f;
	private const float ToggleFalloff = 3f;

	internal void PlayToggleSound(bool on, ExtractionPoint point)
	{
		ResolveToggleSounds();
		var position = AnchorPosition(point);
		var sound = on ? _onSound : _offSound;
		if (sound != null)
		{
			sound.Play(position, ToggleVolume, ToggleFalloff);
		}
		else if (point != null)
		{
			// Fallback: the extraction point's own button and cancel sounds.
			var fallback = on ? point.soundButton : point.soundCancel;
			fallback?.Play(position);
		}
	}

	private Vector3 AnchorPosition(ExtractionPoint point)
	{
		if (point != null && _anchors.TryGetValue(point.GetInstanceID(), out var anchor) && anchor != null)
			return anchor.transform.position;
		if (point != null) return point.transform.position;
		return Camera.main != null ? Camera.main.transform.position : Vector3.zero;
	}

	private void ResolveToggleSounds()
	{
		if (_soundsResolved || StatsManager.instance == null) return;
		foreach (var item in StatsManager.instance.itemDictionary.Values)
		{
			var gun = item != null ? item.prefab?.Prefab : null;
			var drone = gun != null ? gun.GetComponentInChildren<ItemDrone>(true) : null;
			if (drone == null || drone.GetComponentInChildren<ItemDroneZeroGravity>(true) == null) continue;
			var sounds = drone.itemDroneSounds;
			if (sounds == null) continue;
			_onSound = sounds.DroneStart;
			_offSound = sounds.DroneEnd;
			_soundsResolved = true;
			return;
		}
	}

	private void EnsureAnchors()
	{
		var host = SemiFunc.IsMasterClientOrSingleplayer();
		var buttonMode = !PluginConfig.VanillaPlus.Value;
		_anchorsWanted.Clear();
		foreach (var pointObject in RoundDirector.instance.extractionPointList)
		{
			var point = ActivePoint(pointObject);
			if (point == null) continue;
			var key = point.GetInstanceID();
			if (host || !buttonMode)
			{
				_anchorsWanted.Add(key);
				EnsureAnchor(point);
			}
			if (host && buttonMode && !_anchorsFailed)
				EnsureBox(point, key);
			else if (host)
				DropBox(key);
		}
		DropAnchors(_anchorsWanted);
	}

	private void EnsureBox(ExtractionPoint point, int key)
	{
		if (_boxes.TryGetValue(key, out var box) && box != null) return;
		var spawned = PadBox.Spawn(point);
		if (spawned != null) _boxes[key] = spawned;
	}

	private void DropBox(int key)
	{
		if (!_boxes.TryGetValue(key, out var box)) return;
		PadBox.Despawn(box);
		_boxes.Remove(key);
	}

	// keep == null removes every anchor (and, on the host, every box).
	private void DropAnchors(HashSet<int>? keep)
	{
		if (SemiFunc.IsMasterClientOrSingleplayer()) DropBoxes(keep);
		foreach (var key in Unwanted(_anchors, keep))
		{
			if (_anchors[key] != null) Destroy(_anchors[key]);
			_anchors.Remove(key);
		}
	}

	private void DropBoxes(HashSet<int>? keep)
	{
		foreach (var key in Unwanted(_boxes, keep)) DropBox(key);
	}

	private readonly List<int> _stale = new();

	// Over a snapshot: drop paths mutate the dictionary themselves.
	private List<int> Unwanted(Dictionary<int, GameObject> entries, HashSet<int>? keep)
	{
		_stale.Clear();
		foreach (var key in entries.Keys)
			if (keep == null || !keep.Contains(key)) _stale.Add(key);
		return _stale;
	}

	// In vanilla+ active zero-gravity drones may target non-valuables, so they can latch onto
	// the anchor; their original setting is remembered and restored on release.
	private readonly Dictionary<ItemDrone, bool> _dronesEncouraged = new();

	private void EncourageDronesToGrabAnchors()
	{
		foreach (var drone in ItemDrone.activeDrones)
		{
			if (drone == null || !drone.itemActivated) continue;
			if (drone.GetComponent<ItemDroneZeroGravity>() == null) continue;
			if (_dronesEncouraged.ContainsKey(drone)) continue;
			_dronesEncouraged[drone] = drone.targetNonValuables;
			drone.targetNonValuables = true;
		}
		ReleaseDrones(keepDeployed: true);
	}

	// keepDeployed: drones that are still active keep their override.
	private readonly List<ItemDrone> _dronesToRelease = new();

	private void ReleaseDrones(bool keepDeployed)
	{
		if (_dronesEncouraged.Count == 0) return;
		_dronesToRelease.Clear();
		foreach (var kv in _dronesEncouraged)
		{
			var node = kv.Key;
			if (keepDeployed && StillDeployed(node)) continue;
			_dronesToRelease.Add(node);
			if (node != null) node.targetNonValuables = kv.Value;
		}
		foreach (var node in _dronesToRelease) _dronesEncouraged.Remove(node);
	}

	private static bool StillDeployed(ItemDrone drone)
	{
		return drone != null && drone.itemActivated && ItemDrone.activeDrones.Contains(drone);
	}

	// Anchor = invisible primitive on the platform (fallback: the point itself). In button mode it
	// has no collider; otherwise it is a grabbable physics object that drones can latch onto.
	private void EnsureAnchor(ExtractionPoint point)
	{
		if (_anchorsFailed) return;
		var key = point.GetInstanceID();
		var buttonMode = !PluginConfig.VanillaPlus.Value;
		if (_anchors.TryGetValue(key, out var existing) && existing != null)
		{
			var pad = existing.GetComponent<PadAnchor>();
			if (pad != null && pad.ButtonMode == buttonMode) return;
			Destroy(existing);
			_anchors.Remove(key);
		}

		try
		{
			var parent = point.platform != null ? point.platform : point.transform;
			var anchor = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			anchor.name = "ZeroGravityExtraction_Anchor";
			anchor.tag = "Phys Grab Object"; // drone and physics queries key on the real valuable tag
			anchor.layer = LayerMask.NameToLayer("PhysGrabObject");
			anchor.transform.SetParent(parent, false);
			anchor.transform.localPosition = AnchorSettings.GrabOffset;
			anchor.transform.localRotation = Quaternion.identity;
			anchor.GetComponent<Renderer>().enabled = false;
			if (buttonMode)
			{
				Destroy(anchor.GetComponent<Collider>());
			}
			else
			{
				anchor.AddComponent<PhotonView>(); // RPC receiver in multiplayer (inert in singleplayer)
				anchor.AddComponent<Rigidbody>();
				anchor.AddComponent<PhysGrabObject>();
				anchor.AddComponent<PhysGrabObjectCollider>();
			}

			var pad = anchor.AddComponent<PadAnchor>();
			pad.ButtonMode = buttonMode;
			pad.Point = point;
			anchor.AddComponent<AnchorLock>();

			_anchors[key] = anchor;
			ZeroGravityExtraction.LogVerbose($"Anchor placed on pad {key} ({(buttonMode ? "button" : "drone")}).");
		}
		catch (System.Exception exc)
		{
			_anchorsFailed = true;
			ZeroGravityExtraction.Logger.LogWarning($"Anchor creation failed: {exc.Message}");
		}
	}

	// Box-shaped column above the anchor.
	private void FloatColumn(ExtractionPoint point)
	{
		var platform = point.platform != null ? point.platform : point.transform;
		const float height = 26f;
		var center = platform.TransformPoint(new Vector3(AnchorSettings.GrabOffset.x, 0f, AnchorSettings.GrabOffset.z)) + platform.up * (height * 0.5f);
		var half = new Vector3(2.5f, height * 0.5f, 2.5f);
		foreach (var hit in Physics.OverlapBox(center, half, platform.rotation, ~0, QueryTriggerInteraction.Collide))
			Consider(hit);
	}

	// Powered = an active zero-gravity drone with battery left has its magnet on the anchor.
	private bool IsPadPowered(ExtractionPoint point)
	{
		if (!_anchors.TryGetValue(point.GetInstanceID(), out var anchor) || anchor == null) return false;
		var anchorObject = anchor.GetComponent<PhysGrabObject>();
		if (anchorObject == null) return false;
		foreach (var drone in ItemDrone.activeDrones)
		{
			if (drone == null || !drone.itemActivated) continue;
			if (drone.GetComponent<ItemDroneZeroGravity>() == null) continue;
			var battery = drone.GetComponent<ItemBattery>();
			if (battery == null || battery.batteryLife <= 0f) continue;
			if (drone.magnetActive && drone.magnetTargetPhysGrabObject == anchorObject) return true;
		}
		return false;
	}

	// The pad's room volume, extended 10 units upward.
	private void FloatPadVolume(ExtractionPoint point)
	{
		foreach (var col in point.roomVolume.GetComponentsInChildren<Collider>())
		{
			var bounds = col.bounds;
			var center = bounds.center + Vector3.up * 10f;
			var extents = bounds.extents + Vector3.up * 10f;
			foreach (var hit in Physics.OverlapBox(center, extents, Quaternion.identity, ~0, QueryTriggerInteraction.Collide))
				Consider(hit);
		}
	}

	private void Consider(Collider hit)
	{
		var player = hit.GetComponentInParent<PlayerAvatar>();
		if (player != null)
		{
			if (PluginConfig.FloatPlayers.Value)
				Register(player.GetInstanceID(), ViewIdOf(player.photonView), player.transform.position, player.tumble.physGrabObject, player);
			return;
		}
		var enemy = hit.GetComponentInParent<EnemyParent>();
		if (enemy != null)
		{
			if (PluginConfig.FloatEnemies.Value)
				Register(enemy.GetInstanceID(), ViewIdOf(enemy.photonView), enemy.transform.position, enemy.GetComponentInChildren<PhysGrabObject>(), null);
			return;
		}
		var physObject = hit.GetComponentInParent<PhysGrabObject>();
		if (physObject != null && physObject.TryGetComponent<CosmeticWorldObject>(out var cosmetic) && !RoundDirector.instance.cosmeticWorldObjects.Contains(cosmetic))
			return;
		if (physObject != null && PhysObjectAllowed(physObject))
			Register(physObject.GetInstanceID(), ViewIdOf(physObject.photonView), physObject.transform.position, physObject, null);
	}

	private static int ViewIdOf(PhotonView view) => view != null ? view.ViewID : 0;

	private readonly HashSet<int> _seen = new();
	private readonly List<FloatTarget> _targets = new();

	private readonly struct FloatTarget
	{
		public readonly int Key;
		public readonly int ViewId;
		public readonly Vector3 Position;
		public readonly PhysGrabObject? PhysObject;
		public readonly PlayerAvatar? Player;
		public FloatTarget(int key, int viewId, Vector3 position, PhysGrabObject? physObject, PlayerAvatar? player)
		{
			Key = key;
			ViewId = viewId;
			Position = position;
			PhysObject = physObject;
			Player = player;
		}
	}

	private static bool PhysObjectAllowed(PhysGrabObject physObject)
	{
		if (physObject.GetComponent<ValuableObject>() != null) return PluginConfig.FloatValuables.Value;
		var attributes = physObject.GetComponent<ItemAttributes>();
		if (attributes != null && attributes.item != null && IsWeapon(attributes.item.itemType))
			return PluginConfig.FloatWeapons.Value;
		return PluginConfig.FloatItems.Value;
	}

	private static bool IsWeapon(SemiFunc.itemType type)
		=> type == SemiFunc.itemType.gun
		|| type == SemiFunc.itemType.melee
		|| type == SemiFunc.itemType.magnet
		|| type == SemiFunc.itemType.grenade
		|| type == SemiFunc.itemType.mine;

	private void Register(int key, int viewId, Vector3 position, PhysGrabObject? physObject, PlayerAvatar? player)
	{
		if (!_seen.Add(key)) return; // a body as child collider or parent match
		_targets.Add(new FloatTarget(key, viewId, position, physObject, player));
	}

	private readonly HashSet<int> _pulsed = new();
	private readonly List<int> _viewIds = new();
	private readonly List<float> _times = new();

	// Targets not yet pulsed get an orb right away; on a repeat tick every target is pulsed again.
	private void NetworkPulse()
	{
		// A changed player count (someone joined or left) forces a full pulse.
		var playerCount = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0;
		if (playerCount != _playerCount)
		{
			_playerCount = playerCount;
			_nextPulse = 0f;
		}
		if (_targets.Count == 0)
		{
			_pulsed.Clear();
			return;
		}
		var repeat = Time.time >= _nextPulse;
		_viewIds.Clear();
		_times.Clear();
		foreach (var target in _targets)
		{
			if (target.ViewId == 0) continue; // no network view to address
			if (!repeat && _pulsed.Contains(target.Key)) continue;
			_viewIds.Add(target.ViewId);
			_times.Add(AffectTime);
		}
		if (_viewIds.Count > 0) FireOrb(_viewIds.ToArray(), _times.ToArray());
		if (repeat)
		{
			_nextPulse = Time.time + NetworkPulseInterval;
			_pulsed.Clear();
		}
		foreach (var target in _targets) _pulsed.Add(target.Key);
	}

	// A short-lived network orb, spawned off-map, delivers the affects to everyone.
	// CreateAffectsRPC's parameter order may differ between game versions, so the arguments
	// follow the reflected order rather than a fixed layout.
	private static readonly ParameterInfo[]? AffectParams = typeof(SemiAreaOfEffect)
		.GetMethod("CreateAffectsRPC", System.Reflection.BindingFlags.Instance
			| System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
		?.GetParameters();

	private static object[] AffectArgs(int[] viewIds, float[] times, Vector3 position, Vector3 direction)
	{
		if (AffectParams == null) return new object[] { viewIds, times, position, direction };
		var args = new List<object>();
		bool triedIds = false, triedTimes = false, usedVector = false;
		foreach (var param in AffectParams)
		{
			var type = param.ParameterType;
			if (type == typeof(Vector3)) { args.Add(usedVector ? direction : position); usedVector = true; }
			else if (type == typeof(int[]) && !triedIds) { args.Add(viewIds); triedIds = true; }
			else if (type == typeof(float[]) && !triedTimes) { args.Add(times); triedTimes = true; }
			else if (type.IsArray) args.Add(System.Array.CreateInstance(type.GetElementType(), viewIds.Length));
		}
		return args.ToArray();
	}

	private void FireOrb(int[] viewIds, float[] times)
	{
		if (string.IsNullOrEmpty(_orbResourcePath)) return;
		var position = new Vector3(0f, -1000f, 0f);
		var orb = PhotonNetwork.Instantiate(_orbResourcePath, position, Quaternion.identity);
		if (orb == null) return;
		var projectile = orb.GetComponent<SlowProjectile>();
		if (projectile != null) projectile.enabled = false; // net-orb: instant affect, no travel

		var area = orb.GetComponentInChildren<SemiAreaOfEffect>(true);
		if (area == null || area.photonView == null)
		{
			PhotonNetwork.Destroy(orb);
			return;
		}
		area.photonView.RPC("CreateAffectsRPC", RpcTarget.All, AffectArgs(viewIds, times, position, Vector3.up));
		StartCoroutine(DestroyOrbLater(orb));
	}

	private System.Collections.IEnumerator DestroyOrbLater(GameObject orb)
	{
		yield return new WaitForSeconds(1f);
		if (orb != null) PhotonNetwork.Destroy(orb);
	}

	private void ApplyFloat(FloatTarget target)
	{
		if (target.PhysObject == null) return;
		if (_activeAffects.TryGetValue(target.Key, out var existing) && existing != null)
		{
			existing.timer = existing.timerTotal;
			return;
		}
		var affect = Instantiate(_affectPrefab!, target.Position, Quaternion.identity).GetComponent<SemiAffect>();
		affect.direction = Vector3.up; // float straight up
		affect.positionOfOriginalAreaOfEffect = target.Position;
		affect.SetupSingleplayer(target.PhysObject.transform, target.PhysObject, AffectTime, target.Player);
		foreach (var particle in affect.GetComponentsInChildren<ParticleSystem>(true))
		{
			var main = particle.main;
			main.stopAction = ParticleSystemStopAction.None;
		}
		_activeAffects[target.Key] = affect;
	}

	private void PruneLeftBehind()
	{
		if (_activeAffects.Count == 0) return;
		_stale.Clear();
		foreach (var kv in _activeAffects)
		{
			if (_seen.Contains(kv.Key)) continue;
			if (kv.Value != null) Destroy(kv.Value.gameObject);
			_stale.Add(kv.Key);
		}
		foreach (var key in _stale) _activeAffects.Remove(key);
	}

	// Finds the zero-gravity staff's orb and affect prefabs. Staffs whose projectile is missing,
	// invalid or bundle-owned are skipped. The first one that loads from Resources is adopted;
	// otherwise the first that loads as a GameObject. Gives up after five failed attempts.
	private bool TryResolveEffect()
	{
		var stats = StatsManager.instance;
		if (stats == null || stats.itemDictionary.Count == 0) return false;

		bool foundStaff = false;
		int owned = 0;
		Item? vanilla = null;
		GameObject? vanillaAffect = null;
		string? vanillaOrb = null;

		foreach (var item in stats.itemDictionary.Values)
		{
			var prefab = item != null ? item.prefab?.Prefab : null;
			var gun = prefab != null ? prefab.GetComponentInChildren<ItemStaffZeroGravity>(true) : null;
			if (gun == null) continue;
			foundStaff = true;

			var projectileRef = gun.projectilePrefab;
			if (projectileRef == null || projectileRef.Bundle != null || !projectileRef.IsValid())
			{
				owned++;
				continue;
			}
			var projectile = projectileRef.Prefab;
			var area = projectile != null ? projectile.GetComponentInChildren<SemiAreaOfEffect>(true) : null;
			var affect = area?.semiAffectPrefab?.Prefab;
			if (affect == null || affect.GetComponentInChildren<SemiAffectZeroGravity>(true) == null) continue;

			var orbPath = projectileRef.ResourcePath;
			if (Resources.Load(orbPath) != null)
			{
				Adopt(item!, affect, orbPath, owned, "vanilla");
				return true;
			}
			if (vanilla == null && Resources.Load<GameObject>(orbPath) != null)
			{
				vanilla = item;
				vanillaAffect = affect;
				vanillaOrb = orbPath;
			}
		}

		if (vanilla != null)
		{
			Adopt(vanilla, vanillaAffect!, vanillaOrb!, owned, "registered by another mod, no vanilla staff found");
			return true;
		}

		if (++_resolveAttempts >= 5)
		{
			_resolveFailed = true;
			ZeroGravityExtraction.Logger.LogWarning($"Zero-gravity staff effect not found (scanned {stats.itemDictionary.Count} items, staff present: {foundStaff}, bundle look-alikes skipped: {owned}); floating disabled.");
		}
		return false;
	}

	private void Adopt(Item item, GameObject affectPrefab, string orbPath, int skipped, string how)
	{
		_affectPrefab = affectPrefab;
		_orbResourcePath = orbPath;
		ZeroGravityExtraction.LogInfo($"Resolved zero-gravity effect from '{item!.name}' ({how}; bundle look-alikes skipped: {skipped}).");
	}

	private GameObject? _affectPrefab;
	private string? _orbResourcePath;
	private bool _resolveFailed;
	private int _resolveAttempts;
	private bool _anchorsFailed;
	private readonly Dictionary<int, GameObject> _anchors = new();
	private readonly Dictionary<int, GameObject> _boxes = new();
	private readonly HashSet<int> _anchorsWanted = new();
	private readonly Dictionary<int, SemiAffect> _activeAffects = new();
}
