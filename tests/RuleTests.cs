/*
 * Checks single rules of the mod: how GunShape.Measure refuses guns or places swivels, and how the
 * body is measured with and without a skeleton. It also covers how a worn sling behaves, how
 * SlingManager reads grip, times grabs, sweeps and rate-limits errors, and how StrapLooks parses
 * styles and builds materials. Every class except StrapLooksTests derives from Scene and calls
 * Load in its constructor. xUnit builds a new instance for each test, so each test runs its own
 * Load, and SlingTests also gets a rifle after one second of running.
 */
using System;
using System.Linq;
using Il2CppSLZ.Marrow;
using StandInGame;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WeaponSling.Tests
{
    public class GunShapeTests : Scene
    {
        public GunShapeTests() { Load(); }

        [Fact]
        public void Measure_RefusesWhatCannotBeStrapped()
        {
            // Gives null when Measure accepts the gun and the refusal reason otherwise.
            string Refusal(Gun gun) => GunShape.Measure(gun, gun.host.Rb, 0.1f, out _, out var reason) ? null : reason;

            Assert.Equal("spawn tool, not a weapon", Refusal(Game.Rifle("A SPAWN_GUN", Vector3.zero)));
            var noMuzzle = Game.Rifle("NoMuzzle", Vector3.zero);
            noMuzzle.firePointTransform = null;
            Assert.Equal("no fire point or trigger grip", Refusal(noMuzzle));
            var bare = Game.Rifle("Bare", Vector3.zero);
            foreach (var c in bare.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            Assert.Equal("no colliders to measure", Refusal(bare));
            var forward = Game.Rifle("GripForward", Vector3.zero);
            // The grip is set 5 cm below and only 3 cm behind the muzzle along z, and Measure
            // still gives this reason.
            forward.triggerGrip.transform.position = forward.firePointTransform.position + new Vector3(0f, -0.05f, -0.03f);
            Assert.Equal("trigger grip is not behind the muzzle", Refusal(forward));
            Assert.Equal("too small (0.07 m)", Refusal(Game.Derringer("Small", Vector3.zero)));
            // The only collider box is 2.6 m long along z, reported as too long (2.60 m).
            var pole = Game.MakeGun("Pole", Vector3.zero, new Vector3(0, 0, 1.3f), new Vector3(0, -0.05f, 0f), (Vector3.zero, new Vector3(0.04f, 0.06f, 2.6f)));
            Assert.Equal("too long (2.60 m)", Refusal(pole));
            // All receiver at the back, nothing under the bore ahead of it.
            var stubby = Game.MakeGun("Stubby", Vector3.zero, new Vector3(0, 0, 0.15f), new Vector3(0, -0.05f, -0.14f), (new Vector3(0, 0, -0.12f), new Vector3(0.04f, 0.08f, 0.06f)));
            Assert.Equal("swivels would be too close together", Refusal(stubby));
        }

        [Fact]
        public void Measure_PutsTheRearSwivelUnderTheStockAndTheFrontUnderTheHandguard()
        {
            var at = new Vector3(1f, 1f, 2f);
            var rifle = Game.Rifle("Rifle", at);
            Assert.True(GunShape.Measure(rifle, rifle.host.Rb, 0.1f, out var pts, out _));

            // The numbers below fit together. The rear swivel at z −0.44 is 5 cm ahead of a butt
            // at −0.49, the front one at +0.23 is 28 cm behind a muzzle at +0.51, and −0.49 to
            // +0.51 is the 1.00 m length.
            Assert.Equal(1f, pts.Length, 3);
            // 5 cm ahead of the butt, 4 mm under the stock; 28 cm behind the muzzle, 4 mm under the handguard.
            Assert.Equal(0f, Vector3.Distance(at + new Vector3(0f, -0.079f, -0.44f), pts.Rear), 3);
            Assert.Equal(0f, Vector3.Distance(at + new Vector3(0f, -0.029f, 0.23f), pts.Front), 3);
            Assert.Equal(0f, Vector3.Distance(Vector3.down, pts.Down), 4);
            Assert.Contains("Measured 'Rifle': 1.00 m long, stock 0.41 m. Rear swivel 5 cm from the butt, front swivel 28 cm from the muzzle.", Log);
        }
    }

    public class BodyTests : Scene
    {
        public BodyTests() { Load(); }

        [Fact]
        public void Skeleton_SetsScaleFacingAndShoulders()
        {
            // The avatar turned to face +X.
            var bones = Rig.Avatar.animator.Bones;
            // Arms at z +0.2 and −0.2 put the shoulders 0.4 m apart, so Scale is 0.4 / 0.33 ≈
            // 1.212. With the left arm on +z, the body's right is −z and it faces +x.
            bones[HumanBodyBones.LeftUpperArm].position = new Vector3(0f, 1.44f, 0.2f);
            bones[HumanBodyBones.RightUpperArm].position = new Vector3(0f, 1.44f, -0.2f);
            var body = Measured();

            Assert.True(body.UsingSkeleton);
            Assert.Equal(0.4f / 0.33f, body.Scale, 4);
            Assert.Equal(0f, Vector3.Distance(Vector3.right, body.Forward), 4);
            Assert.Equal(0f, Vector3.Distance(Vector3.back, body.Right), 4);
            // The point 55% of the way from the 1.52 m point to the left upper arm is (0, 1.476,
            // 0.11). It is then raised 5 cm and moved 1 cm back against the facing, each times
            // Scale, giving about (−0.012, 1.537, 0.11).
            Vector3 left = Vector3.Lerp(new Vector3(0f, 1.52f, 0f), new Vector3(0f, 1.44f, 0.2f), 0.55f)
                           + (Vector3.up * 0.05f - Vector3.right * 0.01f) * body.Scale;
            Assert.Equal(0f, Vector3.Distance(left, body.Shoulder(true)), 4);
        }

        [Fact]
        public void WithoutSkeleton_RidesTheRigChestAndHeadSizedFromHeight()
        {
            // With no animator, height is the only size cue: 1.98 / 1.76 = 1.125, logged as x1.13.
            // The head turned toward +x sets the facing.
            Rig.Avatar.animator = null;
            Rig.Avatar.height = 1.98f;
            Rig.Head.rotation = Quaternion.LookRotation(Vector3.right);
            var body = Measured();

            Assert.False(body.UsingSkeleton);
            Assert.Contains("(no usable skeleton, sized from height): size x1.13", Log);
            Assert.Equal(1.98f / 1.76f, body.Scale, 4);
            Assert.Equal(Rig.ChestRb.position, body.Chest);
            Assert.Equal(0f, Vector3.Distance(Vector3.right, body.Forward), 4);
            // The offset from the chest rigidbody is 17 cm up, 11 cm along −z (the right side when
            // facing +x) and 1 cm back, each times 1.125: about (−0.011, 0.191, −0.124).
            Vector3 right = Rig.ChestRb.position + (Vector3.up * 0.17f + Vector3.back * 0.11f - Vector3.right * 0.01f) * body.Scale;
            Assert.Equal(0f, Vector3.Distance(right, body.Shoulder(false)), 4);
        }
    }

    public class SlingTests : Scene
    {
        private readonly Gun _rifle;

        public SlingTests()
        {
            Load();
            _rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            Run(1f);
        }

        [Fact]
        public void AutoSlingOff_LetGoWornGunFallsLoose()
        {
            // With AutoSling off, letting go of a worn gun leaves it loose with no joints at all.
            Main.AutoSling.Value = false;
            WearByGrab(_rifle);
            Assert.Equal(SlingState.Loose, SlingOf(_rifle).State);
            Assert.Empty(Joints(_rifle));
        }

        [Fact]
        public void FindGrab_SkipsTheShoulderAndBackPiecesOfAWornStrap()
        {
            WearByGrab(_rifle);
            Run(1f);
            var sling = SlingOf(_rifle);
            var rope = Rope(sling);

            // Within 2 cm, point 13 on the shoulder and back stretch is not offered as a grab,
            // while points 5 and 19 are, each returned with its own index.
            Assert.False(sling.FindGrab(rope[13], 0.02f, out _, out _));
            Assert.True(sling.FindGrab(rope[5], 0.02f, out int index, out _));
            Assert.Equal(5, index);
            Assert.True(sling.FindGrab(rope[19], 0.02f, out index, out _));
            Assert.Equal(19, index);
        }

        [Fact]
        public void BrokenJoints_AreRebuiltThreeTimesThenTheGunIsDropped()
        {
            WearByGrab(_rifle);
            // Three rounds of destroying both joints each get a rebuilt pair on the next frame.
            // The fourth break drops the gun, logs the message and leaves it loose without joints.
            for (int i = 0; i < 3; i++)
            {
                foreach (var j in Joints(_rifle)) Object.Destroy(j);
                Game.Frame(Mod);
                Assert.Equal(2, Joints(_rifle).Length);
            }
            foreach (var j in Joints(_rifle)) Object.Destroy(j);
            Game.Frame(Mod);

            var sling = SlingOf(_rifle);
            Assert.Contains("Sling joint kept breaking, dropping the gun.", Log);
            Assert.False(sling.Worn);
            Assert.Equal(SlingState.Loose, sling.State);
            Assert.Empty(Joints(_rifle));
        }

        [Fact]
        public void HangingGun_IsPushedOutOfTheTorsoAndBroughtBackWhenItStrays()
        {
            WearByGrab(_rifle);
            var body = Measured();
            // Placed 5 cm along +x and 10 cm under the chest rigidbody, inside the torso, the
            // rifle gets a push of magnitude above 1 toward +x, away from the chest.
            _rifle.transform.position = Rig.ChestRb.position + new Vector3(0.05f, -0.1f, 0f);
            Game.Frame(Mod);
            var force = _rifle.host.Rb.AddedForce;
            Assert.True(force.magnitude > 1f);
            Assert.True(force.x > 0f);

            // At 2 m away the gun counts as strayed. After one frame its centre of mass sits at
            // the hang point, 30 cm below and 18 cm ahead of the chest along +z, each times Scale.
            _rifle.transform.position = Rig.ChestRb.position + new Vector3(2f, 0f, 0f);
            Game.Frame(Mod);
            Vector3 want = body.Chest + (Vector3.down * 0.3f + Vector3.forward * 0.18f) * body.Scale;
            Assert.Equal(0f, Vector3.Distance(want, _rifle.host.Rb.worldCenterOfMass), 3);
        }
    }

    public class SlingManagerTests : Scene
    {
        public SlingManagerTests() { Load(); }

        [Fact]
        public void Grip_PressesPast055AndReleasesBelow03()
        {
            var rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            Run(2f);
            var sling = SlingOf(rifle);

            // A grip of 0.5 is under the 0.55 press point and 0.6 passes it. 0.4 is still above
            // the 0.3 release point and keeps the hold, and 0.29 lets go on the next frame.
            SqueezeOnStrap(sling, 8, 0.5f);
            Run(0.2f);
            Assert.Null(sling.StrapHand);
            Game.Squeeze(Rig.Left, 0.6f);
            Run(0.2f);
            Assert.Equal(Rig.Left, sling.StrapHand);
            Game.Squeeze(Rig.Left, 0.4f);
            Run(0.2f);
            Assert.Equal(Rig.Left, sling.StrapHand);
            Game.Squeeze(Rig.Left, 0.29f);
            Game.Frame(Mod);
            Assert.Null(sling.StrapHand);
        }

        [Fact]
        public void Grab_IsTriedFor04SecondsAfterTheSqueeze()
        {
            var rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            Run(2f);
            var sling = SlingOf(rifle);
            var onStrap = Rope(sling)[8];

            // The palm starts 30 cm under strap point 8 and reaches it 0.2 s after the squeeze,
            // inside the 0.4 s window, so the grab lands. The second time it arrives after 0.5 s,
            // the try has already ended as an empty grab, and the strap is not taken.
            Game.PutPalm(Rig.Left, onStrap + new Vector3(0f, -0.3f, 0f));
            Game.Squeeze(Rig.Left, 1f);
            Run(0.2f);
            Game.PutPalm(Rig.Left, onStrap);
            Game.Frame(Mod);
            Assert.Equal(Rig.Left, sling.StrapHand);

            Game.Squeeze(Rig.Left, 0f);
            Game.Frame(Mod);
            Game.PutPalm(Rig.Left, onStrap + new Vector3(0f, -0.3f, 0f));
            Game.Squeeze(Rig.Left, 1f);
            Run(0.5f);
            Assert.Contains("Empty grab, nearest strap was ", Log);
            Game.PutPalm(Rig.Left, onStrap);
            Run(0.2f);
            Assert.Null(sling.StrapHand);
        }

        [Fact]
        public void Sweep_StrapsSixAtATimeUpToThirty()
        {
            // This makes 40 pistols in rows of eight, with x from −4 to 3 and z from 10 to 14 by
            // integer division. Six are strapped on the first frame, twelve 0.5 s later and thirty
            // at most, so ten never get a strap.
            for (int i = 0; i < 40; i++) Game.Pistol("Pistol " + i, new Vector3(i % 8 - 4f, 1f, 10f + i / 8));
            Game.Frame(Mod);
            Assert.Equal(6, Straps().Length);
            Run(0.5f);
            Assert.Equal(12, Straps().Length);
            Run(4f);
            Assert.Equal(30, Straps().Length);
        }

        [Fact]
        public void LooseStraps_BeyondSixMetresAreSteppedEveryFifthFrame()
        {
            var rifle = Game.Rifle("Rifle", new Vector3(0f, 1f, 10f));
            Run(0.2f);
            // The rope is fetched once and compared with a copy after each frame, which works only
            // because it is the array the strap keeps updating. At 10 m out, 2 of 10 frames change
            // it.
            var rope = Rope(SlingOf(rifle));
            int moved = 0;
            for (int i = 0; i < 10; i++)
            {
                var before = (Vector3[])rope.Clone();
                Game.Frame(Mod);
                if (!before.SequenceEqual(rope)) moved++;
            }
            Assert.Equal(2, moved);
        }

        [Fact]
        public void Sweep_RemovesLooseStrapsBeyond32Metres()
        {
            var rifle = Game.Rifle("Rifle", new Vector3(0f, 1f, 20f));
            Run(1f);
            // 31 m keeps the existing strap and 34 m removes it, yet the 26 m rifle in JobTests is
            // never strapped, so new straps reach less far than kept ones.
            rifle.transform.position = new Vector3(0f, 1f, 31f);
            Run(3f);
            Assert.True(Strapped(rifle));
            rifle.transform.position = new Vector3(0f, 1f, 34f);
            Run(3f);
            Assert.False(Strapped(rifle));
        }

        [Fact]
        public void GrabbingAnotherGun_WearsItUnlessItsSlingIsShort()
        {
            var rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            var pistol = Game.Pistol("Pistol", new Vector3(-0.6f, 1f, 0.5f));
            var second = Game.Rifle("Second", new Vector3(-0.6f, 1f, 1f));
            Run(1f);
            WearByGrab(rifle);

            // Grabbing the pistol leaves the rifle worn and the pistol unworn. Grabbing a second
            // rifle moves the wear from the first rifle to it.
            Game.Grab(Rig.Left, pistol);
            Game.Frame(Mod);
            Assert.True(SlingOf(rifle).Worn);
            Assert.False(SlingOf(pistol).Worn);

            Game.Release(Rig.Left, pistol);
            Game.Grab(Rig.Left, second);
            Game.Frame(Mod);
            Assert.False(SlingOf(rifle).Worn);
            Assert.True(SlingOf(second).Worn);
        }

        [Fact]
        public void ReportError_LogsFiveThenOneEachTenSeconds()
        {
            // Eight reports log five. With unscaledTime at 10.5, the ninth is logged with the
            // running count of 9, and the tenth right after it is held back.
            for (int i = 0; i < 8; i++) Manager.ReportError("test", new InvalidOperationException());
            Assert.Equal(5, Count("[Warning] Problem in test"));
            Time.unscaledTime = 10.5f;
            Manager.ReportError("test", new InvalidOperationException());
            Manager.ReportError("test", new InvalidOperationException());
            Assert.Equal(6, Count("[Warning] Problem in test"));
            Assert.Contains("Problem in test (9 so far)", Log);
        }
    }

    public class StrapLooksTests
    {
        [Fact]
        public void Parse_TakesMemberNamesAnyCaseAndFallsBackToMatte()
        {
            // Any letter case parses; a name that is not a member and a numeric string both fall
            // back to Matte.
            Assert.Equal(StrapStyle.Glossy, StrapLooks.Parse("gLoSsY"));
            Assert.Equal(StrapStyle.Matte, StrapLooks.Parse("Black"));
            Assert.Equal(StrapStyle.Matte, StrapLooks.Parse("7"));
        }

        [Fact]
        public void Get_BuildsOnTheGunsShaderAndCachesTheMaterial()
        {
            var renderer = Game.Box(null, "Gun", Vector3.zero, Vector3.one).GetComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(new Shader("Test/GunShader"));
            var look = StrapLooks.Get(StrapStyle.Metal, renderer);

            // The material keeps the gun renderer's shader. The same style and renderer return the
            // very same Material object, while another style returns a different one.
            Assert.Equal("Test/GunShader", look.Material.shader.name);
            Assert.Same(look.Material, StrapLooks.Get(StrapStyle.Metal, renderer).Material);
            Assert.NotSame(look.Material, StrapLooks.Get(StrapStyle.Matte, renderer).Material);
            Assert.Equal(0.030f, look.Width);
        }
    }
}
