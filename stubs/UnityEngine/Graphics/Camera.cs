// A stand-in for the Unity engine's API (not the engine): a camera's projection maths is real (perspective or
// orthographic, looking along the transform's forward axis, the engine's viewport and screen conventions); rendering
// settings are kept as set and nothing is drawn. The frustum planes of GeometryUtility come from the same maths.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        RenderTexture _target;
        float _aspect = -1f;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192157f, 0.301961f, 0.47451f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool allowMSAA { get; set; } = true;

        public RenderTexture targetTexture
        {
            get { return _target; }
            set { _target = value; if (value != null) value.Drawer = this; }
        }

        // The target's size: the render texture's, else the screen's.
        public int pixelHeight { get { return _target != null ? _target.height : Screen.height; } }
        internal int pixelWidth { get { return _target != null ? _target.width : Screen.width; } }

        // Width over height of the target until set; ResetAspect goes back to following the target.
        public float aspect
        {
            get { return _aspect > 0f ? _aspect : (float)pixelWidth / System.Math.Max(1, pixelHeight); }
            set { _aspect = value; }
        }

        public void ResetAspect() { _aspect = -1f; }

        // One render by hand (the camera may be disabled): its target then reads back as its background.
        public void Render() { if (_target != null) _target.Fill(backgroundColor); }

        // The first enabled camera, on an active object, tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var c in FindAll<Camera>(false))
                    if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        // x and y in 0..1 across the view, z the depth in world units in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = ToView(position);
            float hx, hy;
            Half(out hx, out hy);
            float w = orthographic ? 1f : v.z;
            return new Vector3(0.5f + 0.5f * v.x / (hx * w), 0.5f + 0.5f * v.y / (hy * w), v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        }

        // From the near plane through the screen point: away from the eye in perspective, along forward in orthographic.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = 2f * pos.x / pixelWidth - 1f, ny = 2f * pos.y / pixelHeight - 1f;
            float hx, hy;
            Half(out hx, out hy);
            Transform t = transform;
            Vector3 right = t.rotation * Vector3.right, up = t.rotation * Vector3.up, fwd = t.rotation * Vector3.forward;
            if (orthographic)
                return new Ray(t.position + right * (nx * hx) + up * (ny * hy) + fwd * nearClipPlane, fwd);
            Vector3 dir = right * (nx * hx) + up * (ny * hy) + fwd;
            return new Ray(t.position + dir * nearClipPlane, dir.normalized);
        }

        // The six planes (left, right, bottom, top, near, far) facing into the view volume.
        internal Plane[] FrustumPlanes()
        {
            float hx, hy;
            Half(out hx, out hy);
            Transform t = transform;
            Vector3 pos = t.position;
            Vector3 right = t.rotation * Vector3.right, up = t.rotation * Vector3.up, fwd = t.rotation * Vector3.forward;
            var planes = new Plane[6];
            if (orthographic)
            {
                planes[0] = new Plane(right, pos - right * hx);
                planes[1] = new Plane(-right, pos + right * hx);
                planes[2] = new Plane(up, pos - up * hy);
                planes[3] = new Plane(-up, pos + up * hy);
            }
            else
            {
                planes[0] = new Plane((right + fwd * hx).normalized, pos);
                planes[1] = new Plane((-right + fwd * hx).normalized, pos);
                planes[2] = new Plane((up + fwd * hy).normalized, pos);
                planes[3] = new Plane((-up + fwd * hy).normalized, pos);
            }
            planes[4] = new Plane(fwd, pos + fwd * nearClipPlane);
            planes[5] = new Plane(-fwd, pos + fwd * farClipPlane);
            return planes;
        }

        // A world point in the camera's axes: x right, y up, z forward (the transform's scale is ignored).
        Vector3 ToView(Vector3 p)
        {
            Transform t = transform;
            Vector3 d = p - t.position;
            Quaternion r = t.rotation;
            return new Vector3(Vector3.Dot(d, r * Vector3.right), Vector3.Dot(d, r * Vector3.up), Vector3.Dot(d, r * Vector3.forward));
        }

        // Half the view's width and height: at unit depth in perspective, in world units in orthographic.
        void Half(out float hx, out float hy)
        {
            hy = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            hx = hy * aspect;
        }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            return camera.FrustumPlanes();
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null || planes.Length != 6) throw new System.ArgumentException("Planes array must be of length 6.", nameof(planes));
            camera.FrustumPlanes().CopyTo(planes, 0);
        }

        // False only when the box lies wholly behind one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 lo = bounds.min, hi = bounds.max;
            foreach (var p in planes)
            {
                bool inside = false;
                for (int i = 0; i < 8 && !inside; i++)
                    inside = p.GetDistanceToPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)) >= 0f;
                if (!inside) return false;
            }
            return true;
        }
    }
}
