/*
 * Defines two kinds of power card built from a rules element. PowerCardBasic reads the attack
 * bonus, defense and target from the element and from the workspace's power stats, and shortens
 * defense names for display. PowerCardUtility checks one usage box from the element's "Power
 * Usage" field. Both constructors call Update. Each Update calls its base first and
 * UpdatePowerCardPower last, so the fields it sets are in place before that shared refresh.
 */
using System;
using System.Linq;
using System.Windows;
using CharTracker.Properties;
using D20RulesEngine;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public class PowerCardBasic : PowerCardPower
    {
        protected string _attack = string.Empty;

        protected string _defense = string.Empty;

        protected string _target = string.Empty;

        /// <summary>
        /// Passes the same rules element, type and spellbook flag; the new card runs its own
        /// Update.
        /// </summary>
        public override unsafe PowerCard Clone()
        {
            return new PowerCardBasic(_parent, _rulesElem, Type, IsInSpellbook);
        }

        public unsafe PowerCardBasic(CharacterSheetDisplay parent, RulesElement* rulesElem, string type, bool book)
            : base(parent, rulesElem, type, book)
        {
            Update();
        }

        public string Attack
        {
            get
            {
                return _attack;
            }
            set
            {
                _attack = value;
                OnPropertyChanged("Attack");
            }
        }

        public string Defense
        {
            get
            {
                return _defense;
            }
            set
            {
                _defense = value;
                OnPropertyChanged("Defense");
            }
        }

        public string Target
        {
            get
            {
                return _target;
            }
            set
            {
                _target = value;
                OnPropertyChanged("Target");
            }
        }

        /// <summary>
        /// Tries the field names in turn and keeps the first non-empty one; the last name begins
        /// with a tab character. The result can still be null or empty when no name matches.
        /// </summary>
        private unsafe string AttackLine()
        {
            var attackLine = _workspace.RulesElementField(_rulesElem, "Attack");
            if (string.IsNullOrEmpty(attackLine))
            {
                attackLine = _workspace.RulesElementField(_rulesElem, "Primary Attack");
            }
            if (string.IsNullOrEmpty(attackLine))
            {
                attackLine = _workspace.RulesElementField(_rulesElem, "\tAttack");
            }
            return attackLine;
        }

        /// <summary>
        /// Uses the same fallback as AttackLine: "Hit" first, then the tab-prefixed name.
        /// </summary>
        public unsafe string HitLine()
        {
            var hit = _workspace.RulesElementField(_rulesElem, "Hit");
            if (string.IsNullOrEmpty(hit))
            {
                hit = _workspace.RulesElementField(_rulesElem, "\tHit");
            }
            return hit;
        }
        public override unsafe void Update()
        {
            base.Update();
            // With no rules element, all three fields are cleared.
            if (null != _rulesElem)
            {
                var pwrStats = _workspace.PowerStats(null, _rulesElem);
                var hit = HitLine();
                var attack = AttackLine();
                // Attack and defense are filled only when stats exist and the power has a hit
                // line; otherwise both are blanked.
                if ((null != pwrStats) && !string.IsNullOrEmpty(hit))
                {
                    Attack = pwrStats.attack.ToString();
                    // The attack line's text picks the defense when the stats give a long
                    // description.
                    Defense = ParseDefenseString(pwrStats.defense, attack);
                }
                else
                {
                    Attack = Defense = string.Empty;
                }
                // Cleared first, so a power with no target field shows none.
                Target = string.Empty;
                var target = _workspace.RulesElementField(_rulesElem, "Target");
                if (string.IsNullOrEmpty(target))
                {
                    target = _workspace.RulesElementField(_rulesElem, "Primary Target");
                }
                if (string.Empty == target)
                {
                    target = _workspace.RulesElementField(_rulesElem, "Targets");
                }
                if (string.Empty != target)
                {
                    Target = target;
                }
            }
            else
            {
                Attack = string.Empty;
                Defense = string.Empty;
                Target = string.Empty;
            }
            UpdatePowerCardPower();
        }

        /// <summary>
        /// If all defenses are listed, just use the abbreviation
        /// </summary>
        public string ParseDefenseString(string defStr, string atkStr)
        {
            // Null or empty input becomes an empty string here, which the length test then
            // returns.
            defStr = GetAbbreviatedDefenseString(defStr);
            // Short names pass through unchanged: "Fort", "Reflex", "AC" and "Will" are all under
            // 8 characters.
            if (defStr.Length < 8)
            {
                return defStr;
            }
            if (defStr.StartsWith("the lowest of"))
            {
                return "Lowest";
            }
            // Collects each word after "vs." in the attack line. Example: "Strength vs. AC;
            // Secondary Attack: Strength vs. Reflex" yields AC, then Reflex.
            var defRegex = new System.Text.RegularExpressions.Regex(@"vs\.\s+(\w+)", System.Text.RegularExpressions.RegexOptions.Compiled);
            var matches = defRegex.Matches(atkStr);
            var firstDefense = string.Empty;
            foreach (var match in matches)
            {
                var groups = ((System.Text.RegularExpressions.Match)match).Groups;
                if ((0 < groups.Count) && !String.IsNullOrEmpty(groups[1].Value))
                {
                    if (string.IsNullOrEmpty(firstDefense))
                    {
                        firstDefense = groups[1].Value;
                    }
                    else if (groups[1].Value != firstDefense)
                    {
                        // Two different defenses in the attack line yield "*", so the example
                        // above returns "*"; "Str vs. Will" alone returns "Will".
                        const string MixedDefenses = "*";
                        return MixedDefenses;
                    }
                }
            }
            // With no "vs." match, firstDefense stays empty and the result is an empty string.
            return GetAbbreviatedDefenseString(firstDefense);
        }

        /// <summary>
        /// Maps full defense names to short ones; known short names and unknown text come back
        /// unchanged. shortReflex chooses between "Ref" and "Reflex".
        /// </summary>
        public static string GetAbbreviatedDefenseString(string defStr, bool shortReflex)
        {
            if (string.IsNullOrEmpty(defStr))
            {
                return string.Empty;
            }
            if (("AC" == defStr) || ("Fort" == defStr) || ("Ref" == defStr) || ("Will" == defStr))
            {
                return defStr;
            }
            if ("Fortitude" == defStr)
            {
                return "Fort";
            }
            if ("Reflex" == defStr)
            {
                return shortReflex ? "Ref" : "Reflex";
            }
            if ("Willpower" == defStr)
            {
                return "Will";
            }
            return defStr;
        }
        
        /// <summary>
        /// Keeps "Reflex" in full; this is the form ParseDefenseString uses.
        /// </summary>
        public static string GetAbbreviatedDefenseString(string defStr)
        {
            return GetAbbreviatedDefenseString(defStr, false);
        }
    }

    public class PowerCardUtility : PowerCardPower
    {
        public override unsafe PowerCard Clone()
        {
            return new PowerCardUtility(_parent, _rulesElem, Type, IsInSpellbook);
        }
        public unsafe PowerCardUtility(CharacterSheetDisplay parent, RulesElement* rulesElem, string type, bool book)
            : base(parent, rulesElem, type, book)
        {
            Update();
        }

        public override unsafe void Update()
        {
            base.Update();
            // Field names are stored lower-case, so "target" and "targets" are what get added.
            ExplicitlyIncludedFields.Add("Target".ToLower());
            ExplicitlyIncludedFields.Add("Targets".ToLower());
            // All three boxes are cleared first. Only the exact values "At-Will", "Encounter" and
            // "Daily" then check one; any other value, or a null rules element, leaves all three
            // clear.
            CheckedAtWill = CheckedEncounter = CheckedDaily = false;
            if (null != _rulesElem)
            {
                var powerUsage = _workspace.RulesElementField(_rulesElem, "Power Usage");
                if (powerUsage == "At-Will")
                {
                    CheckedAtWill = true;
                }
                else if (powerUsage == "Encounter")
                {
                    CheckedEncounter = true;
                }
                else if (powerUsage == "Daily")
                {
                    CheckedDaily = true;
                }
            }
            UpdatePowerCardPower();
        }
    }
}
