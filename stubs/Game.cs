// Stand-in for the host: a small part of the game, building what the game would hold (the player's rig
// and avatar, a floor, guns made of boxes) and doing what the game does each frame and when a hand
// grabs. Shared by the example and the tests. Not the game itself.
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace StandInGame
{
    public class Rig
    {
        public RigManager Manager;
        public PhysicsRig PhysicsRig;
        public Rigidbody ChestRb, PelvisRb;
        public Transform Head;
        public Hand Left, Right;
        public Il2CppSLZ.VRMK.Avatar Avatar;
    }

    public static class Game
    {
        public const float FrameTime = 1f / 90f;
        private static Shader _litMas;

        // The shader the game's guns are drawn with.
        public static Shader LitMas => _litMas ??= new Shader("SLZ/LitMAS/LitMAS Opaque");

        // A new level with nobody in it: no objects, hooks, player, menu or time.
        public static void Reset()
        {
            GameObject.DestroyAll();
            Physics.ForgetIgnored();
            Hooking.OnGrabObject = null;
            Hooking.OnLevelUnloaded = null;
            Hooking.OnSwitchAvatarPostfix = null;
            Player.Chest = Player.Head = null;
            Player.Avatar = null;
            Player.PhysicsRig = null;
            Player.RigManager = null;
            Player.LeftHand = Player.RightHand = null;
            Page.Root = new Page("Root", Color.white);
            Time.time = Time.unscaledTime = Time.deltaTime = 0f;
        }

        // One frame at 90 per second, in the order Unity runs a mod's phases.
        public static void Frame(MelonMod mod)
        {
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            mod.OnUpdate();
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>()) rb.AddedForce = rb.AddedTorque = Vector3.zero;
            mod.OnFixedUpdate();
            mod.OnLateUpdate();
        }

        public static void Run(MelonMod mod, float seconds)
        {
            for (int i = 0; i < Mathf.RoundToInt(seconds / FrameTime); i++) Frame(mod);
        }

        public static GameObject Floor() => Box(null, "Floor", new Vector3(0, -0.1f, 0), new Vector3(200, 0.2f, 200));

        // The player standing at the origin, facing +Z, with a humanoid avatar 1.76 m tall.
        public static Rig SpawnPlayer()
        {
            var rig = new Rig();
            var root = new GameObject("RigManager");
            rig.Manager = root.AddComponent<RigManager>();
            var physics = Child(root.transform, "PhysicsRig", Vector3.zero);
            rig.PhysicsRig = physics.gameObject.AddComponent<PhysicsRig>();
            rig.PelvisRb = Box(physics, "Pelvis", new Vector3(0, 1.0f, 0), new Vector3(0.3f, 0.2f, 0.2f)).AddComponent<Rigidbody>();
            rig.ChestRb = Box(physics, "Chest", new Vector3(0, 1.35f, 0), new Vector3(0.34f, 0.3f, 0.22f)).AddComponent<Rigidbody>();
            rig.Head = Box(physics, "Head", new Vector3(0, 1.65f, 0.02f), new Vector3(0.18f, 0.22f, 0.2f)).transform;
            rig.Left = MakeHand(rig, physics, Handedness.LEFT, new Vector3(-0.3f, 1.05f, 0.25f));
            rig.Right = MakeHand(rig, physics, Handedness.RIGHT, new Vector3(0.3f, 1.05f, 0.25f));

            var body = Child(root.transform, "Avatar", Vector3.zero);
            rig.Avatar = body.gameObject.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            rig.Avatar.height = 1.76f;
            rig.Avatar.animator = body.gameObject.AddComponent<Animator>();
            var bones = rig.Avatar.animator.Bones;
            bones[HumanBodyBones.Chest] = Child(body, "Chest", new Vector3(0, 1.3f, 0));
            bones[HumanBodyBones.Neck] = Child(body, "Neck", new Vector3(0, 1.52f, 0));
            bones[HumanBodyBones.LeftUpperArm] = Child(body, "LeftUpperArm", new Vector3(-0.18f, 1.44f, 0));
            bones[HumanBodyBones.RightUpperArm] = Child(body, "RightUpperArm", new Vector3(0.18f, 1.44f, 0));

            Player.RigManager = rig.Manager;
            Player.PhysicsRig = rig.PhysicsRig;
            Player.Chest = rig.ChestRb.transform;
            Player.Head = rig.Head;
            Player.Avatar = rig.Avatar;
            Player.LeftHand = rig.Left;
            Player.RightHand = rig.Right;
            return rig;
        }

        private static Hand MakeHand(Rig rig, Transform parent, Handedness side, Vector3 at)
        {
            var go = Box(parent, $"Hand ({side})", at, new Vector3(0.08f, 0.1f, 0.04f));
            var hand = go.AddComponent<Hand>();
            hand.handedness = side;
            hand.manager = rig.Manager;
            hand.rb = go.AddComponent<Rigidbody>();
            hand.palmPositionTransform = Child(go.transform, "Palm", at + new Vector3(0, 0, 0.03f));
            hand.Controller = new GameObject($"Controller ({side})").AddComponent<BaseController>();
            hand.Controller.haptor = new Haptor();
            return hand;
        }

        // A rifle about 1 m long with a stock and a handguard, its muzzle along +Z.
        public static Gun Rifle(string name, Vector3 at) => MakeGun(name, at, new Vector3(0, 0.015f, 0.51f), new Vector3(0, -0.07f, -0.08f),
            (Vector3.zero, new Vector3(0.05f, 0.08f, 0.3f)),                          // receiver
            (new Vector3(0, 0.015f, 0.33f), new Vector3(0.025f, 0.025f, 0.36f)),     // barrel
            (new Vector3(0, 0, 0.28f), new Vector3(0.05f, 0.05f, 0.22f)),            // handguard
            (new Vector3(0, -0.02f, -0.32f), new Vector3(0.04f, 0.11f, 0.34f)),      // stock
            (new Vector3(0, -0.08f, -0.08f), new Vector3(0.03f, 0.09f, 0.04f)));     // grip

        // A pistol 18 cm long.
        public static Gun Pistol(string name, Vector3 at) => MakeGun(name, at, new Vector3(0, 0, 0.09f), new Vector3(0, -0.05f, -0.05f),
            (Vector3.zero, new Vector3(0.03f, 0.035f, 0.18f)),                        // slide
            (new Vector3(0, -0.06f, -0.06f), new Vector3(0.03f, 0.09f, 0.035f)));    // grip

        // A gun 7 cm long, too small for a strap.
        public static Gun Derringer(string name, Vector3 at) => MakeGun(name, at, new Vector3(0, 0, 0.035f), new Vector3(0, -0.02f, -0.03f),
            (Vector3.zero, new Vector3(0.02f, 0.025f, 0.07f)),
            (new Vector3(0, -0.03f, -0.025f), new Vector3(0.015f, 0.04f, 0.02f)));

        public static Gun MakeGun(string name, Vector3 at, Vector3 muzzle, Vector3 trigger, params (Vector3 centre, Vector3 size)[] parts)
        {
            var root = new GameObject(name);
            root.transform.position = at;
            var gun = root.AddComponent<Gun>();
            gun.host = root.AddComponent<InteractableHost>();
            gun.host.Rb = root.AddComponent<Rigidbody>();
            gun.host.Rb.mass = 3f;
            foreach (var (centre, size) in parts) Box(root.transform, name + " part", at + centre, size);
            gun.firePointTransform = Child(root.transform, "firePoint", at + muzzle);
            gun.triggerGrip = Child(root.transform, "TriggerGrip", at + trigger).gameObject.AddComponent<Grip>();
            return gun;
        }

        // A solid, drawn box.
        public static GameObject Box(Transform parent, string name, Vector3 at, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material(LitMas);
            return go;
        }

        private static Transform Child(Transform parent, string name, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.position = at;
            return t;
        }

        // Moves the hand so that its palm is at a point.
        public static void PutPalm(Hand hand, Vector3 at) =>
            hand.transform.position += at - hand.palmPositionTransform.position;

        // The hand takes the gun by its trigger grip, and BoneLib's hook fires.
        public static void Grab(Hand hand, Gun gun)
        {
            PutPalm(hand, gun.triggerGrip.transform.position);
            hand.AttachedObject = gun.triggerGrip.gameObject;
            gun.host.Hands.Add(hand);
            Hooking.OnGrabObject?.Invoke(gun.triggerGrip.gameObject, hand);
        }

        public static void Release(Hand hand, Gun gun)
        {
            gun.host.Hands.Remove(hand);
            hand.AttachedObject = null;
        }

        public static void Squeeze(Hand hand, float grip) => hand.Controller._solvedGrip = grip;
    }
}
