/*
 * Shared tuning constants: Size sets the anchor's scale, the poke capsule's radius and the box's
 * depth, and GrabOffset is the anchor's local position under its parent.
 */
using UnityEngine;

namespace ZeroGravityExtraction.Services;

internal static class AnchorSettings
{
    public const float Size = 0.15f;            
    public const float PokeHeight = 3f;         
    public const float ZoneRadius = 2.5f;       
    public const float Headroom = 20f;          
    public const float ZoneHeight = 26f;        
    public static readonly Vector3 GrabOffset = new(0f, 1.55f, -1.5f);
}
