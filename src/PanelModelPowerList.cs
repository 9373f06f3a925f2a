/*
 * Builds the power card list. PanelModelPowerList reads the character's powers from the workspace
 * and sorts them into at-will, encounter, daily and utility groups. It pads or trims each group
 * with blank rows to fit a fixed sheet length, then flattens everything into one observable list
 * with header rows between the groups. Each power row holds a raw pointer to its rules element and
 * mirrors its use checkboxes into workspace text strings, so changing IsUsed1 to IsUsed4 writes
 * straight back to the workspace. Power points are shown only when nonzero, and showing them
 * shortens the utility section by one row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using AlviVik.XAMLUtilities;
using RulesEngineCommon;
using D20RulesEngine;

namespace CharTracker
{
    public class PanelModelPowerList : PanelDataModelBase
    {
        /// <summary>
        /// Text shown for power points. It is null when the stat is zero, and UpdatePanel also uses
        /// that null to decide whether the power points line takes space.
        /// </summary>
        private string _powerPoints;
        private ObservableList<PanelItemModelPowerBase> _powerList;

        public string PowerPoints { get { return _powerPoints; } set { UpdatePropertyValue("PowerPoints", ref _powerPoints, value); } }

        [OwnedList()]
        public ObservableList<PanelItemModelPowerBase> PowerList { get { return _powerList; } set { UpdatePropertyValue("PowerList", ref _powerList, value); } }

        public PanelModelPowerList(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type) : base(builder, panel, type)
        {
            PowerList = new ObservableList<PanelItemModelPowerBase>();
            UpdatePanel();
        }

        /// <summary>
        /// Places one power in one of the four caller-supplied lists. The usage text decides the
        /// row's use boxes, while the power type (Utility) or else the usage decides which section
        /// it joins.
        /// </summary>
        public unsafe void AddPower(D20Workspace ws, RulesElement* rulesElem, List<PanelItemModelPower> phAtWill, List<PanelItemModelPower> phEncounter, List<PanelItemModelPower> phDaily, List<PanelItemModelPower> phUtility)
        {
            string powerName = ws.RulesElementName(rulesElem);

            // Any name containing this text anywhere is skipped, so basic attacks never appear in
            // this panel.
            if (powerName.IndexOf(@"Basic Attack") > -1)
                return;

            PowerListingTypes powerUsage;
            string powerUsageString = ws.RulesElementField(rulesElem, @"Power Usage");

            // Encounter (Special) is treated as plain Encounter, both for the usage and for
            // choosing the section below.
            if (powerUsageString == "Encounter (Special)")
                powerUsageString = "Encounter";

            // Any usage other than Daily or Encounter, including an empty or unrecognised one,
            // counts as at-will for the use boxes.
            if (@"Daily" == powerUsageString)
                powerUsage = PowerListingTypes.Daily;
            else if (@"Encounter" == powerUsageString)
                powerUsage = PowerListingTypes.Encounter;
            else
                powerUsage = PowerListingTypes.AtWill;

            string powerType = ws.RulesElementField(rulesElem, @"Power Type");

            // Only a Utility type is kept; every other type is replaced by the usage text. For
            // example, a power of type Attack with usage Daily goes to the daily list.
            if (@"Utility" != powerType)
                powerType = powerUsageString;

            // A usage text matching none of these four, such as an unrecognised value, puts the
            // power in no list. At-will rows get no spellbook flag, while the other three sections
            // pass true.
            if (@"At-Will" == powerType)
                phAtWill.Add(new PanelItemModelPower(ws, PowerListingTypes.AtWill, powerUsage, rulesElem, powerName, false));
            else if (@"Encounter" == powerType)
                phEncounter.Add(new PanelItemModelPower(ws, PowerListingTypes.Encounter, powerUsage, rulesElem, powerName, true));
            else if (@"Daily" == powerType)
                phDaily.Add(new PanelItemModelPower(ws, PowerListingTypes.Daily, powerUsage, rulesElem, powerName, true));
            else if (@"Utility" == powerType)
                phUtility.Add(new PanelItemModelPower(ws, PowerListingTypes.Utility, powerUsage, rulesElem, powerName, true));
        }

        public override unsafe void UpdatePanel()
        {
            D20Workspace ws = Builder.Workspace;

            int powerPoints = ws.GetCharStat("Power Points");
            // A stat of zero gives null rather than "0", which hides the line.
            PowerPoints = (0 == powerPoints) ? null : powerPoints.ToString();

            // Cleared and refilled so the same observable list instance is kept.
            PowerList.Clear();

            List<PanelItemModelPower> atWillPowers = new List<PanelItemModelPower>();
            List<PanelItemModelPower> encounterPowers = new List<PanelItemModelPower>();
            List<PanelItemModelPower> dailyPowers = new List<PanelItemModelPower>();
            List<PanelItemModelPower> utilityPowers = new List<PanelItemModelPower>();

            // Second Wind is added first so it heads the encounter list. With a null element it
            // gets one use, which is the hit point panel's second wind flag.
            if (_parent.ParentDisplay.ShowOptionalCards)
                encounterPowers.Add(new PanelItemModelPower(ws, PowerListingTypes.Encounter, PowerListingTypes.Encounter, null, "Second Wind", false));

            // Iteration starts from null and passes each returned element back in, stopping when
            // the workspace returns null. Only elements of the stock power type are visited, in
            // workspace order.
            for (CharElement* e = null; null != (e = ws.IterateCharElements(e, ws.StockTypePower()));)
            {
                RulesElement* rulesElem = ws.CharToRulesElement(e);
                AddPower(ws, rulesElem, atWillPowers, encounterPowers, dailyPowers, utilityPowers);
            }

            /*
             * Each category is padded with blank rows up to a minimum, then blank rows are
             * trimmed one category at a time until the whole list fits on the sheet.
             * A line less is available for utility powers when power points are shown.
             */

            int utilityMinimum = 8;

            // utilityMinimum also feeds maxEntries below, so the row budget is 26 without power
            // points and 25 with them.
            if (PowerPoints != null)
                --utilityMinimum;

            // Each group gets at least 6 rows (utility at least utilityMinimum), and a group with
            // more powers than that keeps all of them as the starting count.
            int atWillCount = (atWillPowers.Count > 6) ? atWillPowers.Count : 6;
            int encounterCount = (encounterPowers.Count > 6) ? encounterPowers.Count : 6;
            int dailyCount = (dailyPowers.Count > 6) ? dailyPowers.Count : 6;
            int utilityCount = (utilityPowers.Count > utilityMinimum) ? utilityPowers.Count : utilityMinimum;

            // The budget equals the sum of the minimums, 6 + 6 + 6 + utilityMinimum, so trimming
            // only happens when some group has more powers than its minimum.
            int maxEntries = 18 + utilityMinimum;
            int entriesNeeded = atWillCount + encounterCount + dailyCount + utilityCount;
            bool foundOne = false;

            // Each pass removes at most one blank row per group, in the order at-will, encounter,
            // daily, utility, and stops once the budget is met. Example without power points: 9
            // at-will, 2 encounter, 1 daily and 3 utility powers give counts 9, 6, 6, 8, which is
            // 29 rows against a budget of 26. At-will has no blanks, so one pass takes a blank
            // each from encounter, daily and utility, and the counts end at 9, 5, 5, 7.
            while (entriesNeeded > maxEntries)
            {
                foundOne = false;

                /* Trim blank rows while the list is too long */
                if (atWillCount > atWillPowers.Count)
                {
                    --atWillCount;
                    --entriesNeeded;
                    foundOne = true;
                }

                if (entriesNeeded == maxEntries)
                    break;

                if (encounterCount > encounterPowers.Count)
                {
                    --encounterCount;
                    --entriesNeeded;
                    foundOne = true;
                }

                if (entriesNeeded == maxEntries)
                    break;
                
                if (dailyCount > dailyPowers.Count)
                {
                    --dailyCount;
                    --entriesNeeded;
                    foundOne = true;
                }

                if (entriesNeeded == maxEntries)
                    break;

                if (utilityCount > utilityPowers.Count)
                {
                    --utilityCount;
                    --entriesNeeded;
                    foundOne = true;
                }

                // When no group has a blank row left, the real powers alone exceed the budget, and
                // the list is left longer than the budget.
                if(!foundOne)
                    break;
            }
            
            // Each group lists its real powers first, in workspace order, then blank rows up to
            // the group's count. No header row is added before the at-will group.
            for (int i = 0; i < atWillCount; ++i)
            {
                if (i < atWillPowers.Count)
                    PowerList.Add(atWillPowers[i]);
                else
                    PowerList.Add(new PanelItemModelPower(ws, PowerListingTypes.Blank, PowerListingTypes.AtWill, null, null, false));
            }

            // Header rows are the base item type, so they carry no use boxes or workspace link.
            PowerList.Add(new PanelItemModelPowerHeader(PowerListingTypes.Header, "ENCOUNTER POWERS"));

            for (int i = 0; i < encounterCount; ++i)
            {
                if (i < encounterPowers.Count)
                    PowerList.Add(encounterPowers[i]);
                else
                    PowerList.Add(new PanelItemModelPower(ws, PowerListingTypes.Blank, PowerListingTypes.Encounter, null, null, false));
            }

            PowerList.Add(new PanelItemModelPowerHeader(PowerListingTypes.Header, "DAILY POWERS"));            

            for (int i = 0; i < dailyCount; ++i)
            {
                if (i < dailyPowers.Count)
                    PowerList.Add(dailyPowers[i]);
                else
                    PowerList.Add(new PanelItemModelPower(ws, PowerListingTypes.Blank, PowerListingTypes.Daily, null, null, false));
            }

            PowerList.Add(new PanelItemModelPowerHeader(PowerListingTypes.Header, "UTILITY POWERS"));            

            for (int i = 0; i < utilityCount; ++i)
            {
                if (i < utilityPowers.Count)
                    PowerList.Add(utilityPowers[i]);
                else
                    PowerList.Add(new PanelItemModelPower(ws, PowerListingTypes.Blank, PowerListingTypes.Utility, null, null, false));
            }
        }
    }

    /// <summary>
    /// One row of the power list, carrying its row kind and display name. Header rows use this type
    /// directly; power rows and blank rows use PanelItemModelPower.
    /// </summary>
    public class PanelItemModelPowerBase : NotifyPropertyChangedBase, IOwnedObject
    {
        private PowerListingTypes _type;
        private string _name;

        public object Owner { get; set; }
        public PowerListingTypes Type { get { return _type; } protected set { _type = value; } }
        public string Name { get { return _name; } set { UpdatePropertyValue("Name", ref _name, value); } }

        public PanelItemModelPowerBase(PowerListingTypes type, string name)
        {
            Type = type;
            Name = name;
        }
    }

    /// <summary>
    /// A power row or blank row. It keeps the workspace and rules element it was built from, plus
    /// up to four use flags whose setters write workspace text strings.
    /// </summary>
    public class PanelItemModelPower : PanelItemModelPowerBase
    {
        private D20Workspace _ws;
        /// <summary>
        /// Pointer into workspace data. It is null for Second Wind and for blank rows, and
        /// SetUsageString tests it to find Second Wind.
        /// </summary>
        private unsafe RulesElement*  _rulesElem;
        /// <summary>
        /// For power rows this is the usage grouping that decides the use boxes, while Type is the
        /// section. For blank rows, Type is Blank and this holds the section.
        /// </summary>
        private PowerListingTypes _category;
        
        private int _numUses;

        private bool _isInSpellbook;
        private bool _isUsed1;
        private bool _isUsed2;
        private bool _isUsed3;
        private bool _isUsed4;
        
        public PowerListingTypes Category { get { return _category; } protected set { _category = value; } }
        public int NumUses { get { return _numUses; } set { UpdatePropertyValue("NumUses", ref _numUses, value); } }

        public bool IsInSpellbook { get { return _isInSpellbook; } set { UpdatePropertyValue("IsInSpellbook", ref _isInSpellbook, value); } }

        private unsafe void SetUsageString(string which, bool value)
        {
            // The Second Wind row shares the hit point panel's flag, stored as the text form of bool.
            if (null == _rulesElem && @"Second Wind" == Name) { _ws.SetTextString(@"CUR_SecWind", Convert.ToString(value)); return; }

            // The key is "USAGE_" plus the power name plus a suffix: empty for the first box, then
            // "2" to "4". For example, a power named Fireball stores its second box under
            // USAGE_Fireball2, the same key the constructor reads.
            string workspaceName = @"USAGE_" + Name + which;
        
            // Written as lowercase true or false. The Second Wind branch instead uses
            // Convert.ToString, which gives True or False.
            _ws.SetTextString(workspaceName, value ? @"true" : @"false");
        }

        /// <summary>
        /// The workspace is written only when UpdatePropertyValue returns true. The constructor
        /// loads the saved flags through these same setters.
        /// </summary>
        public bool IsUsed1 { get { return _isUsed1; } set { if (UpdatePropertyValue("IsUsed1", ref _isUsed1, value)) { SetUsageString("", value); } } }
        public bool IsUsed2 { get { return _isUsed2; } set { if (UpdatePropertyValue("IsUsed2", ref _isUsed2, value)) { SetUsageString("2", value); } } }
        public bool IsUsed3 { get { return _isUsed3; } set { if (UpdatePropertyValue("IsUsed3", ref _isUsed3, value)) { SetUsageString("3", value); } } }
        public bool IsUsed4 { get { return _isUsed4; } set { if (UpdatePropertyValue("IsUsed4", ref _isUsed4, value)) { SetUsageString("4", value); } } }
        
        public unsafe PanelItemModelPower(D20Workspace ws, PowerListingTypes type, PowerListingTypes cat, RulesElement* elem, string name, bool spellbook)
            : base(type, name)
        {
            _ws = ws;
            _rulesElem = elem;
            Category = cat;
            IsInSpellbook = spellbook;

            if (elem != null)
            {
                // At-will usage gives no use boxes. Otherwise the element's encounter uses set the
                // count, but only the first four boxes have flags read or written.
                NumUses = (PowerListingTypes.AtWill == cat ? 0 : ws.RulesElementEncounterUses(elem));

                string usageKey = @"USAGE_" + Name;

                // Each box reads the key SetUsageString writes for it, and boxes beyond NumUses
                // stay false.
                if (NumUses > 0)
                    IsUsed1 = BasicUtils.GetWorkspaceStringAsBool(ws, usageKey);

                if (NumUses > 1)
                    IsUsed2 = BasicUtils.GetWorkspaceStringAsBool(ws, usageKey + @"2");

                if (NumUses > 2)
                    IsUsed3 = BasicUtils.GetWorkspaceStringAsBool(ws, usageKey + @"3");

                if (NumUses > 3)
                    IsUsed4 = BasicUtils.GetWorkspaceStringAsBool(ws, usageKey + @"4");
            }
            else
            {
                // Rows without an element (Second Wind and blank rows) get one use box unless they
                // are at-will. Only Second Wind reads its flag from the workspace.
                NumUses = (PowerListingTypes.AtWill == cat ? 0 : 1);
                if (@"Second Wind" == name)
                    IsUsed1 = BasicUtils.GetWorkspaceStringAsBool(ws, @"CUR_SecWind");
            }
        }
    }
}
