// Stand-in for BoneLib's BoneMenu, the game's in-headset mod menu: a tree of pages that keeps its
// elements, so a host can list them and press them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public string ElementName { get; }
        protected Element(string name) { ElementName = name; }
    }

    public sealed class BoolElement : Element
    {
        public bool Value { get; private set; }
        private readonly Action<bool> _callback;
        internal BoolElement(string name, bool value, Action<bool> callback) : base(name) { Value = value; _callback = callback; }
        public void Press(bool value) { Value = value; _callback?.Invoke(value); }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        internal FunctionElement(string name, Action callback) : base(name) { _callback = callback; }
        public void Press() => _callback?.Invoke();
    }

    public sealed class Page : Element
    {
        public static Page Root { get; } = new Page("BoneMenu");
        public List<Element> Elements { get; } = new List<Element>();

        private Page(string name) : base(name) { }

        public bool TryGetChildPage(string name, out Page page)
        {
            page = Elements.Find(e => e is Page && e.ElementName == name) as Page;
            return page != null;
        }

        /// <summary>
        /// This stub drops the color argument of every Create method, where BoneLib keeps it as the
        /// element's display color.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true) => Add(new Page(name));
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, startValue, callback));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }
}
