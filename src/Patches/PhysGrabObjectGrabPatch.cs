using HarmonyLib;
using Photon.Pun;
using ZeroGravityExtraction.Services;

namespace ZeroGravityExtraction.Patches;

// Grabbing a pad's button box toggles the pad: on the host directly, from a guest through the host.
[HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStarted))]
internal static class PhysGrabObjectGrabPatch
{
    [HarmonyPostfix]
    private static void Postfix(PhysGrabObject __instance)
    {
        var point = PadBox.PointFor(__instance);
        if (point == null)
        {
            return;
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            ZeroGravityPadService.Instance?.TogglePadByPoint(point, "button");
        }
        else if (point.photonView != null)
        {
            RoundDirector.instance.photonView.RPC(nameof(ZeroGravityNet.ZGE_TogglePad), RpcTarget.MasterClient, point.photonView.ViewID);
        }
    }
}
