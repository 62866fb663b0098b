// Stand-in for BoneLib: the level hooks, the player's rig and the BoneMenu. The host invokes the
// hooks; a page keeps its elements and sub-page links in order, and setting an element's Value
// calls its callback, as a player's pick in the menu does.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo { }

    public static class Hooking
    {
        public static Action<LevelInfo> OnLevelLoaded;
        public static Action OnLevelUnloaded;
    }

    public static class Player
    {
        public static RigManager RigManager { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public Element(string name) { ElementName = name; }
        public string ElementName { get; set; }
    }

    public abstract class ValueElement<T> : Element
    {
        private readonly Action<T> _callback;
        private T _value;

        protected ValueElement(string name, T value, Action<T> callback) : base(name) { _value = value; _callback = callback; }

        public T Value { get => _value; set { _value = value; _callback?.Invoke(value); } }
    }

    public sealed class BoolElement : ValueElement<bool>
    {
        public BoolElement(string name, bool value, Action<bool> callback) : base(name, value, callback) { }
    }

    public sealed class FloatElement : ValueElement<float>
    {
        public FloatElement(string name, float value, Action<float> callback) : base(name, value, callback) { }
    }

    public sealed class EnumElement : ValueElement<Enum>
    {
        public EnumElement(string name, Enum value, Action<Enum> callback) : base(name, value, callback) { }
    }

    public sealed class StringElement : ValueElement<string>
    {
        public StringElement(string name, string value, Action<string> callback) : base(name, value, callback) { }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        public FunctionElement(string name, Action callback) : base(name) { _callback = callback; }
        public void OnElementSelected() => _callback?.Invoke();
    }

    public sealed class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name) { LinkedPage = page; }
        public Page LinkedPage { get; }
    }

    public sealed class Page
    {
        public static Page Root { get; } = new Page("Root");

        private Page(string name) { Name = name; }

        public string Name { get; }
        public List<Element> Elements { get; } = new List<Element>();

        private T Add<T>(T e) where T : Element { Elements.Add(e); return e; }

        /// <summary>
        /// The colour argument is dropped here and in every Create method; BoneLib keeps it to tint
        /// the element.
        /// </summary>
        public Page CreatePage(string name, Color color)
        {
            var p = new Page(name);
            Add(new PageLinkElement(p));
            return p;
        }
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, startValue, callback));
        /// <summary>
        /// Increment, minimum and maximum are dropped here; BoneLib's float element keeps them for
        /// stepping its value in the menu.
        /// </summary>
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, startValue, callback));
        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) => Add(new EnumElement(name, startValue, callback));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));
        public StringElement CreateString(string name, Color color, string startValue, Action<string> callback) => Add(new StringElement(name, startValue, callback));
    }
}
