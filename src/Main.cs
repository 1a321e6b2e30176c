/*
 * Registers a MelonLoader mod that creates four saved preferences under one category and builds a
 * single SlingManager. It forwards BoneLib grab and level-unload events, plus Unity's update,
 * fixed-update and late-update callbacks, to that manager. While the Enabled preference is false,
 * the grab and physics/strap callbacks do nothing. Exceptions thrown by the manager are caught and
 * logged so they do not leave the callback.
 */
using System;
using UnityEngine;
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;

[assembly: MelonInfo(typeof(WeaponSling.Main), "WeaponSling", "1.0.6", "ValleTro")]

namespace WeaponSling
{
    public class Main : MelonMod
    {
        /// <summary>
        /// Set from LoggerInstance in OnInitializeMelon and null until then.
        /// </summary>
        internal static MelonLogger.Instance Log;
        internal static MelonPreferences_Entry<bool>  Enabled;
        internal static MelonPreferences_Entry<bool>  SlingsOnAllGuns;
        internal static MelonPreferences_Entry<bool>  AutoSling;
        internal static MelonPreferences_Entry<string> Style;

        private SlingManager _manager;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            var cat = MelonPreferences.CreateCategory("WeaponSling");
            Enabled        = cat.CreateEntry("Enabled",        true);
            SlingsOnAllGuns= cat.CreateEntry("SlingsOnAllGuns",true);
            AutoSling      = cat.CreateEntry("AutoSling",      true);
            Style          = cat.CreateEntry("Style",          "Black");

            // The manager is created before the hooks are subscribed because the handlers call it
            // without a null check.
            _manager = new SlingManager();
            Hooking.OnGrabObject     += OnGrabObject;
            Hooking.OnLevelUnloaded  += OnLevelUnloaded;
            SlingMenu.TryCreate(_manager);
            Log.Msg("WeaponSling v1.0.6 by ValleTro loaded.        ");
        }

        private void OnGrabObject(GameObject grabbed, Hand hand)
        {
            if (!Enabled.Value) return;
            try { _manager.OnGrab(grabbed, hand); }
            catch (Exception ex) { Log.Warning("Grab handling failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        private void OnLevelUnloaded()
        {
            // Runs whether or not Enabled is set.
            _manager.Clear();
        }

        public override void OnUpdate()
        {
            // While disabled, Clear is called on every frame rather than once when the setting
            // changes.
            if (!Enabled.Value) { _manager.Clear(); return; }
            try { _manager.Update(); } catch (Exception ex) { _manager.ReportError("update", ex); }
        }

        public override void OnFixedUpdate()
        {
            if (!Enabled.Value) return;
            try { _manager.FixedUpdate(); } catch (Exception ex) { _manager.ReportError("physics", ex); }
        }

        public override void OnLateUpdate()
        {
            if (!Enabled.Value) return;
            try { _manager.LateUpdate(); } catch (Exception ex) { _manager.ReportError("strap", ex); }
        }
    }
}
