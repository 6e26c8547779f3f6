/*
 * Checks each plugin feature end to end through the Host helper. Each test builds a sample level
 * with Level, optionally changing config in the callback first. It then drives frames with
 * Engine.Step or Engine.Run and checks the shared Log, the live objects that All finds, or the
 * Photon room state.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;
using ZeroGravityExtraction.Configuration;
using ZeroGravityExtraction.Services;
using static ZeroGravityExtraction.Tests.Host;

namespace ZeroGravityExtraction.Tests;

// One test for each feature, through the plugin as the host loads it.
public class FeatureTests
{
    [Fact]
    public void LoadWritesDefaultsReadsEditsBackAndFiltersTheLog()
    {
        Assert.Contains("[Info   :ZeroGravityExtraction] Calsatro.ZeroGravityExtraction v1.2.2 loaded.", LoadLog);
        foreach (var line in new[] { "Enabled = true", "VanillaPlus = false", "NonHostButton = true", "FloatPlayers = true",
                     "FloatEnemies = true", "FloatValuables = true", "FloatCosmeticBoxes = true", "FloatWeapons = true",
                     "FloatItems = true", "LoggingLevel = Info" })
            Assert.Contains(line, FirstConfig);

        Level();
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("FloatEnemies = true", "FloatEnemies = false"));
        PluginConfig.Init(new ConfigFile(ConfigPath, true));
        Assert.False(PluginConfig.FloatEnemies.Value);
        // Editing the file on disk and loading it through a fresh ConfigFile proves that edits are
        // read back. Init is then pointed at the plugin's own config again, so that later steps
        // see the plugin's values.
        PluginConfig.Init(ZeroGravityExtraction.Instance.Config);

        // At the default Info level the debug anchor message is filtered out. Verbose lets it
        // through, and Off hides even the toggle line that a press writes.
        Assert.DoesNotContain("Anchor placed", Log);
        Level(() => PluginConfig.LoggingLevel.Value = LoggingLevelEnum.Verbose);
        Assert.Contains("[Debug  :ZeroGravityExtraction] Anchor placed on pad", Log);
        Level(() => PluginConfig.LoggingLevel.Value = LoggingLevelEnum.Off).Press(0);
        Assert.DoesNotContain("toggled", Log);
    }

    [Fact]
    public void LevelStartKeepsOneServiceThatResolvesTheStaffOnce()
    {
        Level();
        var service = ZeroGravityPadService.Instance;
        // A second level start must reuse the same service, and only one may exist.
        Level();
        Assert.Same(service, ZeroGravityPadService.Instance);
        Assert.Same(service, Assert.Single(All<ZeroGravityPadService>()));
        Assert.DoesNotContain("Resolved zero-gravity effect", Log);
        Assert.NotNull(RoundDirector.instance.GetComponent<ZeroGravityNet>());
    }

    [Fact]
    public void ButtonPadsGetAnAnchorAndAnAdoptedFlatBox()
    {
        var level = Level();
        Assert.All(level.pads, pad => Assert.True(Assert.Single(pad.platform.GetComponentsInChildren<PadAnchor>()).ButtonMode));
        var boxes = All<CosmeticWorldObject>();
        Assert.Equal(2, boxes.Length);
        foreach (var box in boxes)
        {
            Assert.DoesNotContain(box, RoundDirector.instance.cosmeticWorldObjects);
            Assert.False(box.tutorialActive);
            Assert.True(box.GetComponent<ValuableDiscoverCustom>().discovered);
            Assert.True(box.physGrabObject.impactDetector.destroyDisable);
            Assert.Equal(new Vector3(1f, 1f, 0.15f), box.transform.localScale);
            // Each box is pinned: lifting its body one unit and stepping one frame leaves it where
            // it was.
            var spot = box.transform.position;
            box.physGrabObject.rb.position += Vector3.up;
            Engine.Step();
            Assert.Equal(spot, box.transform.position);
        }

        // Turning off one pad's room volume must take away that pad's anchor and box within half a
        // second, leaving the other pad's box.
        level.pads[1].roomVolume.SetActive(false);
        Engine.Run(0.5f);
        Assert.Empty(level.pads[1].platform.GetComponentsInChildren<PadAnchor>());
        Assert.Single(All<CosmeticWorldObject>());
    }

    [Fact]
    public void PressingTheButtonTogglesThePadWithTheDroneSounds()
    {
        var level = Level();
        level.Press(0);
        Assert.Contains("Pad zero-gravity toggled on (button).", Log);
        Assert.Contains("[Sound] Drone Zero Gravity Start at (0.00, 1.55, -1.50)", Log);
        Engine.Run(0.5f);
        level.Press(0);
        Assert.Contains("Pad zero-gravity toggled off (button).", Log);
        Assert.Contains("[Sound] Drone Zero Gravity End at (0.00, 1.55, -1.50)", Log);
    }

    [Fact]
    public void DeadHeadOnTheButtonTogglesOnlyWhileNonHostButtonIsOn()
    {
        Level().DropHead(0);
        Engine.Run(1f);
        Assert.Contains("Pad zero-gravity toggled on (head).", Log);

        // With NonHostButton off, the same dropped head must not toggle anything.
        Level(() => PluginConfig.NonHostButton.Value = false).DropHead(0);
        Engine.Run(1f);
        Assert.DoesNotContain("toggled", Log);
    }

    [Fact]
    public void GuestPressGoesToTheHostWhichTogglesThatPad()
    {
        var level = Level(players: 2);
        var pad = level.pads[1].photonView.ViewID;
        // As a guest, the press only sends the pad's view ID by RPC to the master client and
        // toggles nothing locally. The code below then delivers that RPC as host, which does
        // toggle the pad.
        PhotonNetwork.IsMasterClient = false;
        level.Press(1);
        Assert.Contains($"RPC ZGE_TogglePad to MasterClient via view {RoundDirector.instance.photonView.ViewID}: {pad}", Log);
        Assert.DoesNotContain("toggled", Log);

        PhotonNetwork.IsMasterClient = true;
        RoundDirector.instance.photonView.RPC("ZGE_TogglePad", RpcTarget.MasterClient, pad);
        Assert.Contains("Pad zero-gravity toggled on (remote).", Log);
        Assert.True(level.pads[1].platform.GetComponentInChildren<PadAnchor>().ZeroGravityOn);
    }

    [Fact]
    public void ToggledPadFloatsItsRoomWithOneRenewedAffectEach()
    {
        var level = Level();
        PhysGrabObject[] room = { level.player.tumble.physGrabObject, level.enemy, level.valuable, level.weapon, level.item };
        level.Press(0);
        Engine.Run(3f);
        foreach (var body in room)
        {
            // After three seconds each body must carry exactly one SemiAffect, so renewing an
            // affect replaces it rather than adding one.
            Assert.Single(All<SemiAffect>(), a => a.physGrabObject == body);
            Assert.True(body.transform.position.y > 1f);
        }
        Assert.False(SampleLevel.Floating(level.head));

        // Pressing again must clear every affect within 0.6 seconds.
        level.Press(0);
        Engine.Run(0.6f);
        Assert.Empty(All<SemiAffect>());
    }

    [Fact]
    public void HeldDroneOnTheAnchorFloatsTheColumnOverThePad()
    {
        var level = Level(() => PluginConfig.VanillaPlus.Value = true);
        // With VanillaPlus on, no boxes are adopted, and each pad holds a PhysGrabObject instead.
        Assert.Empty(All<CosmeticWorldObject>());
        Assert.All(level.pads, pad => Assert.NotNull(pad.platform.GetComponentInChildren<PhysGrabObject>()));

        level.SwitchOnDrone(0);
        Engine.Run(1.5f);
        // The switched-on drone must lock onto the first pad's object and float the player and the
        // item, but not the valuable.
        Assert.Equal(level.pads[0].platform, level.drone.magnetTargetPhysGrabObject.transform.parent);
        Assert.True(SampleLevel.Floating(level.player.tumble.physGrabObject));
        Assert.True(SampleLevel.Floating(level.item));
        Assert.False(SampleLevel.Floating(level.valuable));

        // Draining the battery to zero must end the float, clearing all affects within two
        // seconds.
        level.drone.GetComponent<ItemBattery>().batteryLife = 0f;
        Engine.Run(2f);
        Assert.Empty(All<SemiAffect>());
    }

    [Fact]
    public void FloatedTargetsStayUnderTheRoomTop()
    {
        var level = Level();
        level.Press(0);
        Engine.Run(8f);
        foreach (var body in new[] { level.enemy, level.valuable, level.weapon, level.item })
            Assert.InRange(body.GetComponent<Collider>().bounds.max.y, 5.5f, 5.951f);
        Assert.True(level.valuable.indestructibleTimer > 0f);
    }

    [Fact]
    public void HostStampsTheRoomAndFloatsThroughTheOrbRpc()
    {
        var level = Level(players: 2);
        // With two players the host marks the room with the zge_host property.
        Assert.True(PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("zge_host"));
        Assert.All(All<CosmeticWorldObject>(), box => Assert.Equal(new Vector3(1f, 1f, 0.15f), box.transform.localScale));
        level.Press(0);
        Engine.Run(0.5f);
        var ids = new[] { level.player.photonView, level.enemy.GetComponentInParent<EnemyParent>().photonView,
            level.valuable.photonView, level.weapon.photonView, level.item.photonView }.Select(v => v.ViewID);
        // Exactly one pulse must carry the view IDs of the player, the enemy's parent, the
        // valuable, the weapon and the item.
        Assert.Equal(ids.ToHashSet(), Assert.Single(Pulses()));
        Assert.True(SampleLevel.Floating(level.valuable));
        Engine.Run(1f);
        // The orb is destroyed through Photon within one more second.
        Assert.Contains("[Photon] Destroy Zero Gravity Orb(Clone)", Log);
    }

    [Fact]
    public void SwitchingOffTearsDownQuietlyAndOnBringsBack()
    {
        var level = Level();
        level.Press(0);
        Engine.Run(1f);
        PluginConfig.Enabled.Value = false;
        Engine.Run(0.5f);
        Assert.Contains("Switched off: anchors and affects torn down.", Log);
        Assert.Empty(All<SemiAffect>());
        Assert.Empty(All<PadAnchor>());
        Assert.Empty(All<CosmeticWorldObject>());
        // After clearing the log, another second of frames must not repeat the switch-off message,
        // so teardown is logged once.
        ClearLog();
        Engine.Run(1f);
        Assert.DoesNotContain("Switched off", Log);

        PluginConfig.Enabled.Value = true;
        Engine.Run(0.5f);
        Assert.Equal(2, All<PadAnchor>().Length);
        Assert.Equal(2, All<CosmeticWorldObject>().Length);

        // With two players, switching off must also empty the room's custom properties.
        Level(players: 2);
        PluginConfig.Enabled.Value = false;
        Engine.Run(0.5f);
        Assert.Empty(PhotonNetwork.CurrentRoom.CustomProperties);
    }
}
