/*
 * Before each camera culls, every binding's proxy is moved to its source's position, turned to
 * face that camera as its mode string picks, and scaled to match the source's world scale;
 * ExecuteAlways makes this run in the editor too.
 */
using System;
using UnityEngine;

[ExecuteAlways]
public class PsmdBillboards : MonoBehaviour
{
    [Serializable]
    public class Binding
    {
        public Transform source;
        public Transform proxy;
        public string mode;
    }

    public Binding[] bindings = Array.Empty<Binding>();

    void OnEnable()
    {
        Camera.onPreCull += BeforeCamera;
    }

    void OnDisable()
    {
        // Unhooking the static event here stops a disabled component from still moving proxies.
        Camera.onPreCull -= BeforeCamera;
    }

    void BeforeCamera(Camera camera)
    {
        if (!camera) return;

        foreach (var binding in bindings)
        {
            if (!binding.source || !binding.proxy) continue;

            // With "Viewpoint" the proxy faces from this object toward the camera; otherwise it
            // faces along the camera's reversed forward.
            Vector3 shootVec = (binding.mode.Contains("Viewpoint")) ?
                camera.transform.position - transform.position :
                -camera.transform.forward;
            Vector3 upVec = (binding.mode.StartsWith("Screen")) ?
                camera.transform.up : transform.up;
            if (binding.mode.StartsWith("YAxial"))
            {
                // Flattening onto the plane normal to up lets "YAxial" proxies turn only around
                // that axis.
                shootVec = Vector3.ProjectOnPlane(shootVec, upVec);
            }

            // Check for zero vectors or 0/0 (= NaN)
            if (shootVec.sqrMagnitude < 1e-10f) continue;
            // LookRotation needs an up vector not parallel to the facing direction.
            if (Vector3.Cross(upVec, shootVec).sqrMagnitude < 1e-10f) continue;

            binding.proxy.SetPositionAndRotation(
                binding.source.position,
                Quaternion.LookRotation(shootVec.normalized, upVec));

            var size = binding.source.lossyScale;
            var parentSize = (binding.proxy.parent) ?
                binding.proxy.parent.lossyScale : Vector3.one;
            // Dividing by the parent's world scale gives the local scale: source 2 under parent 4
            // gives 0.5.
            binding.proxy.localScale = new Vector3(
                SafeDivide(size.x, parentSize.x),
                SafeDivide(size.y, parentSize.y),
                SafeDivide(size.z, parentSize.z));
        }
    }

    static float SafeDivide(float a, float b)
    {
        // A parent axis near zero yields 1 instead of dividing.
        return (Mathf.Abs(b) > 1e-8f) ? (a / b) : 1.0f;
    }
}
