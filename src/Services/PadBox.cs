/*
 * Spawns, identifies and tracks the cosmetic box placed on each extraction pad. Spawn copies the
 * first Common cosmetic prefab, either locally in singleplayer or as a Photon room object tagged
 * with Tag and the pad's view ID. Adopt later recognises the box by that record or tag, removes it
 * from the round's cosmetic list, marks it discovered, maps its PhysGrabObject to the pad and, on
 * the host, pins it. PointFor reads that map, Despawn removes one entry, and Forget clears both
 * maps.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace ZeroGravityExtraction.Services;

internal static class PadBox
{
    internal const string Tag = "Calsatro.ZeroGravityExtraction";
    private static readonly Vector3 Scale = new(1f, 1f, AnchorSettings.Size);
    private static readonly Vector3 Spot = new(AnchorSettings.GrabOffset.x, 0.8f, -1.35f);
    private static readonly Vector3 BodyOffset = new(0f, 0f, 0.4f);
    private static readonly Quaternion Facing = Quaternion.Euler(0f, 180f, 0f);
    private static readonly Dictionary<GameObject, ExtractionPoint> SoloSpawns = new();
    private static readonly Dictionary<PhysGrabObject, ExtractionPoint> Boxes = new();

    public static GameObject? Spawn(ExtractionPoint point)
    {
        var source = CommonBox();
        if (source == null)
        {
            return null;
        }

        var anchor = point.platform != null ? point.platform : point.transform;
        var rotation = anchor.rotation * Facing;
        // BodyOffset (0, 0, 0.4) scaled by Scale becomes (0, 0, 0.06), so the box sits 0.06 back
        // along its flipped forward axis from Spot in the anchor's space.
        var position = anchor.TransformPoint(Spot) - rotation * Vector3.Scale(BodyOffset, Scale);

        if (!SemiFunc.IsMultiplayer())
        {
            var go = UnityEngine.Object.Instantiate(source.Prefab, position, rotation);
            go.transform.localScale = Scale;
            // Records the pad so Adopt can match this object, since a local instance carries no
            // instantiation data.
            SoloSpawns[go] = point;
            return go;
        }

        var vid = point.photonView != null ? point.photonView.ViewID : 0;
        return PhotonNetwork.InstantiateRoomObject(
            source.ResourcePath,
            position,
            rotation,
            0,
            new object[] { Scale.x, Scale.y, Scale.z, Tag, vid });
    }

    public static void Despawn(GameObject? box)
    {
        if (box == null)
        {
            return;
        }

        if (box.TryGetComponent<PhysGrabObject>(out var physGrabObject))
        {
            Boxes.Remove(physGrabObject);
        }

        if (SemiFunc.IsMultiplayer())
        {
            PhotonNetwork.Destroy(box);
        }
        else
        {
            UnityEngine.Object.Destroy(box);
        }
    }

    public static void Forget()
    {
        SoloSpawns.Clear();
        Boxes.Clear();
    }

    public static void Adopt(CosmeticWorldObject box)
    {
        ExtractionPoint? point;
        if (SoloSpawns.TryGetValue(box.gameObject, out point))
        {
            SoloSpawns.Remove(box.gameObject);
        }
        else if (!IsTagged(box.GetComponent<PhotonView>(), out point))
        {
            return; 
        }

        RoundDirector.instance.cosmeticWorldObjects.Remove(box);
        box.tutorialActive = false;

        if (box.TryGetComponent<ValuableDiscoverCustom>(out var discover))
        {
            discover.customMap.Clear();
            discover.discovered = true;
        }

        // Keyed by the grab object so PointFor can answer for a grabbed box; Despawn and Forget
        // remove these entries.
        Boxes[box.physGrabObject] = point;

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            box.gameObject.AddComponent<PadBoxPin>().Pin(box.physGrabObject);
        }
    }

    public static ExtractionPoint? PointFor(PhysGrabObject grab)
    {
        return grab != null && Boxes.TryGetValue(grab, out var point) ? point : null;
    }

    private static bool IsTagged(PhotonView? view, out ExtractionPoint? point)
    {
        point = null;
        var data = view != null ? view.InstantiationData : null;
        if (data is not { Length: 5 } || data[3] is not string mod || mod != Tag)
        {
            return false;
        }

        // A tagged box is still adopted when the ID is missing or resolves to nothing, which
        // leaves its mapped point null.
        if (data[4] is int vid)
        {
            var pv = PhotonView.Find(vid);
            if (pv != null)
            {
                point = pv.GetComponent<ExtractionPoint>();
            }
        }

        return true;
    }

    private static PrefabRef? CommonBox()
    {
        if (ValuableDirector.instance == null)
        {
            return null;
        }

        // Returns the first Common setup in list order, or null when there is none.
        foreach (var setup in ValuableDirector.instance.cosmeticWorldObjectSetups)
        {
            if (setup.rarity == SemiFunc.Rarity.Common)
            {
                return setup.prefab;
            }
        }

        return null;
    }
}
