// Stand-in for Boo's runtime library (Boo.Lang.dll), which no registry serves: a small working
// replacement with only the members that the decompiled game scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Boo.Lang
{
    public class List : List<object>
    {
        public List()
        {
        }

        public List(IEnumerable items)
        {
            foreach (object item in items)
            {
                Add(item);
            }
        }

        public string Join(string separator)
        {
            return string.Join(separator, this);
        }

        public new List Sort()
        {
            base.Sort();
            return this;
        }
    }

    // Boo's Hash, keeping its keys in the order they were added.
    public class Hash : IEnumerable
    {
        /// <summary>
        /// An OrderedDictionary holds the items, where Boo's Hash is a Hashtable whose enumeration
        /// follows no set order. In both, reading a missing key gives null.
        /// </summary>
        private readonly OrderedDictionary items = new OrderedDictionary();

        public object this[object key]
        {
            get { return items[key]; }
            set { items[key] = value; }
        }

        public int Count => items.Count;

        public ICollection Keys => items.Keys;

        public ICollection Values => items.Values;

        public void Add(object key, object value) => items.Add(key, value);

        public bool ContainsKey(object key) => items.Contains(key);

        public void Remove(object key) => items.Remove(key);

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public abstract class GenericGenerator<T> : IEnumerable<T>
    {
        public abstract IEnumerator<T> GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Builtins
    {
        public static IEnumerable<int> range(int begin, int end, int step)
        {
            for (int i = begin; i < end; i += step)
            {
                yield return i;
            }
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class DuckTypedAttribute : Attribute
    {
    }
}
