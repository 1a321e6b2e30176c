// Stand-in for the host: the game's rig, hand, controller, gun and avatar components, keeping what the
// host sets and counting the haptic pulses they get. Not the game's own types.
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public enum Handedness { LEFT, RIGHT }

    public class RigManager : MonoBehaviour { }

    public class PhysicsRig : MonoBehaviour { }

    public class Grip : MonoBehaviour { }

    public class Haptor
    {
        public int Taps, Knocks;
        public void Haptic_Tap() => Taps++;
        public void Haptic_Knock() => Knocks++;
    }

    public class BaseController : MonoBehaviour
    {
        // The controller's readings, set by the host.
        public float _solvedGrip, GripForce, MiddleCurl;
        public Haptor haptor;
        public int HapticActions;

        public float GetGripForce() => GripForce;
        public float GetMiddleCurlAxis() => MiddleCurl;
        public void HapticAction(float delay, float duration, float frequency, float amplitude) => HapticActions++;
    }

    public class Hand : MonoBehaviour
    {
        public Handedness handedness;
        public BaseController Controller;
        public Transform palmPositionTransform;
        public Rigidbody rb;
        public RigManager manager;
        // What the hand holds, set by the host.
        public GameObject AttachedObject;

        public bool HasAttachedObject() => AttachedObject != null;
    }

    public class InteractableHost : MonoBehaviour
    {
        public Rigidbody Rb;
        // The hands holding it, set by the host.
        public readonly List<Hand> Hands = new List<Hand>();

        public bool IsAttached => Hands.Count > 0;
        public int HandCount() => Hands.Count;
        public Hand GetHand(int index) => Hands[index];
    }

    public class Gun : MonoBehaviour
    {
        public InteractableHost host;
        public Transform firePointTransform;
        public Grip triggerGrip;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    // The mod imports this namespace; nothing in it is called.
    public class MarrowBody : MonoBehaviour { }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Animator animator;
        public float height;
    }
}
