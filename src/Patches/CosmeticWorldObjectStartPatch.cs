using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using ZeroGravityExtraction.Services;

namespace ZeroGravityExtraction.Patches;

// A pad's button box is adopted as it starts; in multiplayer every client also gives it the flat
// scale that PadBox.Spawn sends along.
[HarmonyPatch(typeof(CosmeticWorldObject), "Start")]
internal static class CosmeticWorldObjectStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(CosmeticWorldObject __instance)
    {
        if (SemiFunc.IsMultiplayer()
            && __instance.TryGetComponent<PhotonView>(out var view)
            && view.InstantiationData is [float x, float y, float z, PadBox.Tag, _])
        {
            __instance.transform.localScale = new Vector3(x, y, z);
        }

        PadBox.Adopt(__instance);
    }
}
