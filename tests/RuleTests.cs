/*
 * Runs the plugin in the simulated engine and checks the rules the features rest on: which bodies
 * float, the press cooldown, ceilings, network pulses, the staff effect lookup, drone targeting
 * and pad anchors. Each test starts from Host.Level, which resets every setting and clears the
 * shared log, then presses pads and advances time with Engine.Run or Engine.Step. Asserts read
 * positions, component state and log text, and Host's assembly attribute keeps the tests from
 * running in parallel.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using ZeroGravityExtraction.Configuration;
using ZeroGravityExtraction.Services;
using static ZeroGravityExtraction.Tests.Host;

namespace ZeroGravityExtraction.Tests;

// The rules that the features rest on.
public class RuleTests
{
    [Theory]
    [InlineData(nameof(PluginConfig.FloatPlayers))]
    [InlineData(nameof(PluginConfig.FloatEnemies))]
    [InlineData(nameof(PluginConfig.FloatValuables))]
    [InlineData(nameof(PluginConfig.FloatCosmeticBoxes))]
    [InlineData(nameof(PluginConfig.FloatWeapons))]
    [InlineData(nameof(PluginConfig.FloatItems))]
    public void EachFloatSettingKeepsItsCategoryDownAndUncountedBoxesStaySkipped(string setting)
    {
        // Level first turns every bool setting but VanillaPlus back on, so the one named setting
        // is the only category switched off.
        var level = Level(() => ((ConfigEntry<bool>)typeof(PluginConfig).GetField(setting)!.GetValue(null)!).Value = false);
        // The pad's button carries a CosmeticWorldObject, so it looks like a cosmetic box but must
        // never float.
        var button = All<CosmeticWorldObject>()[0].physGrabObject;
        var counted = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Cosmetic Box Common"), new Vector3(-3.5f, 0f, -1f), Quaternion.identity);
        var bodies = new Dictionary<string, PhysGrabObject>
        {
            [nameof(PluginConfig.FloatPlayers)] = level.player.tumble.physGrabObject,
            [nameof(PluginConfig.FloatEnemies)] = level.enemy,
            [nameof(PluginConfig.FloatValuables)] = level.valuable,
            [nameof(PluginConfig.FloatCosmeticBoxes)] = counted.GetComponent<PhysGrabObject>(),
            [nameof(PluginConfig.FloatWeapons)] = level.weapon,
            [nameof(PluginConfig.FloatItems)] = level.item,
        };
        level.Press(0);
        Engine.Run(1f);
        // A body floats exactly when its category is not the one switched off; with FloatEnemies
        // off, only the enemy stays down.
        foreach (var (category, body) in bodies)
            Assert.Equal(category != setting, SampleLevel.Floating(body));
        Assert.False(SampleLevel.Floating(button));
    }

    [Fact]
    public void PressesWithinTheCooldownAreIgnored()
    {
        var level = Level();
        level.Press(0);
        // 0.4 s is still inside the cooldown, so the second press is dropped and the pad stays on.
        Engine.Run(0.4f);
        level.Press(0);
        Assert.DoesNotContain("toggled off", Log);
        Assert.True(level.pads[0].platform.GetComponentInChildren<PadAnchor>().ZeroGravityOn);
    }

    [Fact]
    public void TargetInTwoPadsKeepsTheFirstPadsCeiling()
    {
        var level = Level();
        // Pad 1 is moved and its volume widened to 10 by 3 by 10 so that it overlaps pad 0's
        // valuable, with a top only 3 units up.
        level.pads[1].transform.position = new Vector3(4f, 0f, 0f);
        var volume = level.pads[1].roomVolume.GetComponent<BoxCollider>();
        volume.size = new Vector3(10f, 3f, 10f);
        volume.center = new Vector3(0f, 1.5f, 0f);
        level.Press(0);
        ZeroGravityPadService.Instance.TogglePadByPoint(level.pads[1], "test");
        Engine.Run(8f);
        // Rising past 5 shows the valuable kept pad 0's higher ceiling after pad 1 claimed it
        // second.
        Assert.True(level.valuable.transform.position.y > 5f);
    }

    [Fact]
    public void CeilingPushesBackReversesUpwardSpeedAndGuardsValuablesInTheBand()
    {
        var level = Level();
        level.Press(0);
        Engine.Run(1f);
        // The weapon starts above the ceiling while still moving up; the valuable sits at rest a
        // little lower, inside the guard band.
        level.weapon.rb.position = new Vector3(-3.5f, 5.8f, 3f);
        level.weapon.rb.linearVelocity = Vector3.up * 2f;
        level.valuable.rb.position = new Vector3(3.5f, 4.8f, 3f);
        level.valuable.rb.linearVelocity = Vector3.zero;
        Engine.Step();
        // One step pulls the weapon back to about 5.44 and turns its 2 up into about 0.55 down.
        Assert.InRange(level.weapon.rb.position.y, 5.43f, 5.45f);
        Assert.InRange(level.weapon.rb.linearVelocity.y, -0.6f, -0.5f);
        Assert.False(level.weapon.indestructibleTimer > 0f);
        Assert.InRange(level.valuable.rb.position.y, 4.8f, 4.85f);
        // Only the valuable in the band gets an indestructible timer; the weapon is pushed back
        // but left unguarded.
        Assert.True(level.valuable.indestructibleTimer > 0f);
    }

    [Fact]
    public void NetworkPulsesSendNewTargetsThenEveryTargetOnTimeOrPlayerCountChange()
    {
        var level = Level(players: 2);
        // Without a PhotonView the item cannot be named in a pulse, so the first pulse carries 4
        // of the 5 floating targets.
        Object.Destroy(level.item.GetComponent<PhotonView>());
        level.Press(0);
        Engine.Run(0.5f);
        var first = Assert.Single(Pulses());
        Assert.Equal(4, first.Count);

        level.head.rb.position = new Vector3(2f, 0f, 2f);
        ClearLog();
        Engine.Run(0.5f);
        // A body that newly enters the zone is sent on its own.
        Assert.Equal(new[] { level.head.photonView.ViewID }, Assert.Single(Pulses()));

        PhotonNetwork.CurrentRoom.PlayerCount = 3;
        ClearLog();
        Engine.Run(0.5f);
        // A change in player count resends every target: the first 4 plus the head.
        Assert.Equal(5, Assert.Single(Pulses()).Count);

        ClearLog();
        Engine.Run(1.9f);
        // No timed resend comes within 1.9 s, but a full one comes within the next 1.5 s.
        Assert.Empty(Pulses());
        Engine.Run(1.5f);
        Assert.Equal(5, Assert.Single(Pulses()).Count);
    }

    [Fact]
    public void EffectResolveGivesUpAfterFiveMissesAndFallsBackToAPooledOrb()
    {
        Level();
        Object.Destroy(ZeroGravityPadService.Instance);
        Engine.LoadLevel();
        var level = SampleLevel.Build();
        // With the staff removed from the item dictionary, each lookup of the effect misses.
        StatsManager.instance.itemDictionary.Remove("Item Staff Zero Gravity");
        Engine.Run(2.3f);
        // At 2.3 s too few lookups have missed; by 2.8 s the fifth miss logs the warning.
        Assert.DoesNotContain("effect not found", Log);
        Engine.Run(0.5f);
        Assert.Contains("[Warning:ZeroGravityExtraction] Zero-gravity staff effect not found (scanned 3 items, staff present: False", Log);

        level.Press(0);
        Engine.Run(1f);
        // Without an effect, a press creates no SemiAffect.
        Assert.Empty(All<SemiAffect>());
        Object.Destroy(ZeroGravityPadService.Instance);

        // An orb that only a mod's prefab pool holds is adopted, and the host's floats ride it.
        const string orbPath = "Prefabs/Zero Gravity Orb";
        PhotonNetwork.CurrentRoom = new Room { PlayerCount = 2 };
        Engine.LoadLevel();
        level = SampleLevel.Build();
        var orb = Resources.Load<GameObject>(orbPath);
        PhotonNetwork.PrefabPool[orbPath] = orb;
        // The orb is kept only in Photon's prefab pool and is unregistered from Resources, so the
        // lookup can find it only there.
        Resources.Register(orbPath, null);
        Engine.Run(1f);
        level.Press(0);
        Engine.Run(1f);
        PhotonNetwork.PrefabPool.Clear();
        // Puts the orb back in the shared Resources registry that other tests load it from.
        Resources.Register(orbPath, orb);
        Object.Destroy(ZeroGravityPadService.Instance);
        Engine.Step();
        Assert.Contains("(registered by another mod, no vanilla staff found;", Log);
        Assert.NotEmpty(Pulses());
    }

    [Fact]
    public void DronesGetTheirOwnTargetingBackWhenPutAwayOrOnModeChange()
    {
        var level = Level(() => PluginConfig.VanillaPlus.Value = true);
        level.SwitchOnDrone(0);
        Engine.Run(0.5f);
        Assert.True(level.drone.targetNonValuables);
        // Putting the drone away hands its targeting back to the drone.
        level.drone.itemActivated = false;
        Engine.Run(0.5f);
        Assert.False(level.drone.targetNonValuables);

        level.drone.itemActivated = true;
        Engine.Run(0.5f);
        // Leaving VanillaPlus while the drone is active clears its targeting the same way.
        PluginConfig.VanillaPlus.Value = false;
        Engine.Run(0.5f);
        Assert.False(level.drone.targetNonValuables);
    }

    [Fact]
    public void ModeChangeRebuildsTheAnchors()
    {
        var level = Level();
        var button = level.pads[0].platform.GetComponentInChildren<PadAnchor>();
        PluginConfig.VanillaPlus.Value = true;
        Engine.Run(0.5f);
        var drone = level.pads[0].platform.GetComponentInChildren<PadAnchor>();
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null would not
        // see.
        Assert.True(button == null);
        Assert.False(drone.ButtonMode);
        Assert.NotNull(drone.GetComponent<PhysGrabObject>());
        Assert.Empty(All<CosmeticWorldObject>());
    }

    [Fact]
    public void GuestsPlaceDroneAnchorsOnlyWhileTheRoomIsStamped()
    {
        // A guest that is not master places no anchors until the host stamps the room.
        Level(() => PluginConfig.VanillaPlus.Value = true, players: 2, master: false);
        Assert.Empty(All<PadAnchor>());
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "zge_host", "1" } });
        Engine.Run(0.5f);
        // One anchor per pad while zge_host is set.
        Assert.Equal(2, All<PadAnchor>().Length);
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "zge_host", null! } });
        Engine.Run(0.5f);
        Assert.Empty(All<PadAnchor>());

        PluginConfig.VanillaPlus.Value = false;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "zge_host", "1" } });
        Engine.Run(0.5f);
        // The stamp places no anchors while VanillaPlus is off.
        Assert.Empty(All<PadAnchor>());
    }
}
