using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Object = UnityEngine.Object;

namespace WeaponSling {
    /// <summary>
    /// A strap held by two hardware points (swivels) riding the gun. While the
    /// gun is free it hangs loose; once worn it grows spring joints to your rig
    /// and straightens to a taut carry. Grabbing the strap ties the gun to the
    /// hand that holds it.
    /// </summary>
    internal class Sling {
        /// <summary>
        /// Rope points; 23 segments. Point 0 sits on the front hardware and N-1 on the rear.
        /// </summary>
        public const int N = 24;
        public const int ShoulderIdx = 10;   // the strap runs over the shoulder from here
        public const int BackIdx = 17;       // from here it hangs down the back

        // Rest lengths for a worn gun. It fits snugly against the gun: the front
        // end rests ON the shoulder (the shoulder point is also a hard anchor),
        // and the rear end just clears the back.
        private const float FrontHang  = 0.50f;
        private const float FrontHeld  = 1.15f;
        private const float BackLength = 0.60f;
        private const float RearLength = 0.36f;
        private const float LooseSlack = 1.15f;

        /// <summary>
        /// Share of the velocity kept each step, and constraint passes per step.
        /// </summary>
        private const float Damping = 0.985f;
        private const int Iterations = 12;

        // The spring joints pull the gun toward your rig. They ramp up over a
        // moment once the gun has been released, so the gun glides to your back
        // instead of snapping there.
        private const float SpringStart = 300f;
        private const float SpringFull  = 2500f;
        private const float SpringRamp  = 0.6f;
        private const float Damper      = 80f;

        // Joints to the hand that holds the strap.
        private const float HandSpring = 3000f;
        private const float HandDamper = 100f;

        // Joint connectedMassScale for the rig and for the hand.
        private const float ChestMassScale = 6f;
        private const float HandMassScale  = 1.5f;

        private const int VertsPerPoint = 8;

        public readonly Gun Gun;
        public readonly InteractableHost Host;
        public readonly Rigidbody Rb;
        public readonly int Id;
        public readonly Renderer GunRenderer;

        public float LastDistance;
        public float PendingDt;
        public int Errors;

        public SlingState State { get; private set; }
        public bool Worn { get; private set; }
        public float Length { get; private set; }

        /// <summary>The hand currently holding the carry strap, or null.</summary>
        public Hand StrapHand => _strapHand;

        /// <summary>Which shoulder the gun is worn on.</summary>
        private bool _supportLeft = true;

        /// <summary>Slowly eased rest length of the front (sight) segment: a
        /// hanging sling has slack and ends waist-ish, a worn one pulls its
        /// swivel right into the shoulder.</summary>
        private float _frontLength = FrontHang;

        private readonly Vector3[] _p = new Vector3[N];
        private readonly Vector3[] _prev = new Vector3[N];
        private readonly Vector3[] _old = new Vector3[N];
        private readonly float[] _invMass = new float[N];
        private readonly float[] _rest = new float[N - 1];

        private readonly Transform _rbT;
        private readonly Vector3 _frontLocal;
        private readonly Vector3 _rearLocal;
        private readonly Vector3 _sideLocal;
        private readonly Vector3 _downLocal;
        private readonly Vector3 _muzzleLocal;
        private readonly Vector3 _stockLocal;
        private readonly float _looseLength;
        private readonly int _layer;

        /// <summary>
        /// NegativeInfinity means no floor below the strap.
        /// </summary>
        private float _floorY = float.NegativeInfinity;
        private bool _floorChecked;
        private float _wornBlend;
        private bool _visible = true;
        private bool _ropeReady;
        private Vector3 _lastFront;
        private int _floorFrame;
        // How long the whole rope has been motionless. A sling that has come
        // to rest stops being simulated and rebuilt.
        private float _still;
        /// <summary>
        /// -1 means no drag is saved.
        /// </summary>
        private float _savedDrag = -1f;

        // Look: colours, strap width, and the hardware/buckle textures.
        private StrapLook _look;

        private GameObject _strapGo;
        private Mesh _mesh;
        private MeshRenderer _strapRenderer;
        private Il2CppStructArray<Vector3> _verts, _normals;
        private Il2CppStructArray<Vector2> _uvs;
        private Hardware _frontHw, _rearHw;
        private GameObject _buckle;

        private ConfigurableJoint _frontJoint, _rearJoint;
        private Rigidbody _frontTarget, _rearTarget;
        private bool _frontToShoulder, _rearToBack;
        private float _jointSince;
        private int _jointBreaks;
        private float _savedAngularDrag;
        private int _ignorePasses;

        private readonly List<Collider> _gunColliders = new List<Collider>();
        private readonly List<KeyValuePair<Collider, Collider>> _ignored = new List<KeyValuePair<Collider, Collider>>();

        private bool _restorePending;
        private float _restoreDeadline;

        private Hand _strapHand;
        private int _grabIdx;

        private Sling(Gun gun, int id, Rigidbody rb, Renderer renderer,
                      Vector3 frontWorld, Vector3 rearWorld, Vector3 sideWorld, Vector3 downWorld,
                      Vector3 muzzleWorld, Vector3 stockWorld, StrapStyle style) {
            Gun = gun;
            Host = gun.host;
            Rb = rb;
            Id = id;
            GunRenderer = renderer;
            _rbT = rb.transform;
            // Stored in the rigidbody's local space so the points follow the gun as it moves.
            _frontLocal = _rbT.InverseTransformPoint(frontWorld);
            _rearLocal = _rbT.InverseTransformPoint(rearWorld);
            _sideLocal = _rbT.InverseTransformDirection(sideWorld);
            _downLocal = _rbT.InverseTransformDirection(downWorld);
            _muzzleLocal = _rbT.InverseTransformPoint(muzzleWorld);
            _stockLocal = _rbT.InverseTransformPoint(stockWorld);
            // Loose strap length: 1.15× the distance between the swivels, at least 0.15 m. A 0.40
            // m spacing gives 0.46 m.
            _looseLength = Mathf.Max(Vector3.Distance(frontWorld, rearWorld) * LooseSlack, 0.15f);
            _layer = renderer != null ? renderer.gameObject.layer : gun.gameObject.layer;
            // Colliders that belong to the gun itself, so the strap never
            // registers hits against its own hardware.
            foreach (var c in gun.GetComponentsInChildren<Collider>(true)) {
                // Triggers are left out.
                if (c != null && !c.isTrigger) _gunColliders.Add(c);
            }
            _look = StrapLooks.Get(style, renderer);
            CreateStrapObject();
            _frontHw = new Hardware(_rbT, _frontLocal, _sideLocal, _downLocal, _layer, renderer, _look.Width);
            _rearHw = new Hardware(_rbT, _rearLocal, _sideLocal, _downLocal, _layer, renderer, _look.Width);
        }

        public static Sling TryCreate(Gun gun, int id, StrapStyle style, float minLength, out string reason) {
            reason = null;
            InteractableHost host = gun.host;
            if (host == null) { reason = "no interactable host"; return null; }
            Rigidbody rb = host.Rb;
            if (rb == null) { reason = "no rigidbody"; return null; }

            SlingPoints pts;
            if (!GunShape.Measure(gun, rb, minLength, out pts, out reason)) return null;
            return new Sling(gun, id, rb, pts.Renderer, pts.Front, pts.Rear, pts.Side, pts.Down, pts.Muzzle, pts.Butt, style) { Length = pts.Length };
        }

        /// <summary>False once the gun or its rig has been destroyed.</summary>
        public bool Alive {
            get {
                // Any exception while checking counts as destroyed.
                try { return Gun != null && Rb != null && _rbT != null; }
                catch (Exception) { return false; }
            }
        }

        public void SetWorn(bool worn) {
            Worn = worn;
        }

        /// <summary>Worn over the named shoulder.</summary>
        public void SetWorn(bool worn, bool supportLeft) {
            Worn = worn;
            _supportLeft = supportLeft;
        }

        public void GrabStrap(Hand hand, int index) {
            _strapHand = hand;
            _grabIdx = index;
        }

        public void ReleaseStrap() {
            _strapHand = null;
        }

        // -- per-frame drive ------------------------------------------------

        /// <summary>Runs the connection joints.</summary>
        public void Tick(Body body, Hand left, Hand right, List<Collider> playerColliders,
                         float now, bool autoSling) {
            if (!Gun.gameObject.activeInHierarchy) {
                _strapHand = null;
                if (State != SlingState.Loose) SetState(SlingState.Loose, body, playerColliders, now);
                SetVisible(false);
                return;
            }
            SetVisible(true);

            bool held = Host != null && Host.IsAttached;
            bool kin = Rb.isKinematic;
            // A strap grab ends when the gun turns kinematic or the grabbing hand picks something
            // up.
            if (_strapHand != null && (kin || _strapHand.HasAttachedObject())) _strapHand = null;
            if (_strapHand == null) _strapHand = null;

            SlingState want;
            if (held) want = SlingState.Held;
            else if (_strapHand != null) want = SlingState.StrapInHand;
            else if (!kin && Worn && autoSling && body.Valid && body.ChestRb != null &&
                     (State == SlingState.Held || State == SlingState.Hanging || State == SlingState.StrapInHand)) {
                want = SlingState.Hanging;
            } else want = SlingState.Loose;

            if (want != State) SetState(want, body, playerColliders, now);

            if (State == SlingState.Held) UpdateSupportSide(left, right);
            if (State == SlingState.Hanging || State == SlingState.StrapInHand) MaintainJoints(body, playerColliders, now);
            if (_restorePending) TryRestoreCollisions(body, now);
        }

        private void SetState(SlingState target, Body body, List<Collider> playerColliders, float now) {
            // Joints are always torn down first and rebuilt for the new state.
            DestroyJoints();
            State = target;
            _still = 0f;

            switch (target) {
                case SlingState.Hanging:
                    ConnectToBody(body, now);
                    IgnoreBody(playerColliders);
                    ApplyDrag();
                    break;
                case SlingState.StrapInHand:
                    ConnectToHand(body, now);
                    IgnoreBody(playerColliders);
                    ApplyDrag();
                    break;
                case SlingState.Held:
                    RestoreDrag();
                    break;
                default:
                    RestoreDrag();
                    // Leaving the body restores collisions later, in TryRestoreCollisions: once
                    // the gun is 0.7× body scale from the chest, or after 3 s.
                    if (_ignored.Count > 0) {
                        _restorePending = true;
                        _restoreDeadline = now + 3f;
                    }
                    break;
            }
        }

        /// <summary>
        /// Follows the hand that is holding the trigger grip: the strap goes on
        /// the shoulder opposite to it.
        /// </summary>
        private void UpdateSupportSide(Hand left, Hand right) {
            Grip grip = Gun.triggerGrip;
            if (grip == null) return;
            Vector3 gp = grip.transform.position;

            // A hand counts when it holds this gun and its palm is within 12 cm of the trigger
            // grip.
            bool l = HoldsThis(left)  && (Palm(left) - gp).sqrMagnitude < 0.12f * 0.12f;
            bool r = HoldsThis(right) && (Palm(right) - gp).sqrMagnitude < 0.12f * 0.12f;
            bool want = _supportLeft;
            // Only the right hand on the trigger grip puts the strap on the left shoulder, and the
            // reverse. Both or neither keeps the current side.
            if (r && !l) want = true;
            else if (l && !r) want = false;

            if (want != _supportLeft) {
                _supportLeft = want;
                // A switch of shoulder cuts the worn blend back to at most 0.4, so the strap eases
                // over to the new side.
                _wornBlend = Mathf.Min(_wornBlend, 0.4f);
            }
        }

        private bool HoldsThis(Hand hand) {
            if (hand == null || Host == null) return false;
            int count = Host.HandCount();
            for (int i = 0; i < count; i++) {
                Hand h = Host.GetHand(i);
                if (h != null && h == hand) return true;
            }
            return false;
        }

        // -- attachment -----------------------------------------------------

        private static float BodyScale(Body body) {
            return body.Valid ? body.Scale : 1f;
        }

        /// <summary>
        /// The rest length of each segment, based on how the gun is worn.
        /// </summary>
        private void UpdateRestLengths(Body body, float dt, Vector3 frontEnd) {
            float s = BodyScale(body);
            float hangLen = FrontHang;
            if (State == SlingState.Held && body.Valid) {
                // End the front segment right AT the shoulder, so the strap runs
                // snugly down over your shoulder instead of sagging below it.
                hangLen = Mathf.Clamp(Vector3.Distance(frontEnd, body.Shoulder(_supportLeft)) / s * 1.05f + 0.03f,
                                      FrontHang, FrontHeld);
            }
            // With no worn blend the length snaps; otherwise it eases at 2.5 m per second.
            if (_wornBlend <= 0f) _frontLength = hangLen;
            else _frontLength = Mathf.MoveTowards(_frontLength, hangLen, dt * 2.5f);
            // A loose strap shares its length evenly over all 23 segments. Worn, points 0–10 take
            // the front length over 10 segments, 10–17 the back length over 7, and 17–23 the rear
            // length over 6. Example at scale 1: 0.60 / 7 ≈ 0.086 m per back segment.
            float loose = _looseLength / (N - 1);
            float front = Mathf.Lerp(loose, _frontLength * s / ShoulderIdx, _wornBlend);
            float back = Mathf.Lerp(loose, BackLength * s / (BackIdx - ShoulderIdx), _wornBlend);
            float hang = Mathf.Lerp(loose, RearLength * s / (N - 1 - BackIdx), _wornBlend);
            for (int i = 0; i < N - 1; i++) _rest[i] = i < ShoulderIdx ? front : (i < BackIdx ? back : hang);
        }

        /// <summary>Connector on the gun, target on the player's rig: the strap hangs on the physics.</summary>
        private void ConnectToBody(Body body, float now) {
            Rigidbody chest = body.ChestRb;
            if (chest == null) return;
            Transform ct = chest.transform;
            float s = BodyScale(body);
            // Limits at scale 1: the front pulls the swivel to within 0.475 m of the shoulder, the
            // rear to within 0.198 m of the rear hang point.
            _frontJoint = MakeJoint(_frontLocal, chest, ct.InverseTransformPoint(body.Shoulder(_supportLeft)), FrontHang * s * 0.95f,
                SpringStart, Damper, ChestMassScale);
            _rearJoint = MakeJoint(_rearLocal, chest, ct.InverseTransformPoint(body.RearHang(_supportLeft)), RearLength * s * 0.55f,
                SpringStart, Damper, ChestMassScale);
            _frontTarget = chest;
            _rearTarget = chest;
            _frontToShoulder = true;
            _rearToBack = true;
            _jointSince = now;
            _ignorePasses = 0;
        }

        /// <summary>A worn strap pulls from the shoulder/back and your hand tugs on its end. A loose strap hangs from the hand by both ends.</summary>
        private void ConnectToHand(Body body, float now) {
            Hand hand = _strapHand;
            Rigidbody handRb = hand != null ? hand.rb : null;
            if (handRb == null) return;
            Vector3 handAnchor = handRb.transform.InverseTransformPoint(Palm(hand));
            Rigidbody chest = body.Valid ? body.ChestRb : null;
            float s = BodyScale(body);
            _frontToShoulder = false;
            _rearToBack = false;

            // A hand at or before the shoulder point holds the front piece. The front joint goes
            // to the hand, with length grabIdx front segments; grabbing point 6 with 0.05 m
            // segments gives 0.3 × 0.95 = 0.285 m.
            if (Worn && chest != null && _grabIdx <= ShoulderIdx) {
                float wlen = _grabIdx * _rest[0];
                _frontJoint = MakeJoint(_frontLocal, handRb, handAnchor, wlen * 0.95f,
                    HandSpring, HandDamper, HandMassScale);
                _rearJoint = MakeJoint(_rearLocal, chest, chest.transform.InverseTransformPoint(body.RearHang(_supportLeft)), RearLength * s * 0.55f,
                    SpringFull, Damper, ChestMassScale);
                _frontTarget = handRb;
                _rearTarget = chest;
                _rearToBack = true;
            } else if (Worn && chest != null) {
                // A hand past the shoulder point holds the rear piece, whose length counts back
                // from the rear end.
                float wlen = (N - 1 - _grabIdx) * _rest[N - 2];
                _frontJoint = MakeJoint(_frontLocal, chest, chest.transform.InverseTransformPoint(body.Shoulder(_supportLeft)), FrontHang * s * 0.95f,
                    SpringFull, Damper, ChestMassScale);
                _rearJoint = MakeJoint(_rearLocal, handRb, handAnchor, wlen * 0.95f,
                    HandSpring, HandDamper, HandMassScale);
                _frontTarget = chest;
                _rearTarget = handRb;
                _frontToShoulder = true;
            } else {
                // A loose strap hangs the gun from the hand by both swivels. Each length is that
                // swivel's share of the loose strap, at least 3 cm.
                float pinLen = _looseLength / (N - 1);
                _frontJoint = MakeJoint(_frontLocal, handRb, handAnchor, Mathf.Max(_grabIdx * pinLen, 0.03f),
                    HandSpring, HandDamper, HandMassScale);
                _rearJoint = MakeJoint(_rearLocal, handRb, handAnchor, Mathf.Max((N - 1 - _grabIdx) * pinLen, 0.03f),
                    HandSpring, HandDamper, HandMassScale);
                _frontTarget = handRb;
                _rearTarget = handRb;
            }
            _jointSince = now;
            _ignorePasses = 0;
        }

        private ConfigurableJoint MakeJoint(Vector3 anchor, Rigidbody connected, Vector3 connectedAnchor,
                                            float limit, float spring, float damper, float connectedMassScale) {
            ConfigurableJoint j = Rb.gameObject.AddComponent<ConfigurableJoint>();
            // Off, so the connected anchor stays exactly the computed point and is not rebuilt
            // from the current pose.
            j.autoConfigureConnectedAnchor = false;
            j.connectedBody = connected;
            j.anchor = anchor;
            j.connectedAnchor = connectedAnchor;
            // Limited linear and free angular motion make the joint act like a rope of length
            // limit. The spring makes that limit soft.
            j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Limited;
            j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Free;
            SoftJointLimit lim = j.linearLimit;
            lim.limit = Mathf.Max(limit, 0.02f);
            lim.contactDistance = 0.02f;
            lim.bounciness = 0f;
            j.linearLimit = lim;
            SetSpring(j, spring, damper);
            // The gun does not collide with the body it is jointed to.
            j.enableCollision = false;
            j.enablePreprocessing = false;
            j.connectedMassScale = connectedMassScale;
            // Above this force Unity removes the joint; MaintainJoints then notices and rebuilds
            // it.
            j.breakForce = 20000f;
            return j;
        }

        private static void SetSpring(ConfigurableJoint j, float spring, float damper) {
            SoftJointLimitSpring sp = j.linearLimitSpring;
            sp.spring = spring;
            sp.damper = damper;
            j.linearLimitSpring = sp;
        }

        private void MaintainJoints(Body body, List<Collider> playerColliders, float now) {
            // A joint that exceeds breakForce is removed by Unity, so its reference turns null
            // while its target is still set. Up to three breaks in a row rebuild the same state;
            // the fourth unwears the gun and lets it go loose.
            if ((_frontTarget != null && _frontJoint == null) || (_rearTarget != null && _rearJoint == null)) {
                _jointBreaks++;
                if (_jointBreaks > 3) {
                    Main.Log.Msg("Sling joint kept breaking, dropping the gun.");
                    Worn = false;
                    _strapHand = null;
                    SetState(SlingState.Loose, body, playerColliders, now);
                } else {
                    SetState(State, body, playerColliders, now);
                }
                return;
            }
            // Joints that have held for 5 s have recovered, so earlier breaks no longer count.
            if (now - _jointSince > 5f) _jointBreaks = 0;

            // Ease the connection in over a moment, so releasing the gun is a
            // glide and not a snap.
            float k = Mathf.Clamp01((now - _jointSince) / SpringRamp);
            // Keeps writing the spring for 0.1 s past the ramp, so the full value is set even if
            // no frame lands exactly at k = 1. The ramp is quadratic: 0.3 s in, k = 0.5 and spring
            // = 300 + 0.25 × 2200 = 850.
            if (k < 1f || now - _jointSince < SpringRamp + 0.1f) {
                float spring = Mathf.Lerp(SpringStart, SpringFull, k * k);
                // Only joints to the chest ramp; joints to a hand keep HandSpring from the start.
                if (_frontJoint != null && _frontTarget == body.ChestRb) SetSpring(_frontJoint, spring, Damper);
                if (_rearJoint != null && _rearTarget == body.ChestRb) SetSpring(_rearJoint, spring, Damper);
            }

            // Keep the anchors on the shoulder and the back.
            if (body.Valid && body.ChestRb != null) {
                Transform ct = body.ChestRb.transform;
                if (_frontToShoulder && _frontJoint != null)
                    UpdateConnectedAnchor(_frontJoint, ct.InverseTransformPoint(body.Shoulder(_supportLeft)));
                if (_rearToBack && _rearJoint != null)
                    UpdateConnectedAnchor(_rearJoint, ct.InverseTransformPoint(body.RearHang(_supportLeft)));
            }

            // Let the gun's own colliders past the body shortly after attaching,
            // so the joint pulls it back instead of fighting the collision push.
            float t = now - _jointSince;
            // The recorded ignore pairs are applied again at 0.3 s and at 1.2 s after attaching.
            // _ignorePasses makes each happen once.
            if ((_ignorePasses == 0 && t > 0.30f) || (_ignorePasses == 1 && t > 1.2f)) {
                _ignorePasses++;
                IgnoreBody(playerColliders);
            }

            // Last resort: teleport the gun back near the body.
            if (State == SlingState.Hanging && body.Valid) {
                // Teleport threshold: centre of mass more than 1.6× body scale from the chest.
                float maxDist = 1.6f * body.Scale;
                if ((Rb.worldCenterOfMass - body.Chest).sqrMagnitude > maxDist * maxDist)
                    BringBack(body, Rb.worldCenterOfMass);
            }
        }

        /// <summary>
        /// Pushes the gun back out of the player's torso. Several points along
        /// the gun are tested, each with its own radius, and every point that
        /// sits too close gets a damped spring force away from the torso.
        /// </summary>
        public void PushOutOfBody(Body body) {
            if (State != SlingState.Hanging && State != SlingState.StrapInHand) return;
            if (!body.Valid || Rb.isKinematic) return;

            // Read once here, not per contact point.
            Vector3 bodyVel = body.ChestRb != null ? body.ChestRb.velocity : Vector3.zero;
            float mass = Rb.mass * 0.2f;
            PushPoint(body, _rbT.TransformPoint(_frontLocal), 0.15f, bodyVel, mass);
            PushPoint(body, _rbT.TransformPoint(_rearLocal), 0.15f, bodyVel, mass);
            PushPoint(body, _rbT.TransformPoint(_muzzleLocal), 0.16f, bodyVel, mass);
            PushPoint(body, _rbT.TransformPoint(_stockLocal), 0.16f, bodyVel, mass);
            PushPoint(body, Rb.worldCenterOfMass, 0.18f, bodyVel, mass);
        }

        private void PushPoint(Body body, Vector3 p, float radius, Vector3 bodyVel, float mass) {
            Vector3 surface = body.TorsoClosest(p);
            Vector3 delta = p - surface;
            float dist = delta.magnitude;
            float r = radius * body.Scale;
            if (dist >= r) return;

            // A point exactly on the surface has no direction, so it is pushed along the body's
            // forward.
            Vector3 n = dist > 0.0001f ? delta / dist : body.Forward;
            float depth = r - dist;
            float vN = Vector3.Dot(Rb.GetPointVelocity(p) - bodyVel, n);
            // Spring on depth, plus damping only while the point approaches the torso. Depth 0.02
            // m and approach speed 0.5 m/s give 18 + 20 = 38, capped at 60, times 0.2 of the gun's
            // mass.
            float want = depth * 900f - Mathf.Min(vN, 0f) * 40f;
            if (want <= 0f) return;
            Rb.AddForceAtPosition(n * (Mathf.Min(want, 60f) * mass), p, ForceMode.Force);
        }

        /// <summary>Moves the connected anchor only once it has drifted noticeably.</summary>
        private static void UpdateConnectedAnchor(ConfigurableJoint j, Vector3 wanted) {
            // 0.0001 squared is 1 cm, the drift allowed before the anchor is written again.
            if ((j.connectedAnchor - wanted).sqrMagnitude > 0.0001f) j.connectedAnchor = wanted;
        }

        private void BringBack(Body body, Vector3 com) {
            // 0.3 below the chest and 0.18 forward, scaled with the body.
            Vector3 want = body.Chest + (-body.Up * 0.3f + body.Forward * 0.18f) * body.Scale;
            Vector3 newPos = _rbT.position + (want - com);
            // Transform and rigidbody are both set so the move takes effect this frame.
            _rbT.position = newPos;
            Rb.position = newPos;
            Rb.velocity = body.ChestRb != null ? body.ChestRb.velocity : Vector3.zero;
            Rb.angularVelocity = Vector3.zero;
            _ropeReady = false; // the rope catches up to the moved gun
        }

        private void DestroyJoints() {
            if (_frontJoint != null) UnityEngine.Object.Destroy(_frontJoint);
            if (_rearJoint != null) UnityEngine.Object.Destroy(_rearJoint);
            _frontJoint = null;
            _rearJoint = null;
            _frontTarget = null;
            _rearTarget = null;
            _frontToShoulder = false;
            _rearToBack = false;
        }

        /// <summary>A touch more drag, so the attached gun glides onto you.</summary>
        private void ApplyDrag() {
            // Saved only once, so calling this again does not store the raised drag as the
            // original.
            if (_savedDrag < 0f) {
                _savedDrag = Rb.drag;
                _savedAngularDrag = Rb.angularDrag;
            }
            Rb.drag = Mathf.Max(_savedDrag, 0.4f);
            Rb.angularDrag = Mathf.Max(_savedAngularDrag, 1.5f);
        }

        private void RestoreDrag() {
            if (_savedDrag < 0f) return;
            try {
                Rb.drag = _savedDrag;
                Rb.angularDrag = _savedAngularDrag;
            } catch (Exception) { }
            // -1 marks that no drag is saved.
            _savedDrag = -1f;
        }

        private void IgnoreBody(List<Collider> playerColliders) {
            if (playerColliders == null || playerColliders.Count == 0) return;
            // Pairs are recorded only on the first call; later calls apply the same pairs again.
            // Either way a pending restore is cancelled.
            if (_ignored.Count == 0) {
                foreach (Collider g in _gunColliders) {
                    if (g == null) continue;
                    foreach (Collider p in playerColliders) {
                        if (p == null) continue;
                        Physics.IgnoreCollision(g, p, true);
                        _ignored.Add(new KeyValuePair<Collider, Collider>(g, p));
                    }
                }
            } else {
                // Apply the pairs already recorded again.
                foreach (var pair in _ignored) {
                    if (pair.Key != null && pair.Value != null)
                        Physics.IgnoreCollision(pair.Key, pair.Value, true);
                }
            }
            _restorePending = false;
        }

        /// <summary>Restores normal collisions between the gun and the body.</summary>
        private void RestoreCollisions() {
            foreach (var pair in _ignored) {
                try {
                    if (pair.Key != null && pair.Value != null)
                        Physics.IgnoreCollision(pair.Key, pair.Value, false);
                } catch (Exception) { }
            }
            _ignored.Clear();
            _restorePending = false;
        }

        private void TryRestoreCollisions(Body body, float now) {
            // An invalid body or a passed deadline restores at once.
            bool clear = !body.Valid || now > _restoreDeadline;
            if (!clear) {
                float clearD = 0.70f * body.Scale;
                clear = (Rb.worldCenterOfMass - body.Chest).sqrMagnitude > clearD * clearD;
            }
            if (clear) RestoreCollisions();
        }

        // -- simulation -----------------------------------------------------

        /// <summary>
        /// Which strap segment is under a world point, and how far away it is.
        /// Points on the shoulder and back pieces of a worn strap are the
        /// wearing point, not the carry strap, and are not grabbable.
        /// </summary>
        public bool FindGrab(Vector3 palm, float radius, out int index, out float distSq) {
            index = -1;
            // Starting at radius² means only segments within the radius can win, and the closest
            // one does.
            distSq = radius * radius;
            // No grab before the rope has been built or while it is hidden, since _p then holds
            // stale positions.
            if (!_ropeReady || !_visible) return false;

            bool worn = _wornBlend > 0.5f;
            for (int i = 0; i < N - 1; i++) {
                Vector3 a = _p[i];
                Vector3 ab = _p[i + 1] - a;
                float len2 = ab.sqrMagnitude;
                float t = len2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(palm - a, ab) / len2) : 0f;
                float d = (a + ab * t - palm).sqrMagnitude;
                if (d >= distSq) continue;

                // Picks whichever end of the segment is nearer the palm. The clamp keeps 0 and
                // N-1, which sit on the hardware, from being grabbed.
                int seg = t < 0.5f ? i : i + 1;
                if (seg < 1) seg = 1;
                if (seg > N - 2) seg = N - 2;
                // On a worn strap, points 11–16 lie across the shoulder and back and are skipped.
                if (worn && seg > ShoulderIdx && seg < BackIdx) continue;
                distSq = d;
                index = seg;
            }
            return index >= 0;
        }

        public static Vector3 Palm(Hand hand) {
            Transform t = hand.palmPositionTransform;
            return t != null ? t.position : hand.transform.position;
        }

        /// <summary>Advances the rope one step. 24 points, so this is cheap enough for every frame.</summary>
        public void Simulate(Body body, float dt, HashSet<int> playerColliders, bool world) {
            if (!_visible) return;
            if (_strapGo == null) CreateStrapObject(); // the gun has just come back

            // Clamped to at most 1/30 s so a frame hitch cannot fling the Verlet rope, and kept
            // above zero.
            dt = Mathf.Clamp(dt, 0.0001f, 1f / 30f);

            Vector3 front = _rbT.TransformPoint(_frontLocal);
            Vector3 rear = _rbT.TransformPoint(_rearLocal);
            Vector3 down = _rbT.TransformDirection(_downLocal).normalized;
            // Where the strap leaves each piece of hardware.
            Vector3 frontEnd = _frontHw != null ? _frontHw.StrapEnd(_ropeReady ? _p[2] : front + down) : front;
            Vector3 rearEnd = _rearHw != null ? _rearHw.StrapEnd(_ropeReady ? _p[21] : rear + down) : rear;
            Vector3 side = _rbT.TransformDirection(_sideLocal).normalized;

            // The worn look eases in and out over a moment.
            bool wornNow = Worn && body.Valid && (State == SlingState.Held || State == SlingState.Hanging || State == SlingState.StrapInHand);
            _wornBlend = Mathf.MoveTowards(_wornBlend, wornNow ? 1f : 0f, dt / 0.3f);
            UpdateRestLengths(body, dt, frontEnd);

            // The rope is rebuilt from scratch when it has no state yet, or when the front end
            // jumps more than 2 m in one step.
            if (!_ropeReady || (frontEnd - _lastFront).sqrMagnitude > 4f) ResetRope(frontEnd, rearEnd);
            float frontMoved = (frontEnd - _lastFront).sqrMagnitude;
            _lastFront = frontEnd;

            // A hanging sling stands still unless its endpoints move.
            bool settling = State == SlingState.Loose && _wornBlend <= 0f && _strapHand == null;
            // A loose strap that has been motionless for 1.5 s is neither simulated nor rebuilt
            // until its front end moves. The mesh keeps its last shape.
            if (settling && frontMoved < 1e-8f && _still > 1.5f) return;
            if (frontMoved >= 1e-8f) _still = 0f;

            if (State == SlingState.Loose) {
                // The floor ray runs every 8th frame while loose, and right after a rope reset,
                // when _floorChecked is false.
                if (++_floorFrame % 8 == 0 || !_floorChecked) {
                    UpdateFloor(frontEnd);
                    _floorChecked = true;
                }
            }

            // Verlet step: velocity is only the difference between the current and previous
            // position, so gravity enters as a displacement of g·dt². _old keeps the pre-step
            // position so CollideWithWorld can sweep from it.
            Vector3 gravity = Physics.gravity * (dt * dt);
            float maxMove = 0f;
            for (int i = 1; i < N - 1; i++) {
                Vector3 old = _p[i];
                Vector3 vel = (old - _prev[i]) * Damping;
                _prev[i] = old;
                _old[i] = old;
                _p[i] = old + vel + gravity;
                float v2 = vel.sqrMagnitude;
                if (v2 > maxMove) maxMove = v2;
            }
            // Stillness builds up only while the largest per-step motion of any point stays under
            // about 3e-5 m.
            if (settling) _still = maxMove < 1e-9f && frontMoved < 1e-8f ? _still + dt : 0f;

            // Which point is held in a hand.
            int gi = _strapHand != null ? _grabIdx : -1;
            Vector3 held = gi >= 0 ? Palm(_strapHand) : Vector3.zero;

            // How tight each end is held to its wearing point. One hand pulls
            // its segment length until it is taut; the rest eases tight with
            // the worn blend.
            bool useWorn = _wornBlend > 0f && body.Valid;
            Vector3 shoulderPt = useWorn ? body.Shoulder(_supportLeft) : Vector3.zero;
            Vector3 backPt = useWorn ? body.BackPoint(_supportLeft) : Vector3.zero;
            float frontPin = useWorn ? _wornBlend : 0f;
            float rearPin = useWorn ? _wornBlend : 0f;
            if (gi >= 0 && useWorn) {
                // The wearing ends give way to whichever hand is holding the
                // carry strap: a taut hand with a worn gun eases them off, so
                // the shoulder and back pieces reach for the hand.
                if (gi <= ShoulderIdx) frontPin *= Slack(held, shoulderPt, ShoulderIdx - gi, _rest[0]);
                else if (gi >= BackIdx) rearPin *= Slack(held, backPt, gi - BackIdx, _rest[N - 2]);
                else frontPin = 0f;
            }
            // When the hand holds the pin point itself, the hand wins and the pin is dropped.
            bool frontPinned = frontPin > 0f && gi != ShoulderIdx;
            bool rearPinned = rearPin > 0f && gi != BackIdx;
            // At full strength the pin is hard (point fixed, inverse mass 0); below it the point
            // is only pulled 35% of frontPin toward the shoulder on each pass.
            bool frontTaut = frontPinned && frontPin >= 0.999f;
            bool rearTaut = rearPinned && rearPin >= 0.999f;

            for (int i = 0; i < N; i++) _invMass[i] = 1f;
            _invMass[0] = 0f;
            _invMass[N - 1] = 0f;
            if (frontTaut) _invMass[ShoulderIdx] = 0f;
            if (rearTaut) _invMass[BackIdx] = 0f;
            if (gi >= 0) _invMass[gi] = 0f;

            // Body collisions run only while the strap is worn or near the body.
            bool useBody = body.Valid && (useWorn || body.Near(frontEnd) || body.Near(_p[N / 2]));
            // The floor is only used while the strap is mostly loose; a worn strap is shaped by
            // the body instead.
            bool floor = !float.IsNegativeInfinity(_floorY) && _wornBlend < 0.5f;
            float floorClear = _floorY + 0.004f;

            for (int k = 0; k < Iterations; k++) {
                // Ends and pins are written at the start of every pass, because the soft pins move
                // their point again each pass.
                _p[0] = frontEnd;
                _p[N - 1] = rearEnd;
                if (frontPinned) _p[ShoulderIdx] = frontTaut ? shoulderPt : Vector3.Lerp(_p[ShoulderIdx], shoulderPt, frontPin * 0.35f);
                if (rearPinned) _p[BackIdx] = rearTaut ? backPt : Vector3.Lerp(_p[BackIdx], backPt, rearPin * 0.35f);
                if (gi >= 0) _p[gi] = held;

                // Hold each segment to its rest length.
                for (int i = 0; i < N - 1; i++) {
                    float wa = _invMass[i];
                    float wb = _invMass[i + 1];
                    float w = wa + wb;
                    if (w <= 0f) continue;
                    Vector3 seg = _p[i + 1] - _p[i];
                    float len = seg.magnitude;
                    if (len < 1e-6f) continue;
                    // Distance constraint solved one segment at a time: the length error is split
                    // between the two points by inverse mass, so a pinned point (0) never moves
                    // and a segment between two pinned points is skipped. With one free point and
                    // segment length 0.30 against rest 0.25, the free point takes the whole 0.05.
                    Vector3 corr = seg * ((len - _rest[i]) / (len * w));
                    _p[i] += corr * wa;
                    _p[i + 1] -= corr * wb;
                }

                if (useBody) {
                    for (int i = 1; i < N - 1; i++) if (_invMass[i] > 0f) body.Collide(ref _p[i]);
                }
                if (floor) {
                    for (int i = 1; i < N - 1; i++) {
                        if (_p[i].y < floorClear) _p[i].y = floorClear;
                    }
                }
            }
            // Floor clamping moves every inner point, pinned or not, so the pins are asserted once
            // more after the last pass.
            _p[0] = frontEnd;
            _p[N - 1] = rearEnd;
            if (frontTaut) _p[ShoulderIdx] = shoulderPt;
            if (rearTaut) _p[BackIdx] = backPt;
            if (gi >= 0) _p[gi] = held;

            if (world) CollideWithWorld(playerColliders);

            // Breaking contact with the floor must not turn into sideways velocity.
            if (floor) {
                for (int i = 1; i < N - 1; i++) {
                    // Points lying on the floor keep only 40% of their horizontal velocity, which
                    // acts as friction.
                    if (_p[i].y > floorClear + 0.0005f) continue;
                    _prev[i].x = Mathf.Lerp(_prev[i].x, _p[i].x, 0.6f);
                    _prev[i].z = Mathf.Lerp(_prev[i].z, _p[i].z, 0.6f);
                }
            }

            BuildMesh(body, side);
        }

        /// <summary>
        /// Stops the strap passing through walls and the floor. Points are swept
        /// from their old position.
        /// </summary>
        private void CollideWithWorld(HashSet<int> playerColliders) {
            // Clearance is half the strap thickness plus 4 mm, so the drawn strap does not clip
            // into the surface.
            float clearD = (_look != null ? _look.Thickness : 0.0022f) * 0.5f + 0.004f;
            for (int i = 1; i < N - 1; i++) {
                if (_invMass[i] <= 0f) continue;
                Vector3 from = _old[i];
                Vector3 to = _p[i];
                Vector3 d = to - from;
                float dist = d.magnitude;
                if (dist < 0.0005f) continue;
                Vector3 dir = d / dist;

                RaycastHit hit;
                // Every layer but Ignore Raycast.
                if (!Physics.Raycast(from, dir, out hit, dist + clearD, ~(1 << 2), QueryTriggerInteraction.Ignore)) continue;
                Collider col = hit.collider;
                if (col == null) continue;
                // Player colliders are matched by instance ID and never stop the strap; body
                // contact is handled by body.Collide instead.
                if (playerColliders != null && playerColliders.Contains(col.GetInstanceID())) continue;
                // The points next to the hardware sit on the gun itself, so they pass through its own colliders.
                if ((i <= 2 || i >= 21) && col.attachedRigidbody != null && col.attachedRigidbody == Rb) continue;
                Vector3 n = hit.normal;
                _p[i] = hit.point + n * clearD;
                // Only the motion along the surface survives: the next step carries half of it,
                // and the part into the surface is dropped.
                Vector3 into = d - n * Vector3.Dot(d, n);
                _prev[i] = _p[i] - into * 0.5f;
            }
        }

        /// <summary>How close a segment is to being taut: 1 up to its rest length, 0 once a hand has pulled it well past it.</summary>
        private static float Slack(Vector3 palm, Vector3 pin, int segments, float segmentLength) {
            float len = Mathf.Max(segments * segmentLength, 0.01f);
            float stretch = Vector3.Distance(palm, pin) / len;
            return Mathf.Clamp01((1.3f - stretch) / 0.3f);
        }

        private void ResetRope(Vector3 front, Vector3 rear) {
            for (int i = 0; i < N; i++) {
                float t = i / (float)(N - 1);
                // Straight line between the ends with a 5 cm sine sag at the middle.
                _p[i] = Vector3.Lerp(front, rear, t) + Vector3.down * (Mathf.Sin(t * Mathf.PI) * 0.05f);
                _prev[i] = _p[i];
                _old[i] = _p[i];
            }
            _ropeReady = true;
            _lastFront = front;
            _still = 0f;
            _floorY = float.NegativeInfinity;
            _floorChecked = false;
        }

        /// <summary>
        /// One downward ray decides how far above the floor the strap rests, so it
        /// does not plough into the floor every frame. Rechecked every few frames,
        /// because a moving gun or a crouch changes what is underneath it.
        /// </summary>
        private void UpdateFloor(Vector3 front) {
            _floorY = float.NegativeInfinity;
            RaycastHit hit;
            // Looks up to 2.5 m down from just below the front end. A hit on the gun's own
            // rigidbody does not count as floor, and no hit means no floor.
            if (Physics.Raycast(front + Vector3.down * 0.01f, Vector3.down, out hit, 2.5f, ~(1 << 2),
                                QueryTriggerInteraction.Ignore)) {
                if (hit.rigidbody == null || hit.rigidbody != Rb) _floorY = hit.point.y;
            }
        }

        private void CreateStrapObject() {
            if (_mesh == null) {
                _mesh = new Mesh();
                _mesh.name = "WeaponSling Strap";
                _mesh.hideFlags = HideFlags.DontSave;
                _mesh.MarkDynamic();
                // Eight vertices per point: each corner is duplicated so the flat faces and the
                // sides get their own normals and hard edges.
                _verts = new Il2CppStructArray<Vector3>(VertsPerPoint * N);
                _normals = new Il2CppStructArray<Vector3>(VertsPerPoint * N);
                _uvs = new Il2CppStructArray<Vector2>(VertsPerPoint * N);
                // Vertices are assigned before triangles so every index is in range.
                _mesh.vertices = _verts;

                // A tube: four panels (top, bottom, two sides), so the strap has
                // weight and body instead of being a flat blade.
                Il2CppStructArray<int> tris = new Il2CppStructArray<int>((N - 1) * 8 * 3);
                int t = 0;
                for (int i = 0; i < N - 1; i++) {
                    int a = i * VertsPerPoint;
                    int b = a + VertsPerPoint;
                    tris[t++] = a + 0; tris[t++] = a + 1; tris[t++] = b + 0;
                    tris[t++] = a + 1; tris[t++] = b + 1; tris[t++] = b + 0;
                    tris[t++] = a + 2; tris[t++] = b + 2; tris[t++] = a + 3;
                    tris[t++] = a + 3; tris[t++] = b + 2; tris[t++] = b + 3;
                    tris[t++] = a + 4; tris[t++] = b + 4; tris[t++] = a + 5;
                    tris[t++] = a + 5; tris[t++] = b + 4; tris[t++] = b + 5;
                    tris[t++] = a + 6; tris[t++] = a + 7; tris[t++] = b + 6;
                    tris[t++] = a + 7; tris[t++] = b + 7; tris[t++] = b + 6;
                }
                _mesh.triangles = tris;
            }

            _strapGo = new GameObject("WeaponSling Strap");
            _strapGo.layer = _layer;
            Transform st = _strapGo.transform;
            // At the origin with identity rotation, because BuildMesh writes vertices in world
            // space.
            st.position = Vector3.zero;
            st.rotation = Quaternion.identity;
            st.localScale = Vector3.one;
            _strapGo.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _strapRenderer = _strapGo.AddComponent<MeshRenderer>();
            _strapRenderer.sharedMaterial = _look != null ? _look.Material : null;
            _strapRenderer.shadowCastingMode = ShadowCastingMode.On;
            _strapRenderer.receiveShadows = true;
            _strapRenderer.enabled = _visible;
            // A new strap object starts its rope from scratch.
            _ropeReady = false;

            // A little metal buckle on the strap, placed by BuildMesh.
            if (_buckle == null) {
                try {
                    _buckle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    _buckle.name = "WeaponSling Buckle";
                    var bc = _buckle.GetComponent<Collider>();
                    // DestroyImmediate removes the collider at once, so the buckle is never hit by
                    // physics or raycasts.
                    if (bc != null) Object.DestroyImmediate(bc);
                    _buckle.layer = _layer;
                    var br = _buckle.GetComponent<MeshRenderer>();
                    if (br != null) {
                        Material mat = StrapLooks.Metal(GunRenderer);
                        if (mat != null) br.sharedMaterial = mat;
                        br.shadowCastingMode = ShadowCastingMode.Off;
                    }
                } catch (Exception e) {
                    Main.Log.Warning("Could not add sling buckle: " + e.Message);
                    _buckle = null;
                }
            }
            if (_buckle != null) _buckle.SetActive(_visible);
        }

        /// <summary>
        /// Builds the strap mesh. Runs every frame, so it allocates nothing.
        ///
        /// Where a worn strap bears on the body, it turns to lie flat against it
        /// instead of keeping the gun's side direction.
        /// </summary>
        private void BuildMesh(Body body, Vector3 side) {
            float halfW = (_look != null ? _look.Width : 0.030f) * 0.5f;
            float halfT = (_look != null ? _look.Thickness : 0.0022f) * 0.5f;
            float texLen = _look != null ? _look.TextureLength : 0.15f;

            bool wornView = _wornBlend > 0f && body.Valid;
            float vTex = 0f;
            Vector3 prevSide = side;

            // Total rope length, for where the buckle sits.
            float ropeLen = 0f;
            for (int i = 1; i < N; i++) ropeLen += Vector3.Distance(_p[i], _p[i - 1]);

            float walked = 0f;
            bool buckleSet = false;
            for (int i = 0; i < N; i++) {
                // The strap's own direction here.
                Vector3 dir;
                // Central difference inside, one-sided at the ends; a zero length falls back to
                // down.
                if (i == N - 1) dir = _p[i] - _p[i - 1];
                else if (i == 0) dir = _p[1] - _p[0];
                else dir = _p[i + 1] - _p[i - 1];
                if (dir.sqrMagnitude < 1e-10f) dir = Vector3.down;
                dir.Normalize();

                Vector3 toSide = side;
                if (wornView) {
                    float contact = body.Contact(_p[i]) * _wornBlend;
                    if (contact > 0f) {
                        // In contact with the body, the width turns to lie along the body's
                        // surface. The sign flip keeps it on the same side as before.
                        Vector3 wanted = Vector3.Cross(dir, body.Outward(_p[i]));
                        if (Vector3.Dot(wanted, toSide) < 0f) wanted = -wanted;
                        toSide = Vector3.Lerp(toSide, wanted, contact);
                    }
                }

                // Perpendicular to the rope, falling back to the previous
                // point's side, then to any perpendicular.
                toSide -= dir * Vector3.Dot(toSide, dir);
                if (toSide.sqrMagnitude < 1e-8f)
                    toSide = prevSide - dir * Vector3.Dot(prevSide, dir);
                if (toSide.sqrMagnitude < 1e-8f) {
                    toSide = Vector3.Cross(dir, Vector3.up);
                    if (toSide.sqrMagnitude < 1e-8f) toSide = Vector3.right;
                }
                toSide.Normalize();
                // Never flipped relative to the previous point, so the strap cannot twist half a
                // turn between two points.
                if (Vector3.Dot(toSide, prevSide) < 0f) toSide = -toSide;
                prevSide = toSide;

                Vector3 up = Vector3.Cross(toSide, dir).normalized;

                float len = i > 0 ? Vector3.Distance(_p[i], _p[i - 1]) : 0f;
                vTex += len / texLen;

                // The strap is thicker close to its ends.
                float prevWalked = walked;
                walked += len;
                // Doubled thickness within 11 cm of the front end and 3.5 cm of the rear.
                float dy = walked < 0.11f || ropeLen - walked < 0.035f ? halfT * 2.2f : halfT;

                // The metal buckle, 11 cm along the strap from the front.
                if (!buckleSet && i > 0 && walked >= 0.11f && ropeLen > 0.275f && _buckle != null) {
                    buckleSet = true;
                    float f = len > 1e-6f ? (0.11f - prevWalked) / len : 0f;
                    Transform bt = _buckle.transform;
                    Vector3 along = _p[i] - _p[i - 1];
                    bt.position = Vector3.Lerp(_p[i - 1], _p[i], f);
                    bt.rotation = Quaternion.LookRotation(along.sqrMagnitude > 1e-8f ? along : dir, up);
                    bt.localScale = new Vector3(halfW * 2f + 0.007f, halfT * 4.4f + 0.004f, 0.012f);
                }

                Vector3 pt = _p[i];
                Vector3 a = pt - toSide * halfW + up * dy;
                Vector3 b = pt + toSide * halfW + up * dy;
                Vector3 c = pt - toSide * halfW - up * dy;
                Vector3 d = pt + toSide * halfW - up * dy;

                int v = i * VertsPerPoint;
                _verts[v + 0] = a;
                _verts[v + 1] = b;
                _verts[v + 2] = c;
                _verts[v + 3] = d;
                _verts[v + 4] = a;
                _verts[v + 5] = c;
                _verts[v + 6] = b;
                _verts[v + 7] = d;
                _normals[v + 0] = up;
                _normals[v + 1] = up;
                _normals[v + 2] = -up;
                _normals[v + 3] = -up;
                _normals[v + 4] = -toSide;
                _normals[v + 5] = -toSide;
                _normals[v + 6] = toSide;
                _normals[v + 7] = toSide;
                _uvs[v + 0] = new Vector2(0f, vTex);
                _uvs[v + 1] = new Vector2(1f, vTex);
                _uvs[v + 2] = new Vector2(0f, vTex);
                _uvs[v + 3] = new Vector2(1f, vTex);
                // The sides sample a thin strip near the texture's edges; the texture repeats
                // every texLen metres along the strap.
                _uvs[v + 4] = new Vector2(0.02f, vTex);
                _uvs[v + 5] = new Vector2(0.02f, vTex);
                _uvs[v + 6] = new Vector2(0.98f, vTex);
                _uvs[v + 7] = new Vector2(0.98f, vTex);
            }

            _mesh.vertices = _verts;
            _mesh.normals = _normals;
            _mesh.uv = _uvs;
            // Bounds change every frame because the vertices move in world space.
            _mesh.RecalculateBounds();
        }

        /// <summary>Swaps the look of the strap and its hardware without rebuilding the rig.</summary>
        public void ApplyLook(StrapLook look) {
            _look = look;
            if (_strapRenderer != null && look != null) _strapRenderer.sharedMaterial = look.Material;
            if (look != null && _frontHw != null) _frontHw.Resize(look.Width);
            if (look != null && _rearHw != null) _rearHw.Resize(look.Width);
            // Clearing the stillness timer makes a settled strap rebuild with the new look.
            _still = 0f;
        }

        /// <summary>Shows or hides the strap and its buckle without tearing the sling down.</summary>
        private void SetVisible(bool visible) {
            if (_visible == visible) return;
            _visible = visible;
            if (_strapRenderer != null) _strapRenderer.enabled = visible;
            if (_buckle != null) _buckle.SetActive(visible);
            // The rope is rebuilt from the gun's current position on the next step.
            if (visible) _ropeReady = false;
        }

        public void Dispose() {
            try { DestroyJoints(); } catch (Exception) { }
            try { RestoreDrag(); } catch (Exception) { }
            try { RestoreCollisions(); } catch (Exception) { }
            _strapHand = null;
            try { if (_strapGo != null) UnityEngine.Object.Destroy(_strapGo); } catch (Exception) { }
            try { if (_buckle != null) UnityEngine.Object.Destroy(_buckle); } catch (Exception) { }
            _buckle = null;
            try { if (_mesh != null) UnityEngine.Object.Destroy(_mesh); } catch (Exception) { }
            if (_frontHw != null) _frontHw.Dispose();
            if (_rearHw != null) _rearHw.Dispose();
            _strapGo = null;
            _mesh = null;
            _frontHw = null;
            _rearHw = null;
        }
    }
}
