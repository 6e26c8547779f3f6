using HarmonyLib;
using ZeroGravityExtraction.Services;

namespace ZeroGravityExtraction.Patches;

// Each level start: the one pad service, kept on the plugin's persistent object, forgets the last
// level; the round director's object gets the pad toggle RPC.
[HarmonyPatch(typeof(RoundDirector), "Start")]
internal static class RoundDirectorStartPatch
{
    private static ZeroGravityPadService? _service;

    [HarmonyPostfix]
    private static void Postfix(RoundDirector __instance)
    {
        _service ??= ZeroGravityExtraction.Instance.gameObject.AddComponent<ZeroGravityPadService>();
        _service.ResetLevelState();
        __instance.gameObject.AddComponent<ZeroGravityNet>();
    }

    internal static void ServiceGone(ZeroGravityPadService service)
    {
        if (ReferenceEquals(_service, service))
        {
            _service = null;
        }
    }
}
