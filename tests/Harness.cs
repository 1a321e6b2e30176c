using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using StandInGame;
using UnityEngine;
using WeaponSling;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeaponSling.Tests
{
    /// <summary>
    /// A fresh level with the player on a floor, the console captured, and the mod loaded as
    /// MelonLoader loads it.
    /// </summary>
    public abstract class Scene : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Output = new StringWriter();
        protected readonly Rig Rig;
        protected MelonMod Mod;

        protected Scene()
        {
            Console.SetOut(Output);
            Game.Reset();
            GunShape.ForgetLogged();
            if (File.Exists(MelonPreferences.FilePath)) File.Delete(MelonPreferences.FilePath);
            Rig = Game.SpawnPlayer();
            Game.Floor();
        }

        public void Dispose() => Console.SetOut(_console);

        protected void Load() => Mod = MelonMod.Load(typeof(Main).Assembly);

        protected void Run(float seconds) => Game.Run(Mod, seconds);

        protected string Log => Output.ToString();

        protected int Count(string text) => Log.Split('\n').Count(l => l.Contains(text));

        protected Page Menu => Page.Root.Find<Page>("WeaponSling");

        internal SlingManager Manager => (SlingManager)typeof(Main).GetField("_manager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Mod);

        internal Sling SlingOf(Gun gun) =>
            ((Dictionary<int, Sling>)Field(Manager, "_slings")).TryGetValue(gun.GetInstanceID(), out var s) ? s : null;

        internal static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        internal static void SetField(object owner, string name, object value) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);

        internal static Vector3[] Rope(Sling sling) => (Vector3[])Field(sling, "_p");

        protected static bool Strapped(Gun gun) => gun.GetComponentsInChildren<MeshRenderer>(true).Any(r => r.name == "WeaponSling Stud");

        protected static MeshRenderer[] Straps() => Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "WeaponSling Strap").ToArray();

        protected static ConfigurableJoint[] Joints(Gun gun) => gun.GetComponentsInChildren<ConfigurableJoint>(true);

        // A body measured from the same player, for where the mod puts shoulders and hang points.
        internal static Body Measured()
        {
            var body = new Body();
            body.Refresh(0f);
            return body;
        }

        // Right hand grabs, holds, lets go: the rifle ends up hanging on the body.
        protected void WearByGrab(Gun gun)
        {
            Game.Grab(Rig.Right, gun);
            Run(0.5f);
            Game.Release(Rig.Right, gun);
            Run(0.1f);
        }

        // The left palm squeezes at a point of the strap's rope.
        internal void SqueezeOnStrap(Sling sling, int index, float grip = 1f)
        {
            Game.PutPalm(Rig.Left, Rope(sling)[index]);
            Game.Squeeze(Rig.Left, grip);
        }
    }
}
