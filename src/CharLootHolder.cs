/*
 * Pairs a character's loot entry with its base and enchantment rules elements as raw pointers,
 * optionally flagged as a weapon, and builds a quantity suffix for display from the workspace's
 * loot count and the base element's Count field.
 */
using System;
using System.Windows;

using D20RulesEngine;

namespace CharTracker
{
    public class CharLootHolder
    {
        public unsafe CharLoot* loot;
        public unsafe RulesElement *elem;
        public unsafe RulesElement *ench;

        public unsafe CharLootHolder(CharLoot *_loot, RulesElement *_elem, RulesElement *_ench)
        {
            loot = _loot;
            elem = _elem;
            ench = _ench;
        }

        public bool isWeapon = false;
        public unsafe CharLootHolder(CharLoot* _loot, RulesElement* _elem, RulesElement* _ench, bool _weapon)
            : this(_loot, _elem, _ench)
        {
            isWeapon = _weapon;
        }
        
        public unsafe string GetCountStr(D20Workspace workspace)
        {
            string sCount = workspace.RulesElementField(elem, "Count");
            int count = (int)((null == sCount) ? 0 : AlviVik.XAMLUtilities.NumberHelpers.TryParseInt(sCount));

            // When Count parses above zero it multiplies the loot count, e.g. 3 held with Count 20
            // gives " (60)"; otherwise the plain loot count is used, and totals of 1 or less give
            // an empty string.
            int lootCount = ((count > 0) ? (workspace.CharLootCount(loot) * count) : workspace.CharLootCount(loot));

            if (lootCount < 1) return String.Empty;
            if (lootCount == 1) return String.Empty;

            return " (" + (lootCount).ToString() + ")";
        }
    }

}
