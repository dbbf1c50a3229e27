/*
 * Drives a top-down orbit camera around a ground target from keyboard, mouse and edge scrolling.
 * Public Target, Yaw, Pitch and Distance are goals, while the private underscored copies are the
 * values actually shown; Apply places the transform from those shown values. Each Update either
 * advances a scripted flight started by FlyTo, ignoring input, or reads input into the goals. In
 * the input case it then clamps the target to the bounds and eases the shown values toward the
 * goals. SnapTo sets goals and shown values together and cancels any flight.
 */
using System;
using UnityEngine;

namespace CitySim
{
    public sealed class OrbitCamera : MonoBehaviour
    {
        public Camera Cam;
        public Vector3 Target = new Vector3(768f, 0f, 492f);
        public float Yaw;
        public float Pitch = 52f;
        public float Distance = 1320f;
        public float MinDistance = 60f;
        public float MaxDistance = 2200f;
        /// <summary>
        /// Upper limits of the target's x and z, with Bounds.y limiting world z. MinBounds gives
        /// the lower limits the same way.
        /// </summary>
        public Vector2 Bounds = new Vector2(1536f, 1024f);
        public Vector2 MinBounds = Vector2.zero;
        public bool InputEnabled = true;
        public bool AllowRotate = true;

        /// <summary>
        /// Fraction of half the current view width kept between the target and each bound; zero
        /// disables the inset.
        /// </summary>
        public float EdgeInset;
        public bool EdgeScroll;
        public Func<bool> EdgeBlocked;
        public float EdgeBandPx = 6f;
        public float EdgeBaseShare = 0.25f;
        public float EdgeFastGain = 0.0025f;
        public float EdgeFastMax = 2f;
        public float EdgePushDecaySeconds = 0.3f;

        private const float MouseAxisToPixels = 10f;

        private Vector3 _target;
        private float _yaw, _pitch, _dist;

        /// <summary>
        /// Flight progress from 0 to 1. A value of 1 means no flight is running, which is how
        /// SnapTo cancels one.
        /// </summary>
        private float _t = 1f;
        private float _dur = 1f;
        private Vector3 _from, _toTarget;
        private float _fromDist, _toDist, _toYaw, _fromYaw, _toPitch,
            _fromPitch;
        private const float MaxFlightStep = 0.05f;

        private bool _panning;
        private Vector3 _panAnchor;

        private float _pushX, _pushY;

        private void Start()
        {
            _target = Target;
            _yaw = Yaw;
            _pitch = Pitch;
            _dist = Distance;
            Apply();
        }

        public void SnapTo(Vector3 target, float yaw, float pitch,
            float dist)
        {
            Target = target;
            Yaw = yaw;
            Pitch = pitch;
            Distance = dist;
            _target = target;
            _yaw = yaw;
            _pitch = pitch;
            _dist = dist;
            _t = 1f;
            Apply();
        }

        public void FlyTo(Vector3 target, float yaw, float pitch,
            float dist, float seconds)
        {
            _from = _target;
            _fromDist = _dist;
            _fromYaw = _yaw;
            _fromPitch = _pitch;
            _toTarget = target;
            _toDist = dist;
            _toYaw = yaw;
            _toPitch = pitch;
            _t = 0f;
            _dur = Mathf.Max(MaxFlightStep, seconds);
            // Goals are set to the destination at once, so when the flight ends the easing step
            // finds nothing left to move.
            Target = target;
            Yaw = yaw;
            Pitch = pitch;
            Distance = dist;
        }

        public bool Flying => _t < 1f;

        private void Update()
        {
            if (_t < 1f)
            {
                // Each frame counts at most MaxFlightStep seconds. With a 1 s flight, a 0.3 s
                // hitch advances progress by only 0.05 instead of jumping.
                _t = Mathf.Min(1f, _t +
                    Mathf.Min(Time.unscaledDeltaTime, MaxFlightStep) / _dur);
                // Progress is eased in and out, so speed is continuous
                // (and nearly zero) at both ends.
                float s = _t * _t * (3f - 2f * _t);
                _target = Vector3.Lerp(_from, _toTarget, s);
                _dist = Mathf.Lerp(_fromDist, _toDist, s);
                _yaw = Mathf.LerpAngle(_fromYaw, _toYaw, s);
                _pitch = Mathf.Lerp(_fromPitch, _toPitch, s);
                Apply();
                return;
            }
            if (InputEnabled) HandleInput();
            else _panning = false;
            // Frame-rate independent easing: at 60 fps a is about 0.15, and after 0.1 s about 63%
            // of the gap to the goal is closed.
            float a = 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime);
            _target = Vector3.Lerp(_target, Target, a);
            // While dragging, the shown target follows the goal exactly so the grabbed ground
            // point stays under the cursor.
            if (_panning) _target = Target;
            _yaw = Mathf.LerpAngle(_yaw, Yaw, a);
            _pitch = Mathf.Lerp(_pitch, Pitch, a);
            _dist = Mathf.Lerp(_dist, Distance, a);
            Apply();
        }

        private bool GroundUnderMouse(out Vector3 p)
        {
            p = Vector3.zero;
            if (Cam == null) return false;
            Ray ray = Cam.ScreenPointToRay(Input.mousePosition);
            // Ground is taken as a horizontal plane at the target's height. The raycast fails when
            // the ray runs parallel to it or points away from it.
            var plane = new Plane(Vector3.up, new Vector3(0f, Target.y, 0f));
            if (!plane.Raycast(ray, out float d)) return false;
            p = ray.GetPoint(d);
            return true;
        }

        private void HandleInput()
        {
            float dt = Time.unscaledDeltaTime;
            Vector3 right =
                Quaternion.Euler(0f, Yaw, 0f) * Vector3.right;
            Vector3 fwd =
                Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;
            // Movement speed scales with zoom at 0.9 times Distance per second, so about 1188
            // units/s at the default 1320.
            float spd = Distance * 0.9f * dt;
            Vector3 mv = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) mv += fwd;
            if (Input.GetKey(KeyCode.S)) mv -= fwd;
            if (Input.GetKey(KeyCode.D)) mv += right;
            if (Input.GetKey(KeyCode.A)) mv -= right;
            Target += mv * spd;
            if (AllowRotate && Input.GetKey(KeyCode.Q)) Yaw -= 60f * dt;
            if (AllowRotate && Input.GetKey(KeyCode.E)) Yaw += 60f * dt;
            if (AllowRotate && Input.GetMouseButton(1))
            {
                Yaw += Input.GetAxis("Mouse X") * 3f;
                Pitch = Mathf.Clamp(Pitch - Input.GetAxis("Mouse Y") * 2f,
                    25f, 88f);
            }
            // Hand-drag pan: middle mouse drags the ground under the
            // cursor.
            if (Input.GetMouseButtonDown(2))
            {
                // Dropping any pending ease before taking the anchor keeps the grab point where
                // the camera currently shows it.
                Target = _target;
                _panning = GroundUnderMouse(out _panAnchor);
            }
            if (!Input.GetMouseButton(2)) _panning = false;
            if (_panning)
            {
                // Shifting the goal by the anchor minus the current hit moves the anchored ground
                // point back under the cursor.
                if (GroundUnderMouse(out var now))
                    Target += _panAnchor - now;
            }
            else if (Input.GetMouseButton(0) && Input.GetKey(KeyCode.LeftControl))
            {
                float k = Distance * 0.0022f;
                Target -= (right * Input.GetAxis("Mouse X") +
                    fwd * Input.GetAxis("Mouse Y")) * k * 3f;
            }
            // Zoom is multiplicative: a scroll of 0.1 multiplies Distance by exp(-0.32), about
            // 0.73, before clamping.
            float sc = Input.GetAxis("Mouse ScrollWheel");
            if (Mathf.Abs(sc) > 0.0001f)
                Distance = Mathf.Clamp(
                    Distance * Mathf.Exp(-sc * 3.2f),
                    MinDistance, MaxDistance);
            EdgeScrollStep(right, fwd);
            float ei = 0f;
            // Distance times tan of half the vertical FOV times aspect is half the visible ground
            // width at the target; EdgeInset takes a share of that.
            if (EdgeInset > 0f && Cam != null)
                ei = Distance * Mathf.Tan(
                    Cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * Cam.aspect *
                    EdgeInset;
            // The inset is capped at 45% of each range so the lower clamp limit stays below the
            // upper one.
            float ix = Mathf.Min(ei, (Bounds.x - MinBounds.x) * 0.45f);
            float iz = Mathf.Min(ei, (Bounds.y - MinBounds.y) * 0.45f);
            Target.x = Mathf.Clamp(Target.x, MinBounds.x + ix,
                Bounds.x - ix);
            Target.z = Mathf.Clamp(Target.z, MinBounds.y + iz,
                Bounds.y - iz);
        }

        // Edge scroll: pointer against a window edge while the window
        // has focus. The edge band scales with the screen height, and
        // the speed follows the current view width. Pushing outward
        // builds a speed boost that decays once the push is released.
        private void EdgeScrollStep(Vector3 right, Vector3 fwd)
        {
            float dt = Time.unscaledDeltaTime;
            // Push boosts decay every frame, including while edge scrolling is off or the pointer
            // is away from an edge.
            _pushX *= Mathf.Exp(-dt / Mathf.Max(0.01f, EdgePushDecaySeconds));
            _pushY *= Mathf.Exp(-dt / Mathf.Max(0.01f, EdgePushDecaySeconds));
            if (!EdgeScroll || _panning || Cam == null ||
                !Application.isFocused ||
                (EdgeBlocked != null && EdgeBlocked())) return;
            Vector2 mp = Input.mousePosition;
            float sw = Screen.width, sh = Screen.height;
            // Pointer outside the window: edge scroll stays out of the way.
            if (mp.x < 0f || mp.y < 0f || mp.x > sw || mp.y > sh) return;
            // s converts pixels to a 1080-line reference. On a 2160 px high screen s is 0.5, so
            // the 6 px band becomes 12 px.
            float s = 1080f / Mathf.Max(1f, sh);
            float band = EdgeBandPx / s;
            int sgnX = mp.x <= band ? -1 : (mp.x >= sw - band ? 1 : 0);
            int sgnY = mp.y <= band ? -1 : (mp.y >= sh - band ? 1 : 0);
            // The OS pointer is clamped to the monitor edge, so track
            // its raw displacement to accelerate while pushing outward.
            float rawX = Input.GetAxisRaw("Mouse X") * MouseAxisToPixels;
            float rawY = Input.GetAxisRaw("Mouse Y") * MouseAxisToPixels;
            if (sgnX < 0 && rawX < 0f) _pushX += -rawX * s;
            if (sgnX > 0 && rawX > 0f) _pushX += rawX * s;
            if (sgnY < 0 && rawY < 0f) _pushY += -rawY * s;
            if (sgnY > 0 && rawY > 0f) _pushY += rawY * s;
            if (sgnX == 0 && sgnY == 0) return;
            // World units per full-view width at the current height.
            float unitsPerWidth = 2f * Distance *
                Mathf.Tan(Cam.fieldOfView * 0.5f * Mathf.Deg2Rad) *
                Cam.aspect;
            // Speed in view widths per second is EdgeBaseShare plus the capped boost: 0.25 with no
            // push, 1.25 with a push of 400, and at most 2.25.
            if (sgnX != 0)
                Target += right * (sgnX *
                    (EdgeBaseShare + Mathf.Min(EdgeFastMax, _pushX *
                        EdgeFastGain)) * unitsPerWidth * dt);
            if (sgnY != 0)
                Target += fwd * (sgnY *
                    (EdgeBaseShare + Mathf.Min(EdgeFastMax, _pushY *
                        EdgeFastGain)) * unitsPerWidth * dt);
        }

        private void Apply()
        {
            var rot = Quaternion.Euler(_pitch, _yaw, 0f);
            transform.rotation = rot;
            // The camera sits Distance back from the target along its own forward axis, so it
            // always looks at the target.
            transform.position = _target - rot * Vector3.forward * _dist;
            ShadowFit.Apply(Cam, _dist, _pitch);
        }

        private void OnDestroy()
        {
            ShadowFit.Restore();
        }
    }
}
