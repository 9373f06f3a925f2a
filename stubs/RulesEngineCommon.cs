// Stand-in for the rules engine's shared character model (namespaces RulesEngineCommon and
// RulesEngineCommon.Companion): the builder-state interfaces, the property-wrapper base, the
// character data objects (D20Char, gear load, item sets, companions, familiars) and text helpers,
// all computed from the D20Workspace. Written from CharTracker's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using AlviVik.XAMLUtilities;
using D20RulesEngine;

namespace RulesEngineCommon
{
    public interface IRulesEnginePropertyWrapper
    {
        ICharacterBuilderState Builder { get; }
    }

    public unsafe interface ICharacterBuilderState : IRulesEnginePropertyWrapper
    {
        D20Workspace Workspace { get; }
        CharacterBuilderData CharacterData { get; }
        bool SuspendDirty { get; set; }
        void MakeDirty();
        void InfoViewer(RulesElement* elem);
        void ConcatViewer(RulesElement* elem);
    }

    public class RulesEnginePropertyWrapperBase : BaseOwnedObject, IRulesEnginePropertyWrapper
    {
        /// <summary>The builder state this wrapper belongs to: its owner, the owner's builder, or
        /// the first one up the owner chain.</summary>
        public ICharacterBuilderState Builder
        {
            get
            {
                return Owner as ICharacterBuilderState
                    ?? (Owner as IRulesEnginePropertyWrapper)?.Builder
                    ?? OwnershipHelpers.GetOwner<ICharacterBuilderState>(this);
            }
        }

        /// <summary>Once attached, the wrapper initializes itself from the builder.</summary>
        protected override void AttachToOwner()
        {
            base.AttachToOwner();
            Initialize();
        }

        /// <summary>Reads the wrapper's values (UpdateInternal).</summary>
        public virtual void Initialize() { UpdateInternal(); }

        protected virtual void UpdateInternal() { }
    }

    /// <summary>Keeps the property in the workspace text string Name: each change of the value
    /// is written there (as Convert.ToString gives it, e.g. "True") and marks the builder dirty.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class TextStringPropertyStorageAttribute : PropertyStorageAttribute
    {
        public string Name { get; set; }

        internal override void OnValueChanged(object owner, object value)
        {
            ICharacterBuilderState b = (owner as IRulesEnginePropertyWrapper)?.Builder ?? OwnershipHelpers.GetOwner<ICharacterBuilderState>(owner);
            if (b?.Workspace == null || string.IsNullOrEmpty(Name)) return;
            b.Workspace.SetTextString(Name, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
            if (!b.SuspendDirty) b.MakeDirty();
        }
    }

    /// <summary>The character data a builder state hands to its views.</summary>
    public class CharacterBuilderData : BaseOwnedObject<ICharacterBuilderState>
    {
        public CharacterBuilderData()
        {
            CharacterInfo = new D20Char(this);
            GearPageData = new GearPageData(this);
        }

        public D20Char CharacterInfo { get; }
        public GearPageData GearPageData { get; }
        public ICharacterBuilderState Builder { get { return Owner; } }
        public D20Workspace Workspace { get { return Owner?.Workspace; } }

        /// <summary>Reads the character and its gear load again from the workspace.</summary>
        public void Update()
        {
            CharacterInfo.Update();
            GearPageData.Update();
        }
    }

    /// <summary>One skill of the character.</summary>
    public class D20Skill
    {
        internal D20Skill(string name, int score, string ability, bool trained) { Name = name; Score = score; Ability = ability; Trained = trained; }
        public string Name { get; }
        public int Score { get; }
        /// <summary>Key ability, abbreviated ("DEX").</summary>
        public string Ability { get; }
        public bool Trained { get; }
    }

    /// <summary>The character's identity and skills, read from the workspace on Update (and on
    /// first use); changed values raise PropertyChanged.</summary>
    public unsafe class D20Char : NotifyPropertyChangedBase
    {
        private const string ShowPortraitString = "ShowPortrait";
        private readonly CharacterBuilderData _data;
        private bool _read;
        private string _name, _playerName, _race, _class, _portrait;
        private int _level;
        private bool _showPortrait = true;
        private readonly ObservableCollection<D20Skill> _skills = new ObservableCollection<D20Skill>();

        internal D20Char(CharacterBuilderData data) { _data = data; }

        public string Name { get { Read(); return _name; } }
        public string PlayerName { get { Read(); return _playerName; } }
        public int Level { get { Read(); return _level; } }
        public string Race { get { Read(); return _race; } }
        public string Class { get { Read(); return _class; } }
        public string CharacterPortrait { get { Read(); return _portrait; } }
        public ObservableCollection<D20Skill> Skills { get { Read(); return _skills; } }

        /// <summary>Kept in the workspace text string "ShowPortrait"; shown unless it reads False.</summary>
        public bool ShowPortrait
        {
            get { Read(); return _showPortrait; }
            set
            {
                Read();
                _data.Workspace?.SetTextString(ShowPortraitString, Convert.ToString(value));
                UpdatePropertyValue("ShowPortrait", ref _showPortrait, value);
            }
        }

        private void Read() { if (!_read) Update(); }

        public void Update()
        {
            D20Workspace ws = _data.Workspace;
            if (ws == null) return;
            _read = true;
            UpdatePropertyValue("Name", ref _name, ws.GetTextString("Name"));
            UpdatePropertyValue("PlayerName", ref _playerName, ws.GetTextString("Player"));
            UpdatePropertyValue("Level", ref _level, ws.Level());
            UpdatePropertyValue("Race", ref _race, BasicUtils.GetFirstOfStockType(ws, ws.StockTypeRace()));
            UpdatePropertyValue("Class", ref _class, BasicUtils.GetFirstOfStockType(ws, ws.StockTypeClass()));
            UpdatePropertyValue("CharacterPortrait", ref _portrait, ws.GetTextString("Character Portrait"));
            UpdatePropertyValue("ShowPortrait", ref _showPortrait, !bool.TryParse(ws.GetTextString(ShowPortraitString)?.Trim(), out bool show) || show);

            var skills = new List<D20Skill>();
            for (RulesElement* re = null; null != (re = ws.IterateRulesElements(re, ws.StockTypeSkill()));)
            {
                string name = ws.RulesElementName(re);
                string ability = (ws.RulesElementField(re, "Key Ability") ?? string.Empty).Trim();
                skills.Add(new D20Skill(name, ws.GetCharStat(name),
                    (ability.Length > 3 ? ability.Substring(0, 3) : ability).ToUpperInvariant(), ws.GetCharStat(name + " Trained") > 0));
            }
            skills.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            bool same = skills.Count == _skills.Count && skills.Zip(_skills, (a, b) =>
                a.Name == b.Name && a.Score == b.Score && a.Ability == b.Ability && a.Trained == b.Trained).All(x => x);
            if (!same)
            {
                _skills.Clear();
                foreach (D20Skill s in skills) _skills.Add(s);
            }
        }
    }

    /// <summary>A named carrying load ("" for a normal load).</summary>
    public class LoadInfo
    {
        internal LoadInfo(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>The gear page's data: the load the character carries, from the weight of its
    /// loot against its Strength (normal up to 10 x Str, heavy up to 20 x, drag up to 50 x).</summary>
    public unsafe class GearPageData : NotifyPropertyChangedBase
    {
        private readonly CharacterBuilderData _data;
        private LoadInfo _load;

        internal GearPageData(CharacterBuilderData data) { _data = data; }

        public LoadInfo Load { get { if (_load == null) Update(); return _load ?? new LoadInfo(string.Empty); } }

        internal void Update()
        {
            D20Workspace ws = _data.Workspace;
            if (ws == null) return;
            double weight = 0;
            for (CharLoot* loot = null; null != (loot = ws.IterateCharLoot(loot));)
            {
                RulesElement* re = ws.CharLootBase(loot);
                if (re != null) weight += ws.CharLootCount(loot) * NumberHelpers.TryParseDoubleInvariant(ws.RulesElementField(re, "Weight"));
            }
            int str = ws.GetCharStat("Strength");
            string name = weight <= 10 * str ? string.Empty
                : weight <= 20 * str ? "Heavy Load"
                : weight <= 50 * str ? "Maximum Drag Load"
                : "Overloaded";
            if (_load == null || _load.Name != name) UpdatePropertyValue("Load", ref _load, new LoadInfo(name));
        }
    }

    /// <summary>An item set: its name, description, benefits and how many of its items the
    /// character owns.</summary>
    public unsafe class ItemSet : NotifyPropertyChangedBase
    {
        private readonly D20Workspace _ws;
        private readonly RulesElement* _elem;
        private string _name, _description, _benefits;
        private int _itemsOwned;

        public ItemSet(D20Workspace ws, RulesElement* elem) { _ws = ws; _elem = elem; Update(); }

        public string Name { get { return _name; } }
        public string Description { get { return _description; } }
        public int ItemsOwned { get { return _itemsOwned; } }
        public string Benefits { get { return _benefits; } }

        public void Update()
        {
            if (_ws == null || _elem == null) return;
            UpdatePropertyValue("Name", ref _name, _ws.RulesElementName(_elem));
            UpdatePropertyValue("Description", ref _description, _ws.RulesElementDescription(_elem));
            UpdatePropertyValue("ItemsOwned", ref _itemsOwned, _ws.ItemSetCount(_elem));
            UpdatePropertyValue("Benefits", ref _benefits, _ws.RulesElementField(_elem, "Benefits"));
        }
    }

    public static unsafe class BasicUtils
    {
        private static readonly string[] DamageTypes = { "Acid", "Cold", "Fire", "Force", "Lightning", "Necrotic", "Poison", "Psychic", "Radiant", "Thunder" };

        /// <summary>The conditional bonuses of <paramref name="stat"/>, "+2 vs. charm; -1 while
        /// prone"; with <paramref name="withSource"/> each also names its source.</summary>
        public static string BuildConditionalString(D20Workspace ws, string stat, bool withSource)
        {
            var parts = new List<string>();
            for (D20StatAdd* add = null; null != (add = ws.IterateStatAdds(add, stat));)
            {
                string condition = ws.StatAddCondition(add);
                // Like an unconditional add, a conditional one counts only while its source is held or equipped.
                if (string.IsNullOrEmpty(condition) || !ws.StatAddSourcePresent(add)) continue;
                string part = GeneralHelpers.BonusFormat(ws.StatAddValue(add)) + " " + condition.Trim();
                CharElement* source = withSource ? ws.StatAddSource(add) : null;
                if (source != null) part += " (" + ws.RulesElementName(source) + ")";
                parts.Add(part);
            }
            return string.Join("; ", parts);
        }

        /// <summary>The saving throw bonus (when not 0) and the conditional ones.</summary>
        public static string BuildSavingThrowString(D20Workspace ws)
        {
            int bonus = ws.GetCharStat("Saving Throws");
            return Join(bonus != 0 ? GeneralHelpers.BonusFormat(bonus) : null, BuildConditionalString(ws, "Saving Throws", false));
        }

        /// <summary>Each damage resistance the character has, "Fire 5; Cold +5 while bloodied".</summary>
        public static string BuildResistancesString(D20Workspace ws)
        {
            return Join(DamageTypes.SelectMany(t =>
            {
                string stat = t + " Resistance";
                int value = ws.GetCharStat(stat);
                string cond = BuildConditionalString(ws, stat, false);
                return new[] { value != 0 ? t + " " + value : null, cond.Length > 0 ? t + " " + cond : null };
            }).ToArray());
        }

        /// <summary>The effects that apply only under a condition to the hit point panel's own
        /// stats (hit points, surges, surge value), each with its source.</summary>
        public static string BuildCurrentEffectsString(D20Workspace ws)
        {
            return Join(new[] { "Hit Points", "Healing Surges", "Healing Surge Value" }.Select(stat =>
            {
                string cond = BuildConditionalString(ws, stat, true);
                return cond.Length > 0 ? stat + " " + cond : null;
            }).ToArray());
        }

        private static string Join(params string[] parts) { return string.Join("; ", parts.Where(p => !string.IsNullOrEmpty(p))); }

        /// <summary>True when the text string reads "true" (any case).</summary>
        public static bool GetWorkspaceStringAsBool(D20Workspace ws, string name)
        {
            return bool.TryParse(ws.GetTextString(name)?.Trim(), out bool value) && value;
        }

        /// <summary>A magic item whose "Magic Item Type" is Implement.</summary>
        public static bool IsMagicImplement(D20Workspace ws, RulesElement* elem)
        {
            return elem != null && ws.RulesElement_type(elem) == ws.StockTypeMagicItem()
                && string.Equals(ws.RulesElementField(elem, "Magic Item Type")?.Trim(), "Implement", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A mundane weapon or gear item usable as an implement ("Implement" is true).</summary>
        public static bool IsNonMagicImplement(D20Workspace ws, RulesElement* elem)
        {
            return elem != null && ws.RulesElement_type(elem) != ws.StockTypeMagicItem()
                && bool.TryParse(ws.RulesElementField(elem, "Implement")?.Trim(), out bool value) && value;
        }

        /// <summary>A monk technique: a power with "Full Discipline" among its keywords.</summary>
        public static bool IsMonkTechnique(D20Workspace ws, RulesElement* elem)
        {
            return elem != null && (ws.RulesElementField(elem, "Keywords") ?? string.Empty).IndexOf("Full Discipline", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The name of the character's first element of <paramref name="type"/>, or "".</summary>
        public static string GetFirstOfStockType(D20Workspace ws, D20Type* type)
        {
            CharElement* elem = ws.IterateCharElements(null, type);
            return elem == null ? string.Empty : ws.RulesElementName(elem) ?? string.Empty;
        }
    }
}

namespace RulesEngineCommon.Companion
{
    public enum BeastAbilityScores { Strength, Constitution, Dexterity, Intelligence, Wisdom, Charisma }

    public delegate void dCompSelected();

    /// <summary>The defenses and speed of a companion element. A numeric defense field is the
    /// base to which the character's level is added ("14" at level 5 gives "19").</summary>
    public unsafe class BeastBlock
    {
        public BeastBlock(D20Workspace ws, RulesElement* elem)
        {
            string Defense(string field)
            {
                string text = (ws.RulesElementField(elem, field) ?? string.Empty).Trim();
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int b) ? (b + ws.Level()).ToString() : text;
            }
            ArmorClass = Defense("AC");
            FortitudeDefense = Defense("Fortitude");
            ReflexDefense = Defense("Reflex");
            WillDefense = Defense("Will");
            Speed = ws.RulesElementField(elem, "Speed") ?? string.Empty;
        }

        public string ArmorClass { get; }
        public string FortitudeDefense { get; }
        public string ReflexDefense { get; }
        public string WillDefense { get; }
        public string Speed { get; }
    }

    /// <summary>A familiar's stat block, from its rules element.</summary>
    public class FamiliarBlock
    {
        public string Name { get; internal set; }
        public string Speed { get; internal set; }
        public string Senses { get; internal set; }
        public string ConstantBenefits { get; internal set; }
        public string ActiveBenefits { get; internal set; }
    }

    /// <summary>The familiar chosen by a familiar choice.</summary>
    public unsafe class Familiar
    {
        /// <param name="callback">selection callback; the tracker passes none and nothing is selected here</param>
        public Familiar(D20Workspace ws, M_D20Choice choice, dCompSelected callback)
        {
            RulesElement* elem = choice?.ChosenElement();
            string F(string field) { return elem == null ? string.Empty : ws.RulesElementField(elem, field) ?? string.Empty; }
            StatBlock = new FamiliarBlock
            {
                Name = elem == null ? string.Empty : ws.RulesElementName(elem),
                Speed = F("Speed"),
                Senses = F("Senses"),
                ConstantBenefits = F("Constant Benefits"),
                ActiveBenefits = F("Active Benefits"),
            };
        }

        public FamiliarBlock StatBlock { get; }
    }
}
