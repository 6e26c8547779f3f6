/*
 * Receives the pad-toggle RPC: on the host or in singleplayer it resolves the view ID to an
 * ExtractionPoint and forwards the toggle as "remote", and ignores it otherwise.
 */
using Photon.Pun;
using UnityEngine;

namespace ZeroGravityExtraction.Services;

public class ZeroGravityNet : MonoBehaviour
{
    [PunRPC]
    public void ZGE_TogglePad(int padViewId, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var view = PhotonView.Find(padViewId);
        if (view == null)
        {
            return;
        }
        
        var point = view.GetComponent<ExtractionPoint>();
        if (point != null)
        {
            ZeroGravityPadService.Instance?.TogglePadByPoint(point, "remote");
        }
    }
}
