// Stand-in for the Unity engine: Camera, with real orthographic projection to pixel coordinates (origin bottom-left, Screen size).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> _all = new();

        internal override void EngineAdded() => _all.Add(this);
        internal override void EngineRemoved() => _all.Remove(this);

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get { foreach (var c in _all) if (c.isActiveAndEnabled && c.tag == "MainCamera") return c; return null; }
        }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect => (float)Screen.width / Screen.height;

        // Orthographic only; z is the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3((l.x / (orthographicSize * aspect) + 1f) * 0.5f * Screen.width,
                               (l.y / orthographicSize + 1f) * 0.5f * Screen.height, l.z);
        }
    }
}
