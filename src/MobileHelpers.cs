/*
 * Defines small helper types: a record of where a panel should be placed (a page, a stack panel, a
 * length and a flag), a pair of ints, and a string map kept as two parallel lists that are matched
 * by index.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace CharTracker
{
    public class PanelPlacementInfo
    {
        public PageLayout pageToAddTo;
        public StackPanel spToAddTo;
        /// <summary>
        /// Starts at 10000.0 and allPagesZero starts true, so a new instance holds these values
        /// until a caller sets them.
        /// </summary>
        public double curShortLen = 10000.0;
        public bool allPagesZero = true;
    }

    public class IntIntHash
    {
        public int i1, i2;
        public IntIntHash(int _i1,int _i2)  { i1=_i1; i2=_i2; }
    }

    public class HashTable
    {
        /// <summary>
        /// Adds to both lists with no duplicate check, so after a repeated key Lookup still finds
        /// the first value added.
        /// </summary>
        public void Add(string key, string value) { _keys.Add(key); _values.Add(value); }
        public string Lookup(string key) {
            int i = _keys.IndexOf(key);
            if ((i>=0)&&(i<_values.Count)) return _values[i];
            return null;
        }
        public string ReverseLookup(string value)  {
            int i = _values.IndexOf(value);
            if ((i >= 0) && (i < _keys.Count))
                return _keys[i];
            return null;
        }

        /// <summary>
        /// Returns the backing list itself, so a caller who changes it changes this map.
        /// </summary>
        public List<string> GetKeys() { return _keys; }
        public List<string> GetVals() { return _values; }
        public int Count { get { return _keys.Count; } }

        private List<string> _keys = new List<string>();
        private List<string> _values = new List<string>();
    }
}
