// Stand-in for the host: BoneLib's player handles, its hooks (fired by the host) and BoneMenu's pages
// and elements (pressed by the host as the player would). Not BoneLib itself.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    // What the host sets for the player it spawned.
    public static class Player
    {
        public static Transform Chest { get; set; }
        public static Transform Head { get; set; }
        public static Il2CppSLZ.VRMK.Avatar Avatar { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static RigManager RigManager { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
    }

    // Plain delegates, so the host can fire them and clear them between runs.
    public static class Hooking
    {
        public static Action<GameObject, Hand> OnGrabObject;
        public static Action OnLevelUnloaded;
        public static Action<Il2CppSLZ.VRMK.Avatar> OnSwitchAvatarPostfix;
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; }
        public Color ElementColor { get; }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }
        public bool Value { get; private set; }
        public void Set(bool value) { Value = value; _callback?.Invoke(value); }
    }

    public class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; _callback = callback; }
        public Enum Value { get; private set; }

        // The value the player picks, by the name the menu shows.
        public void Pick(string name)
        {
            Value = (Enum)Enum.Parse(Value.GetType(), name);
            _callback?.Invoke(Value);
        }
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }
        public void Press() => _callback?.Invoke();
    }

    public class Page : Element
    {
        public Page(string name, Color color) : base(name, color) { }

        public static Page Root { get; set; } = new Page("Root", Color.white);
        public List<Element> Elements { get; } = new List<Element>();

        /// <summary>
        /// maxElements and createLink are ignored in this stub, which only adds the new page to
        /// this page's elements; in BoneLib createLink also puts a link to the new page on this
        /// one.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements, bool createLink) => Add(new Page(name, color));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        public T Find<T>(string name) where T : Element => (T)Elements.Find(e => e is T && e.ElementName == name);

        private T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
    }
}
