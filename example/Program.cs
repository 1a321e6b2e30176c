// The example host: plays MelonLoader, BoneLib, the game and the player around the mod, on the
// stand-ins in stubs/. What it prints besides the mod's own log is what the host sees in its scene.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using StandInGame;
using UnityEngine;
using Object = UnityEngine.Object;

// Drives the mod through one scripted session and prints what the scene shows after each step: mod
// load, level spawn, frames advanced by Game.Run and Game.Frame, hand grabs and squeezes, menu
// presses, BoneLib hooks and the saved preferences. The steps share one scene, so each reads state
// the earlier ones left, such as the rifle's joints or the shoulder positions captured in step 4.
// The helpers at the end recognise the mod's objects only by renderer name. Deleting the
// preferences file first makes every CreateEntry find no saved value and start from its default.
if (File.Exists(MelonPreferences.FilePath)) File.Delete(MelonPreferences.FilePath);

Step("1. MelonLoader loads WeaponSling.dll");
var mod = MelonMod.Load(Assembly.Load("WeaponSling"));
// Find gives null when no page has that name, and the next line then throws on page.ElementName.
var page = Page.Root.Find<Page>("WeaponSling");
Host($"menu page '{page.ElementName}' with {page.Elements.Count} elements; hooks: grab {Hooking.OnGrabObject != null}, unload {Hooking.OnLevelUnloaded != null}, avatar {Hooking.OnSwitchAvatarPostfix != null}");

Step("2. The level loads: the player, a floor and five guns");
var rig = Game.SpawnPlayer();
Game.Floor();
var rifle = Game.Rifle("Rifle_Carbine", new Vector3(0.6f, 1f, 0.5f));
var pistol = Game.Pistol("Pistol_Compact", new Vector3(-0.6f, 1f, 0.5f));
var small = Game.Derringer("Pistol_Derringer", new Vector3(0f, 1f, 1f));
var spawnGun = Game.Pistol("Tool_SPAWN_GUN", new Vector3(0.6f, 1f, 1.2f));
var farRifle = Game.Rifle("Rifle_Far", new Vector3(0f, 1f, 20f));
var guns = new[] { rifle, pistol, small, spawnGun, farRifle };

Step("3. The game runs 4 s at 90 frames a second");
Game.Run(mod, 4f);
Host($"{Straps().Length} straps; strapped: {string.Join(", ", guns.Where(Strapped).Select(g => g.name))}");
// StrapNear takes the strap whose world bounds centre lies nearest the gun's origin.
var loose = StrapNear(rifle).bounds;
Host($"the rifle's loose strap hangs from y={loose.max.y:0.00} down to y={loose.min.y:0.00} (its gun at y=1.00, floor at 0)");

Step("4. The right hand grabs the rifle, holds it 1 s and lets go");
Game.Grab(rig.Right, rifle);
Game.Run(mod, 1f);
// Read once here; step 5 reuses leftShoulder as its release point.
var leftShoulder = rig.Avatar.animator.GetBoneTransform(HumanBodyBones.LeftUpperArm).position;
var rightShoulder = rig.Avatar.animator.GetBoneTransform(HumanBodyBones.RightUpperArm).position;
// Nearest measures to the closest strap vertex, not to the surface, and the factor 100 turns
// metres into centimetres.
Host($"held: the strap passes {Nearest(StrapNear(rifle), leftShoulder) * 100f:0} cm from the left upper arm, "
     + $"{Nearest(StrapNear(rifle), rightShoulder) * 100f:0} cm from the right; joints: {Joints(rifle)}");
Game.Release(rig.Right, rifle);
Game.Run(mod, 1f);
Host($"let go: joints: {Joints(rifle)}; drag {rifle.host.Rb.drag:0.0}; ignores the chest: {Physics.GetIgnoreCollision(rifle.GetComponentInChildren<Collider>(), rig.ChestRb.GetComponent<Collider>())}");
var rest = rifle.transform.position;
// For one frame the rifle sits 0.05 m along x and 0.1 m below the chest body, then goes back to
// its rest position so later steps find it where it lay.
rifle.transform.position = rig.ChestRb.position + new Vector3(0.05f, -0.1f, 0f);
Game.Frame(mod);
Host($"rifle pressed into the chest: pushed out with {rifle.host.Rb.AddedForce.magnitude:0} N");
rifle.transform.position = rest;

Step("5. The left hand squeezes beside the rifle's strap, holds it and lets go at the left shoulder");
// Vertex index 40 throws IndexOutOfRangeException on a strap mesh with fewer than 41 vertices.
Game.PutPalm(rig.Left, Vertices(StrapNear(rifle))[5 * 8] + new Vector3(0f, 0f, 0.03f));
Game.Squeeze(rig.Left, 1f);
Game.Run(mod, 0.3f);
Host($"haptic taps on the left: {rig.Left.Controller.haptor.Taps}; joints: {Joints(rifle)}");
// The squeeze set above is still held while the palm moves above the shoulder.
Game.PutPalm(rig.Left, leftShoulder + new Vector3(0f, 0.08f, 0f));
Game.Run(mod, 0.2f);
Game.Squeeze(rig.Left, 0f);
Game.Run(mod, 0.5f);
Host($"let go at the shoulder: joints: {Joints(rifle)}");

Step("6. At the BoneMenu page");
// Enum.Parse throws ArgumentException if the name is not a member of the entry's enum type.
page.Find<EnumElement>("Strap Style").Pick("Glossy");
Host($"strap materials: {string.Join(", ", Straps().Select(r => r.sharedMaterial.name).Distinct())}");
// Set runs the mod's callback at once; the short run after it lets the mod act on the change.
page.Find<BoolElement>("Slings On All Guns").Set(false);
Game.Run(mod, 0.1f);
Host($"Slings On All Guns off: {Straps().Length} straps (on {string.Join(", ", guns.Where(Strapped).Select(g => g.name))})");
page.Find<BoolElement>("Slings On All Guns").Set(true);
Game.Run(mod, 0.1f);
Host($"Slings On All Guns on: {Straps().Length} straps");
// The player switches to a broader avatar; BoneLib's hook fires and the next frame measures it.
var bones = rig.Avatar.animator.Bones;
// Each upper arm moves 7 cm outward, widening the shoulders by 14 cm.
bones[HumanBodyBones.LeftUpperArm].position += new Vector3(-0.07f, 0f, 0f);
bones[HumanBodyBones.RightUpperArm].position += new Vector3(0.07f, 0f, 0f);
Hooking.OnSwitchAvatarPostfix?.Invoke(rig.Avatar);
Game.Frame(mod);
page.Find<FunctionElement>("Calibrate").Press();
Game.Run(mod, 0.1f);
page.Find<FunctionElement>("Drop Slung Gun").Press();
Game.Run(mod, 0.1f);
Host($"Drop Slung Gun: rifle joints: {Joints(rifle)}");
page.Find<BoolElement>("Enabled").Set(false);
Game.Run(mod, 0.1f);
Host($"Enabled off: {Straps().Length} straps");
page.Find<BoolElement>("Enabled").Set(true);
Game.Run(mod, 3f);
Host($"Enabled on: {Straps().Length} straps");

Step("7. The far rifle is carried 40 m off; then the level unloads");
farRifle.transform.position = rig.Head.position + new Vector3(0f, 0f, 40f);
Game.Run(mod, 3f);
Host($"far rifle strapped: {Strapped(farRifle)}; {Straps().Length} straps");
// The counts are read before the guns are destroyed, so they show only what the mod itself undid
// on unload.
Hooking.OnLevelUnloaded?.Invoke();
Host($"level unloading: {Straps().Length} straps, {Object.FindObjectsOfType<ConfigurableJoint>().Length} joints, "
     + $"rifle drag {rifle.host.Rb.drag:0.0}, ignores the chest: {Physics.GetIgnoreCollision(rifle.GetComponentInChildren<Collider>(), rig.ChestRb.GetComponent<Collider>())}");
// Destroy is immediate in this host, so the next frame already runs without the guns.
foreach (var gun in guns) Object.Destroy(gun.gameObject);
Game.Frame(mod);
Host($"level unloaded: {Straps().Length} straps, {Object.FindObjectsOfType<Gun>().Length} guns");

Step("8. The preferences the mod saved");
// Throws FileNotFoundException if nothing saved the preferences after the deletion at start.
Console.Write(File.ReadAllText(MelonPreferences.FilePath));

// Objects in an inactive hierarchy are left out of the count.
static MeshRenderer[] Straps() => Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "WeaponSling Strap").ToArray();
static bool Strapped(Gun gun) => gun.GetComponentsInChildren<MeshRenderer>(true).Any(r => r.name == "WeaponSling Stud");
// First throws InvalidOperationException when no strap exists.
static MeshRenderer StrapNear(Gun gun) => Straps().OrderBy(r => Vector3.Distance(r.bounds.center, gun.transform.position)).First();
static Vector3[] Vertices(MeshRenderer strap)
{
    var verts = strap.GetComponent<MeshFilter>().sharedMesh.vertices;
    return Enumerable.Range(0, verts.Length).Select(i => verts[i]).ToArray();
}
static float Nearest(MeshRenderer strap, Vector3 point) => Vertices(strap).Min(v => Vector3.Distance(v, point));
static string Joints(Gun gun)
{
    var joints = gun.GetComponentsInChildren<ConfigurableJoint>(true);
    return joints.Length == 0 ? "none" : string.Join(", ", joints.Select(j =>
        $"to {j.connectedBody.name} (limit {j.linearLimit.limit:0.00} m, spring {j.linearLimitSpring.spring:0})"));
}
static void Step(string text) => Console.WriteLine($"\n== {text}");
static void Host(string text) => Console.WriteLine($"   host: {text}");
