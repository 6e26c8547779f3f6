/*
 * Holds an anchor object rigidly in place under its parent: every physics step and again after
 * each frame's updates, it freezes any Rigidbody and resets local position, rotation and scale
 * from AnchorSettings.
 */
using UnityEngine;

namespace ZeroGravityExtraction.Services;

public class AnchorLock : MonoBehaviour
{
    private Rigidbody? _rb;

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        Pin();
    }

    private void LateUpdate()
    {
        Pin();
    }

    private void Pin()
    {
        if (_rb != null)
        {
            _rb.isKinematic = true;
            _rb.constraints = RigidbodyConstraints.FreezeAll;
        }

        transform.localPosition = AnchorSettings.GrabOffset;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one * AnchorSettings.Size;
    }
}
