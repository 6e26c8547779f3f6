/*
 * Tracks one pad's zero-gravity state and, in button mode, flips it when a player death head
 * touches the anchor. Update counts down the cooldown and, only on the host or in singleplayer
 * with NonHostButton set, runs an overlap test whose rising edge calls Toggle. Toggle obeys the
 * cooldown, logs, and asks ZeroGravityPadService to play the matching sound for Point.
 */
using UnityEngine;

namespace ZeroGravityExtraction.Services;

public class PadAnchor : MonoBehaviour
{
    public bool ZeroGravityOn;
    public bool ButtonMode;
    public ExtractionPoint? Point;

    /// <summary>
    /// Toggle sets the timer to this value and ignores calls until Update counts it back to zero,
    /// so a toggle at t = 0 blocks any other until about t = 0.5 s.
    /// </summary>
    private const float ToggleCooldown = 0.5f;
    /// <summary>
    /// Static, so the first Awake builds the layer mask once and every anchor reuses it; the hit
    /// buffer is shared the same way, and hits past 64 are dropped.
    /// </summary>
    private static int _pokeMask;
    private static readonly Collider[] PokeHits = new Collider[64];

    private bool _wasPoked;
    private float _cooldownTimer;

    private void Awake()
    {
        if (_pokeMask == 0)
        {
            _pokeMask = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart");
        }
    }

    private void Update()
    {
        if (_cooldownTimer > 0f)
        {
            _cooldownTimer -= Time.deltaTime;
        }

        if (!ButtonMode)
        {
            // Cleared so that turning button mode back on while a head is already touching still
            // counts as a new poke.
            _wasPoked = false;
            return;
        }

        if (SemiFunc.IsMasterClientOrSingleplayer()
            && Configuration.PluginConfig.NonHostButton.Value)
        {
            PokeCheck();
        }
    }

    internal void Toggle(string source)
    {
        if (_cooldownTimer > 0f)
        {
            return;
        }

        ZeroGravityOn = !ZeroGravityOn;
        _cooldownTimer = ToggleCooldown;
        ZeroGravityExtraction.LogInfo($"Pad zero-gravity toggled {(ZeroGravityOn ? "on" : "off")} ({source}).");

        ZeroGravityPadService.Instance?.PlayToggleSound(ZeroGravityOn, Point);
    }

    private void PokeCheck()
    {
        var poked = SomethingPoking();
        if (poked && !_wasPoked)
        {
            Toggle("head");
        }

        _wasPoked = poked;
    }

    private bool SomethingPoking()
    {
        var radius = AnchorSettings.Size;
        // The capsule axis runs from 1.5 above to 1.5 below the anchor, with a radius of 0.15.
        var top = transform.position + Vector3.up * (AnchorSettings.PokeHeight * 0.5f);
        var bottom = transform.position - Vector3.up * (AnchorSettings.PokeHeight * 0.5f);

        var count = Physics.OverlapCapsuleNonAlloc(
            top, 
            bottom, 
            radius, 
            PokeHits,
            _pokeMask,
            QueryTriggerInteraction.Collide);

        for (var i = 0; i < count; i++)
        {
            var col = PokeHits[i];
            if (col.transform.IsChildOf(transform))
            {
                continue; 
            }

            var rb = col.attachedRigidbody;
            if (rb != null && rb.GetComponentInParent<PlayerDeathHead>() != null)
            {
                return true;
            }
        }

        return false;
    }
}
