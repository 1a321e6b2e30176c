/*
 * Drives the mod the way the host would. Each test calls Load, builds guns through Game, and
 * advances with Run or single Game.Frame(Mod) calls. It then checks what the mod left behind:
 * strap renderers, rope points, joints, rigidbody drag, ignored collider pairs, log lines and the
 * preferences file. Hooks are fired by calling the Hooking delegates that Load must have set, and
 * the menu is driven through the elements Load built. Helpers such as Strapped, SlingOf, Rope,
 * Joints, Measured and Count come from the Scene base.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using StandInGame;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WeaponSling.Tests
{
    /// <summary>One test for each job in JOBS.md, driven as the host drives the mod.</summary>
    public class JobTests : Scene
    {
        [Fact]
        public void Load_CreatesPreferencesWithSavedValuesHooksAndMenu()
        {
            // The file is written before Load and sets only AutoSling and Style. Enabled and
            // SlingsOnAllGuns coming back true shows that missing entries keep their defaults
            // while saved ones are read in.
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, "[WeaponSling]\nAutoSling = false\nStyle = \"Metal\"\n");
            Load();

            Assert.True(Main.Enabled.Value);
            Assert.True(Main.SlingsOnAllGuns.Value);
            Assert.False(Main.AutoSling.Value);
            Assert.Equal("Metal", Main.Style.Value);
            Assert.NotNull(Hooking.OnGrabObject);
            Assert.NotNull(Hooking.OnLevelUnloaded);
            Assert.NotNull(Hooking.OnSwitchAvatarPostfix);
            // The order of the menu elements is asserted too, so adding or reordering one breaks
            // this line.
            Assert.Equal(new[] { "Enabled", "Slings On All Guns", "Auto Sling", "Strap Style", "Calibrate", "Drop Slung Gun" },
                         Menu.Elements.Select(e => e.ElementName));
            Assert.Equal(StrapStyle.Metal, Menu.Find<EnumElement>("Strap Style").Value);
            Assert.Contains("[WeaponSling] WeaponSling v1.0.6 by ValleTro loaded.", Log);
        }

        [Fact]
        public void StrapEveryGunNearby_StrapsGunsRejectsOthersOnceAndDropsDestroyedOnes()
        {
            Load();
            // Rifle and pistol qualify. The Derringer is refused as too small and SPAWN_GUN for
            // its name. Beyond, 26 m out, is still unstrapped after 6 s.
            var rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            var pistol = Game.Pistol("Pistol", new Vector3(-0.6f, 1f, 0.5f));
            var small = Game.Derringer("Derringer", new Vector3(0f, 1f, 1f));
            var spawn = Game.Pistol("SPAWN_GUN", new Vector3(0.6f, 1f, 1.2f));
            var far = Game.Rifle("Beyond", new Vector3(0f, 1f, 26f));
            Run(6f);

            Assert.True(Strapped(rifle) && Strapped(pistol));
            Assert.False(Strapped(small) || Strapped(spawn) || Strapped(far));
            Assert.Equal(2, Straps().Length);
            Assert.Equal(2, rifle.GetComponentsInChildren<MeshRenderer>(true).Count(r => r.name == "WeaponSling Swivel Loop"));
            // Each refusal appears exactly once after 6 s of running, so a refused gun is not
            // logged again on later passes.
            Assert.Equal(1, Count("No sling on 'Derringer': too small (0.07 m)."));
            Assert.Equal(1, Count("No sling on 'SPAWN_GUN': spawn tool, not a weapon."));

            // One frame after the pistol is destroyed, its strap is gone and only the rifle's
            // remains.
            Object.Destroy(pistol.gameObject);
            Game.Frame(Mod);
            Assert.Single(Straps());
        }

        [Fact]
        public void LooseStrap_HangsBelowItsSwivelsRestsOnTheFloorAndComesToRest()
        {
            Load();
            var rifle = Game.Rifle("Rifle", new Vector3(1f, 0.25f, 1f));
            // A rail under the middle of another rifle's strap, clear of the ray down from its front end.
            var railed = Game.Rifle("Railed", new Vector3(-1f, 0.8f, 1f));
            Game.Box(null, "Rail", new Vector3(-1f, 0.3f, 0.85f), new Vector3(0.2f, 0.6f, 0.3f));
            Run(8f);
            var hung = Rope(SlingOf(railed));
            // The rail spans y 0 to 0.6 and z 0.70 to 1.00 (centre 0.3 and 0.85, half sizes 0.3
            // and 0.15). Rope points between z 0.71 and 0.99 must therefore stay above 0.6, lying
            // on the rail rather than sagging through it.
            Assert.All(hung.Where(p => p.z > 0.71f && p.z < 0.99f), p => Assert.True(p.y > 0.6f));
            var sling = SlingOf(rifle);
            var rope = Rope(sling);

            Assert.Equal(SlingState.Loose, sling.State);
            // The lowest point must lie more than 10 cm below the lower end, rope[0] or
            // rope[Sling.N - 1], so the strap sags instead of running straight.
            Assert.True(rope.Min(p => p.y) < Math.Min(rope[0].y, rope[Sling.N - 1].y) - 0.1f);
            // Every point stays above y 0 and the lowest comes within 1 cm of it, so the strap
            // lies on the floor without passing through.
            Assert.All(rope, p => Assert.True(p.y > 0f));
            Assert.True(rope.Min(p => p.y) < 0.01f);
            // The copy keeps the old points; an identical rope after one more frame means the
            // strap has settled.
            var before = (Vector3[])rope.Clone();
            Game.Frame(Mod);
            Assert.Equal(before, Rope(sling));
        }

        [Fact]
        public void WearByGrabbing_HeldGunsStrapRunsOverTheShoulderOppositeTheHand()
        {
            Load();
            var rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            Run(1f);
            Game.Grab(Rig.Right, rifle);
            // Held by the handguard, so only the grabbing hand picks the shoulder.
            Game.PutPalm(Rig.Right, rifle.transform.position + new Vector3(0f, 0f, 0.28f));
            Run(1f);

            var sling = SlingOf(rifle);
            Assert.Equal(SlingState.Held, sling.State);
            Assert.True(sling.Worn);
            var body = Measured();
            // With the right hand on the trigger grip, the rope's shoulder point must match
            // Shoulder(true) to three decimals. After the hand switch below it must match
            // Shoulder(false).
            Assert.Equal(0f, Vector3.Distance(Rope(sling)[Sling.ShoulderIdx], body.Shoulder(true)), 3);

            // The left hand takes over the trigger grip: the strap moves to the right shoulder.
            Game.Release(Rig.Right, rifle);
            Game.Grab(Rig.Left, rifle);
            Run(1f);
            Assert.Equal(0f, Vector3.Distance(Rope(sling)[Sling.ShoulderIdx], body.Shoulder(false)), 3);
        }

        [Fact]
        public void AutoSling_LetGoWornGunHangsByRampingJointsToTheChest()
        {
            Load();
            var rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            // Drag is read before the mod changes it, so the test can show it was raised while the
            // gun hangs.
            float drag = rifle.host.Rb.drag;
            Run(1f);
            Game.Grab(Rig.Right, rifle);
            Run(0.5f);
            Game.Release(Rig.Right, rifle);
            Game.Frame(Mod);

            // Right after the release there are exactly two joints, both to the chest rigidbody:
            // joint 0 anchored at the shoulder and joint 1 at the rear hang point.
            var joints = Joints(rifle);
            Assert.Equal(2, joints.Length);
            Assert.All(joints, j => Assert.Equal(Rig.ChestRb, j.connectedBody));
            // The springs start between 300 and 320 and reach 2500 a second later, so the hold
            // stiffens over time rather than starting at full strength.
            Assert.All(joints, j => Assert.InRange(j.linearLimitSpring.spring, 300f, 320f));
            var body = Measured();
            var chest = Rig.ChestRb.transform;
            Assert.Equal(0f, Vector3.Distance(chest.TransformPoint(joints[0].connectedAnchor), body.Shoulder(true)), 3);
            Assert.Equal(0f, Vector3.Distance(chest.TransformPoint(joints[1].connectedAnchor), body.RearHang(true)), 3);
            Assert.True(rifle.host.Rb.drag > drag);
            var gunCollider = rifle.GetComponentInChildren<Collider>();
            // While the gun hangs, collision between its collider and the chest's collider is
            // switched off.
            Assert.True(Physics.GetIgnoreCollision(gunCollider, Rig.ChestRb.GetComponent<Collider>()));

            Run(1f);
            Assert.All(Joints(rifle), j => Assert.Equal(2500f, j.linearLimitSpring.spring));
            Assert.Equal(SlingState.Hanging, SlingOf(rifle).State);
        }

        [Fact]
        public void GrabTheStrap_HoldsTheGunByTheHandAndWearsItOnReleaseAtTheShoulder()
        {
            Load();
            var rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            Run(3f);
            var sling = SlingOf(rifle);
            SqueezeOnStrap(sling, 8);
            // The hand is not on the strap 0.05 s after the squeeze but is by 0.15 s, with one
            // haptic tap, so the grab does not register in the first frames.
            Run(0.05f);
            Assert.Null(sling.StrapHand);
            Run(0.1f);

            Assert.Equal(Rig.Left, sling.StrapHand);
            Assert.Equal(1, Rig.Left.Controller.haptor.Taps);
            Assert.Equal(SlingState.StrapInHand, sling.State);
            // While the strap is in the hand, both joints tie the gun to the left hand's rigidbody
            // instead of the chest.
            Assert.All(Joints(rifle), j => Assert.Equal(Rig.Left.rb, j.connectedBody));

            var body = Measured();
            // Letting go with the palm 5 cm up and 5 cm along +X from Shoulder(true) counts as at
            // the shoulder. The gun is worn and hangs, with one knock on the controller.
            Game.PutPalm(Rig.Left, body.Shoulder(true) + new Vector3(0.05f, 0.05f, 0f));
            Game.Squeeze(Rig.Left, 0f);
            Run(0.1f);
            Assert.Null(sling.StrapHand);
            Assert.True(sling.Worn);
            Assert.Equal(1, Rig.Left.Controller.haptor.Knocks);
            Assert.Equal(SlingState.Hanging, sling.State);
        }

        [Fact]
        public void FitTheBody_ANewAvatarIsMeasuredAgain()
        {
            Load();
            Run(0.1f);
            // Shoulders 36 cm apart give 0.36 / 0.33 ≈ 1.09. Moving the upper arms to x = ±0.25
            // makes 50 cm, and 0.50 / 0.33 ≈ 1.52.
            Assert.Contains("(skeleton, shoulders 36 cm apart): size x1.09", Log);

            var bones = Rig.Avatar.animator.Bones;
            bones[HumanBodyBones.LeftUpperArm].position = new Vector3(-0.25f, 1.44f, 0f);
            bones[HumanBodyBones.RightUpperArm].position = new Vector3(0.25f, 1.44f, 0f);
            // Firing the switch hook with the same avatar is what has its moved bones measured
            // again.
            Hooking.OnSwitchAvatarPostfix(Rig.Avatar);
            Run(0.1f);
            Assert.Contains("(skeleton, shoulders 50 cm apart): size x1.52, torso radius 23 cm.", Log);
        }

        [Fact]
        public void Menu_EachElementActsAndIsSaved()
        {
            Load();
            var rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            var pistol = Game.Pistol("Pistol", new Vector3(-0.6f, 1f, 0.5f));
            Run(1f);
            WearByGrab(rifle);

            Menu.Find<EnumElement>("Strap Style").Pick("Glossy");
            // Every strap renderer takes the Glossy material at once, and the choice is already in
            // the preferences file.
            Assert.All(Straps(), r => Assert.Equal("WeaponSling Strap Glossy", r.sharedMaterial.name));
            Assert.Contains("Style = \"Glossy\"", File.ReadAllText(MelonPreferences.FilePath));

            // Turning this off strips the pistol's strap within one frame while the worn rifle
            // keeps its own. Turning it back on straps the pistol again within one frame.
            Menu.Find<BoolElement>("Slings On All Guns").Set(false);
            Game.Frame(Mod);
            Assert.True(Strapped(rifle) && !Strapped(pistol));
            Menu.Find<BoolElement>("Slings On All Guns").Set(true);
            Game.Frame(Mod);
            Assert.True(Strapped(pistol));
            Assert.Contains("SlingsOnAllGuns = true", File.ReadAllText(MelonPreferences.FilePath));

            Menu.Find<BoolElement>("Auto Sling").Set(false);
            Assert.False(Main.AutoSling.Value);
            Assert.Contains("AutoSling = false", File.ReadAllText(MelonPreferences.FilePath));

            // Counted before the press, so calibrations logged earlier don't affect the check for
            // exactly one new line.
            int calibrated = Count("Calibrated to avatar");
            Menu.Find<FunctionElement>("Calibrate").Press();
            Assert.Equal(calibrated + 1, Count("Calibrated to avatar"));
            Assert.Contains("Calibrated: body measured, guns will be re-measured.", Log);
            // Straight after calibrating, the pistol is without a strap while the worn rifle keeps
            // its own, in line with the logged re-measuring of guns.
            Assert.True(Strapped(rifle) && !Strapped(pistol));

            // Within one frame the rifle is no longer worn and has no joints.
            Menu.Find<FunctionElement>("Drop Slung Gun").Press();
            Game.Frame(Mod);
            Assert.False(SlingOf(rifle).Worn);
            Assert.Empty(Joints(rifle));

            // With Enabled off, 3 s of running leave no strap at all; switched back on, a single
            // frame restores both the rifle's and the pistol's.
            Menu.Find<BoolElement>("Enabled").Set(false);
            Run(3f);
            Assert.Empty(Straps());
            Assert.Contains("Enabled = false", File.ReadAllText(MelonPreferences.FilePath));
            Menu.Find<BoolElement>("Enabled").Set(true);
            Game.Frame(Mod);
            Assert.Equal(2, Straps().Length);
        }

        [Fact]
        public void LevelChange_RemovesStrapsHardwareAndJointsAndRestoresTheGun()
        {
            Load();
            var rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            float drag = rifle.host.Rb.drag;
            Run(1f);
            WearByGrab(rifle);
            Assert.NotEmpty(Joints(rifle));

            // No frame runs after the unload hook, so everything checked below must be undone
            // inside the call itself.
            Hooking.OnLevelUnloaded();

            Assert.Empty(Straps());
            Assert.DoesNotContain(rifle.GetComponentsInChildren<MeshRenderer>(true), r => r.name.StartsWith("WeaponSling"));
            Assert.Empty(Joints(rifle));
            // Drag goes back to the value read before the mod touched the gun, and the chest
            // collider pair is no longer ignored.
            Assert.Equal(drag, rifle.host.Rb.drag);
            Assert.False(Physics.GetIgnoreCollision(rifle.GetComponentInChildren<Collider>(), Rig.ChestRb.GetComponent<Collider>()));
        }

        [Fact]
        public void Errors_AreLoggedAtARateAndAFailingStrapIsDroppedForGood()
        {
            Load();
            var rifle = Game.Rifle("Rifle", new Vector3(0.6f, 1f, 0.5f));
            Run(1f);
            // Makes every update of this strap fail.
            var sling = SlingOf(rifle);
            // These private field names are reached by reflection, so renaming them in Sling
            // breaks this test.
            SetField(sling, "_ignored", null);
            SetField(sling, "_restorePending", true);

            Run(1f);
            // One second of failing updates logs exactly five warnings and removes the sling.
            Assert.Equal(5, Count("[Warning] Problem in sling update"));
            Assert.Null(SlingOf(rifle));
            // Three more seconds without a new strap shows the failed gun is not picked up again
            // by later passes.
            Run(3f);
            Assert.False(Strapped(rifle));
        }
    }
}
