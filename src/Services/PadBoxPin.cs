/*
 * Keeps an adopted box fixed at the pose it had when Pin was called. Every physics step it renews
 * the box's kinematic and indestructible overrides, and it writes back the Rigidbody and transform
 * whenever they drift.
 */
using UnityEngine;

namespace ZeroGravityExtraction.Services;

internal class PadBoxPin : MonoBehaviour
{
    private PhysGrabObject _grab = null!; 
    private Vector3 _position;
    private Quaternion _rotation;

    public void Pin(PhysGrabObject grab)        
    {
        _grab = grab;
        _position = transform.position;
        _rotation = transform.rotation;
        grab.impactDetector.destroyDisable = true;
    }

    private void FixedUpdate()
    {
        _grab.OverrideKinematic(0.2f);      
        _grab.OverrideIndestructible(0.2f);   
        if (transform.position == _position && transform.rotation == _rotation)
        {
            return;
        }

        _grab.rb.position = _position;
        _grab.rb.rotation = _rotation;
        transform.SetPositionAndRotation(_position, _rotation);
    }

}
