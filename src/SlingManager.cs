/*
 * Attaches simulated slings to guns near the player and drives them each frame. Slings live in a
 * dictionary keyed by the gun's Unity instance ID, and guns that fail to get one are kept in a
 * rejected set. Update refreshes the body measurement, collects the player's colliders, runs a
 * periodic gun scan, ticks every sling and then reads both hands' grips to grab or release straps.
 * FixedUpdate pushes hanging or hand-held straps out of the body, and LateUpdate simulates straps
 * at full or reduced rate by distance. At most one sling is worn at a time, and SlingMenu wires
 * BoneMenu entries to the manager and the saved settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

namespace WeaponSling
{
    /// <summary>
    /// Puts slings on the guns near the player and runs them: scanning for guns, grabbing
    /// and letting go of straps, wearing a gun and simulating the straps.
    /// </summary>
    internal class SlingManager
    {
        private const float ScanInterval = 2.5f; // seconds between gun sweeps
        private const float ScanRadius = 25f; // metres, guns beyond this are not scanned
        private const float KeepRadius = 32f; // metres, idle slings beyond this are removed
        private const float FullRateRadius = 6f; // metres, inside this the strap is solved every frame
        private const float WorldCollisionRadius = 8f; // metres, inside this the strap collides with the world
        private const int MaxSlings = 30; // slings alive at once
        /// <summary>
        /// Consecutive failed updates one sling may have before it is dropped and rejected.
        /// </summary>
        private const int MaxErrors = 30;
        /// <summary>
        /// FindGrab results are squared distances (the logs take their square root), so this is a
        /// palm-to-strap reach in metres.
        /// </summary>
        private const float GrabRadius = 0.15f;
        /// <summary>
        /// Grip hysteresis: a reading of at least 0.55 presses, below 0.3 releases, and anything
        /// between keeps the previous state.
        /// </summary>
        private const float GripOn = 0.55f;
        private const float GripOff = 0.3f;
        /// <summary>
        /// Seconds after a squeeze: grabs are tried from 0.08 s on, and the try at 0.4 s or later
        /// is the last one.
        /// </summary>
        private const float GrabWindow = 0.4f;
        private const float GrabConfirm = 0.08f;

        /// <summary>
        /// The rig whose colliders were last collected; null forces EnsurePlayerColliders to
        /// collect again.
        /// </summary>
        private PhysicsRig _collidersFor;

        /// <summary>
        /// The single worn sling; scans and Calibrate keep it while removing the others.
        /// </summary>
        private Sling _worn;
        private StrapStyle _style;
        private readonly Dictionary<int, Sling> _slings = new Dictionary<int, Sling>();
        /// <summary>
        /// Instance IDs that failed to create or kept failing updates; GetOrCreate skips them until
        /// Clear or Calibrate empties the set.
        /// </summary>
        private readonly HashSet<int> _rejected = new HashSet<int>();
        /// <summary>
        /// Keyed by gun name, so each kind of gun logs its refusal once.
        /// </summary>
        private readonly HashSet<string> _loggedRejects = new HashSet<string>();
        /// <summary>
        /// Reused buffer for keys to drop, because the dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        private readonly List<int> _remove = new List<int>();
        private readonly List<KeyValuePair<float, Gun>> _candidates = new List<KeyValuePair<float, Gun>>();

        private readonly Body _body = new Body();
        /// <summary>
        /// Solid, non-hand colliders go to Tick, while the ID set holds every collider of the rig,
        /// triggers and hands included, for Simulate.
        /// </summary>
        private readonly List<Collider> _playerColliders = new List<Collider>();
        private readonly HashSet<int> _playerColliderIds = new HashSet<int>();

        private float _nextScan;
        private int _frame;
        private int _errors;
        private float _lastErrorLog = -100f;
        /// <summary>
        /// Set by every Update so Clear knows there may be state to tear down.
        /// </summary>
        private bool _dirty;

        public SlingManager()
        {
            // An unknown saved name parses to Matte.
            _style = StrapLooks.Parse(Main.Style.Value);
            // A throwing subscription is swallowed so the manager is still built.
            try
            {
                Hooking.OnSwitchAvatarPostfix += OnAvatarChanged;
            }
            catch (Exception) { }
        }

        // -------------------------------------------------------------- callbacks

        private void OnAvatarChanged(Il2CppSLZ.VRMK.Avatar _)
        {
            // The body measurement and collider list belonged to the old avatar; nulling the rig
            // makes the next Update collect them again.
            _body.Reset();
            _collidersFor = null;
        }

        /// <summary>
        /// Fired when either hand grabs something.
        /// </summary>
        public void OnGrab(GameObject grabbed, Hand hand)
        {
            // Grabs by any hand that does not belong to the local player's rig are ignored.
            if (grabbed == null || hand == null || !IsPlayerHand(hand)) return;

            var gun = grabbed.GetComponentInParent<Gun>();
            if (gun == null)
            {
                // The grabbed part may not sit under the Gun component, so the gun is also looked
                // for below the interactable host.
                var host = grabbed.GetComponentInParent<InteractableHost>();
                if (host != null) gun = host.GetComponentInChildren<Gun>();
            }
            if (gun == null) return;

            var sling = GetOrCreate(gun);
            if (sling == null || sling == _worn) return;

            // While another gun is worn, a gun with a Length below 0.45 does not replace it;
            // grabbing it leaves the worn one on.
            if (_worn != null && sling.Length < 0.45f) return;

            if (_worn != null) _worn.SetWorn(false);
            // The second argument is true for any hand not marked LEFT.
            sling.SetWorn(true, hand.handedness != Handedness.LEFT);
            _worn = sling;
        }

        public void Update()
        {
            _dirty = true;
            _frame++;
            float now = Time.time;

            // Only Update passes a real time step; FixedUpdate and LateUpdate refresh with zero.
            _body.Refresh(Time.deltaTime);

            // Reading the hands can throw; they then stay null and UpdateHand returns early for
            // them.
            Hand left = null, right = null;
            try
            {
                left = Player.LeftHand;
                right = Player.RightHand;
            }
            catch (Exception) { }

            // Colliders are only collected once the body is measured.
            if (_body.Valid) EnsurePlayerColliders();

            if (now >= _nextScan)
            {
                _nextScan = now + ScanInterval;
                Scan();
            }

            Vector3 head = HeadPosition();
            bool autoSling = Main.AutoSling.Value;

            _remove.Clear();
            foreach (var pair in _slings)
            {
                var sling = pair.Value;
                if (!sling.Alive)
                {
                    _remove.Add(pair.Key);
                    continue;
                }
                try
                {
                    // Distance from the head is recomputed only here; LateUpdate, Scan and
                    // TryGrabStrap all read this value.
                    sling.LastDistance = Vector3.Distance(head, sling.Rb.position);
                    sling.Tick(_body, left, right, _playerColliders, now, autoSling);
                    // A worn gun whose object is no longer active in the hierarchy is taken off.
                    if (sling == _worn && !sling.Gun.gameObject.activeInHierarchy)
                    {
                        sling.SetWorn(false);
                        _worn = null;
                    }
                    // A success clears the count, so only consecutive failures reach the limit:
                    // the 31st failure in a row removes the sling and rejects its gun.
                    sling.Errors = 0;
                }
                catch (Exception e)
                {
                    sling.Errors++;
                    if (sling.Errors > MaxErrors)
                    {
                        _remove.Add(pair.Key);
                        _rejected.Add(pair.Key);
                    }
                    ReportError("sling update", e);
                }
            }
            // Removal runs after the loop, which also clears _worn if it pointed at a removed
            // sling.
            foreach (int id in _remove) Remove(id);

            // Hands run after the slings are ticked, so grabs see this frame's strap positions.
            UpdateHand(left, _leftGrip, now);
            UpdateHand(right, _rightGrip, now);
        }

        public void FixedUpdate()
        {
            if (_slings.Count == 0) return;
            _body.Refresh(0f);
            if (!_body.Valid) return;
            foreach (var sling in _slings.Values)
            {
                // Only hanging straps and straps held in a hand are pushed out of the body.
                if ((sling.State == SlingState.Hanging || sling.State == SlingState.StrapInHand) && sling.Alive)
                {
                    try { sling.PushOutOfBody(_body); }
                    catch (Exception e) { sling.Errors++; ReportError("body push", e); }
                }
            }
        }

        public void LateUpdate()
        {
            if (_slings.Count == 0) return;
            _body.Refresh(0f);
            float dt = Time.deltaTime;
            // _frame advances in Update, so every fifth frame is a coarse step.
            bool coarse = _frame % 5 == 0;
            foreach (var sling in _slings.Values)
            {
                if (!sling.Alive) continue;
                try
                {
                    // A worn sling, any sling not Loose, or one within 6 m is solved every frame;
                    // the rest add up the elapsed time and are solved once per coarse frame with
                    // the sum, up to five frames' worth in one step.
                    bool full = sling == _worn || sling.State != SlingState.Loose || sling.LastDistance < FullRateRadius;
                    bool collide = sling.LastDistance < WorldCollisionRadius;
                    if (full)
                    {
                        sling.Simulate(_body, dt, _playerColliderIds, collide);
                        sling.PendingDt = 0f;
                    }
                    else
                    {
                        sling.PendingDt += dt;
                        if (coarse)
                        {
                            sling.Simulate(_body, sling.PendingDt, _playerColliderIds, collide);
                            sling.PendingDt = 0f;
                        }
                    }
                }
                catch (Exception e)
                {
                    sling.Errors++;
                    ReportError("strap", e);
                }
            }
        }

        public void Clear()
        {
            // Nothing ran since the last Clear and nothing is alive, so there is nothing to reset.
            if (!_dirty && _slings.Count == 0) return;
            _dirty = false;
            foreach (var sling in _slings.Values)
            {
                // Dispose failures are swallowed so every sling is still dropped.
                try { sling.Dispose(); } catch (Exception) { }
            }
            _slings.Clear();
            _rejected.Clear();
            _worn = null;
            _body.Reset();
            _playerColliders.Clear();
            _playerColliderIds.Clear();
            _collidersFor = null;
            // Pending grabs are cancelled, and the zero scan time makes the next Update scan at
            // once.
            _leftGrip.PendingSince = -1f;
            _rightGrip.PendingSince = -1f;
            _nextScan = 0f;
        }

        /// <summary>
        /// Takes off the slung gun and lets go of its strap.
        /// </summary>
        public void DropSlung()
        {
            if (_worn == null) return;
            // The strap is released before the gun is taken off.
            _worn.ReleaseStrap();
            _worn.SetWorn(false);
            _worn = null;
        }

        public void SetStyle(StrapStyle style)
        {
            _style = style;
            // Saved as the member name, which StrapLooks.Parse reads back.
            Main.Style.Value = style.ToString();
            // guns that already have a strap switch now, the others as they are picked up
            foreach (var sling in _slings.Values)
            {
                // Each strap takes a look built on its own gun renderer's shader.
                try { sling.ApplyLook(StrapLooks.Get(style, sling.GunRenderer)); }
                catch (Exception e) { ReportError("style", e); }
            }
        }

        /// <summary>
        /// Scan runs when Time.time reaches _nextScan, so zero means the next Update.
        /// </summary>
        public void RescanSoon() { _nextScan = 0f; }

        /// <summary>
        /// Forgets the measured body and guns and measures them again.
        /// </summary>
        public void Calibrate()
        {
            // The worn sling survives, every other sling is removed and rejections are cleared, so
            // the immediate rescan builds slings afresh.
            _body.TryCalibrate(log: true);
            _collidersFor = null;
            GunShape.ForgetLogged();
            _loggedRejects.Clear();
            _rejected.Clear();
            _remove.Clear();
            foreach (var pair in _slings)
            {
                if (pair.Value != _worn) _remove.Add(pair.Key);
            }
            foreach (int id in _remove) Remove(id);
            _nextScan = 0f;
            Main.Log.Msg("Calibrated: body measured, guns will be re-measured.");
        }

        public void ReportError(string where, Exception e)
        {
            _errors++;
            float now = Time.unscaledTime;
            // The first five errors are always logged, later ones at most once per 10 s of
            // unscaled time; with the last log at t=1, an error at t=8 is silent and one at t=12
            // is logged.
            if (_errors <= 5 || now - _lastErrorLog > 10f)
            {
                _lastErrorLog = now;
                Main.Log.Warning($"Problem in {where} ({_errors} so far): {e}");
            }
        }

        // -------------------------------------------------------------- scanning

        private void Scan()
        {
            if (!_body.Valid) return; // no sense strapping guns against a position that is still 0
            // With slings on all guns turned off, every sling but the worn one is removed and none
            // is created.
            if (!Main.SlingsOnAllGuns.Value)
            {
                _remove.Clear();
                foreach (var pair in _slings)
                    if (pair.Value != _worn) _remove.Add(pair.Key);
                foreach (int id in _remove) Remove(id);
                return;
            }

            Vector3 head = HeadPosition();

            _remove.Clear();
            foreach (var pair in _slings)
            {
                var sling = pair.Value;
                // Only loose, unworn slings are dropped for distance; hanging or held ones stay
                // wherever they are.
                if (sling == _worn || sling.State != SlingState.Loose) continue;
                if (sling.LastDistance > KeepRadius) _remove.Add(pair.Key);
            }
            foreach (int id in _remove) Remove(id);

            if (_slings.Count >= MaxSlings) return;

            _candidates.Clear();
            foreach (var gun in UnityEngine.Object.FindObjectsOfType<Gun>())
            {
                if (gun == null) continue;
                int id = gun.GetInstanceID();
                if (_slings.ContainsKey(id) || _rejected.Contains(id)) continue;
                // Squared distances are compared against 25 squared, that is 625.
                float d = (gun.transform.position - head).sqrMagnitude;
                if (d > ScanRadius * ScanRadius) continue;
                _candidates.Add(new KeyValuePair<float, Gun>(d, gun));
            }
            // Nearest guns are tried first.
            _candidates.Sort((a, b) => a.Key.CompareTo(b.Key));

            int attempts = 0;
            foreach (var candidate in _candidates)
            {
                if (_slings.Count >= MaxSlings) break;
                // At most six creation tries per scan, failed ones included; when all six are
                // used, the next scan comes 0.5 s later instead of 2.5 s, so a crowded area fills
                // over several quick scans.
                if (attempts >= 6) break;
                GetOrCreate(candidate.Value);
                attempts++;
            }
            if (attempts >= 6) _nextScan = Time.time + 0.5f;
            _candidates.Clear();
        }

        private Sling GetOrCreate(Gun gun)
        {
            int id = gun.GetInstanceID();
            if (_slings.TryGetValue(id, out var sling)) return sling;
            if (_rejected.Contains(id)) return null;

            Sling made = null;
            string why;
            // A thrown exception becomes the logged reason.
            try { made = Sling.TryCreate(gun, id, _style, 0.1f, out why); }
            catch (Exception e) { why = e.GetType().Name + ": " + e.Message; }

            if (made == null)
            {
                // Any failure rejects the gun until Clear or Calibrate.
                _rejected.Add(id);
                string name = gun.name ?? "?";
                if (_loggedRejects.Add(name))
                {
                    Main.Log.Msg($"No sling on '{name}': {why ?? "unknown"}.");
                }
                return null;
            }
            _slings[id] = made;
            return made;
        }

        private void Remove(int id)
        {
            if (!_slings.TryGetValue(id, out var sling)) return;
            // Dispose failures are swallowed so removal always completes.
            try { sling.Dispose(); } catch (Exception) { }
            _slings.Remove(id);
            if (_worn == sling) _worn = null;
        }

        // -------------------------------------------------------- hands and straps

        private sealed class HandGrip
        {
            /// <summary>
            /// Down is the hysteresis state; PendingSince is when the current squeeze began, or -1
            /// when no grab is pending.
            /// </summary>
            public bool Down;
            public float PendingSince = -1f;
        }
        private readonly HandGrip _leftGrip = new HandGrip();
        private readonly HandGrip _rightGrip = new HandGrip();

        private void UpdateHand(Hand hand, HandGrip grip, float now)
        {
            if (hand == null) return;
            var controller = hand.Controller;
            if (controller == null) return;

            float amount = GripAmount(controller);
            bool wasDown = grip.Down;
            if (amount >= GripOn)
            {
                grip.Down = true;
            }
            else if (amount < GripOff)
            {
                grip.Down = false;
            }

            // A hand already holding a strap lets go when its grip drops below the release
            // threshold, and never starts a new grab.
            Sling held = StrapHeldBy(hand);
            if (held != null)
            {
                if (!grip.Down) LetGoOfStrap(held, hand);
                grip.PendingSince = -1f;
                return;
            }

            // The window opens at the moment of the squeeze and is good for a fraction
            // of a second, so lifting the hand up onto a strap that hangs above it
            // still works even though the squeeze happened a decimetre below.
            if (grip.Down && !hand.HasAttachedObject())
            {
                // The pending time is set only on the frame the grip goes down.
                if (!wasDown)
                {
                    grip.PendingSince = now;
                    LogGrip(hand, controller, amount);
                }
                if (grip.PendingSince >= 0f)
                {
                    float heldFor = now - grip.PendingSince;
                    // With a squeeze at t=0, grabs are tried each frame from 0.08 s; a success, or
                    // the last try at 0.4 s or later, ends the window, and a still-held grip does
                    // not try again until it is released and squeezed anew.
                    if (heldFor >= GrabConfirm)
                    {
                        bool last = heldFor >= GrabWindow;
                        if (TryGrabStrap(hand, last) || last)
                        {
                            grip.PendingSince = -1f;
                        }
                    }
                }
            }
            else
            {
                grip.PendingSince = -1f;
            }
        }

        /// <summary>
        /// How hard the hand is squeezing, whichever of the three readings carries it.
        /// </summary>
        private static float GripAmount(BaseController c)
        {
            // A reading that throws is skipped; the highest of the others wins, and zero if all
            // fail.
            float amount = 0f;
            try { amount = Mathf.Max(amount, c._solvedGrip); } catch (Exception) { }
            try { amount = Mathf.Max(amount, c.GetGripForce()); } catch (Exception) { }
            try { amount = Mathf.Max(amount, c.GetMiddleCurlAxis()); } catch (Exception) { }
            return amount;
        }

        private void LogGrip(Hand hand, BaseController c, float amount)
        {
            // Only the first three squeezes are logged, with -1 for readings that threw.
            if (_gripLogs >= 3) return;
            _gripLogs++;
            float solved = -1f, force = -1f, middle = -1f;
            try { solved = c._solvedGrip; } catch (Exception) { }
            try { force = c.GetGripForce(); } catch (Exception) { }
            try { middle = c.GetMiddleCurlAxis(); } catch (Exception) { }
            Main.Log.Msg($"Grip on {hand.handedness}: {amount:0.00} (solved {solved:0.00}, force {force:0.00}, middle {middle:0.00}).");
        }
        private int _gripLogs;
        private int _missLogs;
        private int _grabLogs;

        private Sling StrapHeldBy(Hand hand)
        {
            foreach (var sling in _slings.Values)
            {
                var held = sling.StrapHand;
                if (held != null && held == hand) return sling;
            }
            return null;
        }

        private bool TryGrabStrap(Hand hand, bool logMiss)
        {
            Vector3 point = Sling.Palm(hand);
            Sling found = null;
            int index = -1;
            float best = float.MaxValue;
            foreach (var sling in _slings.Values)
            {
                // Straps already in a hand, and slings more than 3 m from the head, cannot be
                // grabbed.
                if (sling.StrapHand != null) continue;
                if (sling.LastDistance > 3f) continue;
                if (!sling.FindGrab(point, GrabRadius, out int p, out float d)) continue;
                // The nearest grab point across all slings wins, with its point index passed to
                // GrabStrap.
                if (d < best)
                {
                    found = sling;
                    index = p;
                    best = d;
                }
            }
            if (found == null)
            {
                // The miss log, at most ten times, searches a 2 m radius to report the nearest
                // strap in centimetres.
                if (logMiss && _missLogs < 10)
                {
                    _missLogs++;
                    float nearest = float.MaxValue;
                    foreach (var sling in _slings.Values)
                    {
                        if (!sling.FindGrab(point, 2f, out _, out float d)) continue;
                        if (d < nearest) nearest = d;
                    }
                    if (nearest < float.MaxValue)
                        Main.Log.Msg($"Empty grab, nearest strap was {Mathf.Sqrt(nearest) * 100f:0} cm from your palm.");
                    else
                        Main.Log.Msg("Empty grab, no strap near you.");
                }
                return false;
            }
            found.GrabStrap(hand, index);
            if (_grabLogs < 5)
            {
                _grabLogs++;
                Main.Log.Msg($"Grabbed the strap ({Mathf.Sqrt(best) * 100f:0} cm from the palm).");
            }
            try
            {
                var c = hand.Controller;
                if (c != null)
                {
                    // Haptics use the haptor tap when present, else a direct haptic pulse;
                    // failures are ignored.
                    if (c.haptor != null) c.haptor.Haptic_Tap();
                    else c.HapticAction(0f, 0.06f, 160f, 0.7f);
                }
            }
            catch (Exception) { }
            return true;
        }

        private void LetGoOfStrap(Sling sling, Hand hand)
        {
            // The palm is read before the strap is released.
            Vector3 palm = Sling.Palm(hand);
            sling.ReleaseStrap();

            // Letting go of a worn gun's strap leaves it worn.
            if (sling.Worn) return;

            // Close enough to the back, over either shoulder or the middle of it: it ends there.
            if (!_body.Valid) return;
            // The reach scales with the body: at Scale 1 the palm must be within 0.3 m of either
            // shoulder or the chest, compared as squared distances.
            float limit = 0.3f * _body.Scale;
            float dl = (palm - _body.Shoulder(true)).sqrMagnitude;
            float dr = (palm - _body.Shoulder(false)).sqrMagnitude;
            float dc = (palm - _body.Chest).sqrMagnitude;
            bool on = dl <= limit * limit || dr <= limit * limit || dc <= limit * limit;
            if (!on) return;

            if (_worn != null && _worn != sling) _worn.SetWorn(false);
            // The second argument is true when the palm is no farther from Shoulder(true) than
            // from Shoulder(false).
            sling.SetWorn(true, dl <= dr);
            _worn = sling;
            try { hand.Controller?.haptor?.Haptic_Knock(); } catch (Exception) { }
        }

        private void EnsurePlayerColliders()
        {
            PhysicsRig rig;
            try { rig = Player.PhysicsRig; } catch (Exception) { return; }
            if (rig == null) return;
            // Collection repeats only for a new rig or an empty list.
            if (_collidersFor != null && _collidersFor == rig && _playerColliders.Count > 0) return;
            _collidersFor = rig;
            _playerColliders.Clear();
            _playerColliderIds.Clear();
            // Inactive colliders are included.
            foreach (var c in rig.GetComponentsInChildren<Collider>(true))
            {
                if (c == null) continue;
                _playerColliderIds.Add(c.GetInstanceID());
                if (c.isTrigger) continue;
                if (c.GetComponentInParent<Hand>() != null) continue; // hands are never solid for a strap
                _playerColliders.Add(c);
            }
        }

        private static bool IsPlayerHand(Hand hand)
        {
            try
            {
                var rigManager = Player.RigManager;
                // A hand counts as the player's only when its manager is the player's RigManager.
                return rigManager != null && hand.manager != null && hand.manager == rigManager;
            }
            catch (Exception) { return false; }
        }

        private Vector3 HeadPosition()
        {
            try
            {
                var head = Player.Head;
                if (head != null) return head.position;
            }
            catch (Exception) { }
            // Without a head, the body's chest stands in.
            return _body.Chest;
        }
    }

    /// <summary>
    /// The settings, registered with BoneMenu. Failing to create the page is only logged,
    /// everything else keeps working.
    /// </summary>
    internal static class SlingMenu
    {
        /// <summary>
        /// Any failure while building the page is logged and nothing else depends on the page.
        /// </summary>
        public static void TryCreate(SlingManager manager)
        {
            try
            {
                Build(manager);
            }
            catch (Exception e)
            {
                Main.Log.Warning($"BoneMenu page not created ({e.GetType().Name}: {e.Message}).");
            }
        }

        /// <summary>
        /// Kept out of line so that BoneMenu types are resolved when Build is compiled, which
        /// happens at its call inside TryCreate's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Build(SlingManager manager)
        {
            var page = BoneLib.BoneMenu.Page.Root.CreatePage("WeaponSling", new Color(0.86f, 0.66f, 0.32f), 0, true);
            page.CreateBool("Enabled", Color.white, Main.Enabled.Value, value =>
            {
                Main.Enabled.Value = value;
                Save();
            });
            // Besides saving, the toggle makes the next Update scan, which either fills in guns or
            // removes all slings but the worn one.
            page.CreateBool("Slings On All Guns", Color.white, Main.SlingsOnAllGuns.Value, value =>
            {
                Main.SlingsOnAllGuns.Value = value;
                manager.RescanSoon();
                Save();
            });
            page.CreateBool("Auto Sling", Color.white, Main.AutoSling.Value, value =>
            {
                Main.AutoSling.Value = value;
                Save();
            });
            page.CreateEnum("Strap Style", Color.white, StrapLooks.Parse(Main.Style.Value), value =>
            {
                // SetStyle also writes the style setting before the preferences are saved.
                manager.SetStyle((StrapStyle)value);
                Save();
            });
            page.CreateFunction("Calibrate", Color.green, () => manager.Calibrate());
            page.CreateFunction("Drop Slung Gun", Color.yellow, () => manager.DropSlung());
            Main.Log.Msg("BoneMenu page 'WeaponSling' ready.");
        }

        private static void Save()
        {
            // Save failures are ignored; the values stay set in memory.
            try { MelonPreferences.Save(); } catch (Exception) { }
        }
    }
}
