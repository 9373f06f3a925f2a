using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace CharTracker
{
    /// <summary>
    /// Carries one placement decision: the page and stack panel picked for a panel, plus the
    /// running values used while picking.
    /// </summary>
    public class PanelPlacementInfo
    {
        public PageLayout pageToAddTo;
        public StackPanel spToAddTo;
        public double curShortLen = 10000.0;
        public bool allPagesZero = true;
    }

    public class IntIntHash
    {
        public int i1, i2;
        public IntIntHash(int _i1,int _i2)  { i1=_i1; i2=_i2; }
    }

    /// <summary>
    /// Two parallel lists act as a two-way string map. Entry i of one list pairs with entry i of
    /// the other, so both lists must only grow together through Add.
    /// </summary>
    public class HashTable
    {
        /// <summary>
        /// Duplicates are kept, and lookups return the pair added first.
        /// </summary>
        public void Add(string s1, string s2) { _list1.Add(s1); _list2.Add(s2); }
        public string Lookup(string s1) {
            int i = _list1.IndexOf(s1);
            if ((i>=0)&&(i<_list2.Count)) return _list2[i];
            return null;
        }
        public string ReverseLookup(string s2)  {
            int i = _list2.IndexOf(s2);
            if ((i >= 0) && (i < _list1.Count))
                return _list1[i];
            return null;
        }

        /// <summary>
        /// These return the internal lists, not copies. Adding or removing through them breaks the
        /// index pairing.
        /// </summary>
        public List<string> GetKeys() { return _list1; }
        public List<string> GetVals() { return _list2; }
        public int Count { get { return _list1.Count; } }

        private List<string> _list1 = new List<string>();
        private List<string> _list2 = new List<string>();
    }
}
