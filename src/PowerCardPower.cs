/*
 * Base for power cards built from one rules element pointer. The constructor creates a
 * BasicAttackHolder, links it back to this card and adds it to the parent's BasicAttackList. That
 * holder supplies the selected weapons that AddPowerDetails turns into attack and damage lines,
 * and its state is written into and read back from the card's layout XML. UpdatePowerCardPower
 * copies the element's fields into bound properties and builds the details and additional-effects
 * blocks. It colours the card from Type and then from the element's Power Usage, and ends in
 * UpdatePowerCard. A null element gives a blank card whose fields are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Xml.Linq;
using AlviVik.XAMLUtilities;
using RulesEngineCommon;
using D20RulesEngine;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace CharTracker {
    public abstract class PowerCardPower : PowerCard {
        /// <summary>
        /// Bit flags for AddPowerDetails, combined with |. For example, ShowStats | ShowHit is 5,
        /// so AnyFlagsMatch(5, ShowHit) is true because 5 &amp; 4 = 4. AnyFlagsMatch(5, ShowCond)
        /// is false because 5 &amp; 2 = 0.
        /// </summary>
        public static class PowerDetailsFlags {
            public static bool AnyFlagsMatch(int flags1, int flags2) {
                return 0 < (flags1 & flags2);
            }

            public static int ShowStats = 1;
            public static int ShowCond = 2;
            public static int ShowHit = 4;
            public static int ShowDmg = 8;
            public static int ShowHeal = 16;
        }

        /// <summary>
        /// Null marks a blank card. GetInternalId, GetLayoutXml and UpdatePowerCardPower all test
        /// for it.
        /// </summary>
        protected unsafe RulesElement* _rulesElem = null;
        protected BasicAttackHolder _bah;

        protected string _iconMelee = string.Empty;
        protected string _iconRange = string.Empty;
        protected string _iconSpray = string.Empty;
        protected string _iconBurst = string.Empty;
        protected string _range = string.Empty;
        protected FrameworkElement _additionalEffects;
        /// <summary>
        /// This heading is reset to "ADDITIONAL EFFECTS" on every UpdatePowerCardPower and switched
        /// to "FLAVOR TEXT" when flavor text takes the section's place.
        /// </summary>
        protected string _additionalEffectsText = "ADDITIONAL EFFECTS";
        protected string _classBlock = string.Empty;

        /// <summary>
        /// Every instance adds its own holder to the parent's BasicAttackList, so constructing a
        /// card also registers it for the basic-attack selection panel.
        /// </summary>
        public unsafe PowerCardPower(CharacterSheetDisplay parent, RulesElement* rulesElem, string type, bool book)
            : base(parent, type, book) {
            _rulesElem = rulesElem;
            if (null != _rulesElem) {
                // With an element, the holder gets the power's name; a blank card uses the shorter
                // overload.
                _bah = new BasicAttackHolder(_parent, new List<string>(), _workspace.RulesElementName(_rulesElem), false);
            }
            else {
                _bah = new BasicAttackHolder(_parent, new List<string>());
            }
            // The back-reference is set before the holder is shared through BasicAttackList.
            _bah.PowerCard = this;
            _parent.BasicAttackList.Add(_bah);

            string name = (null == _rulesElem) ? null : _workspace.RulesElementName(_rulesElem);
            // A blank card has no rules element, and so no name.
            Debug.Assert(null == _rulesElem || null != name);

            // The match is case-sensitive and finds the text anywhere, so "Melee Basic Attack"
            // counts but "basic attack" does not.
            IsBasicAttack = (null != name && name.IndexOf("Basic Attack") > -1) ? true : false;

            // GetInternalId reads _rulesElem directly, so it must run after the field is assigned
            // above.
            InternalId = GetInternalId(_rulesElem);

            ValidCommands.Add(Customize);
            ValidCommands.Add(Reset);
        }

        protected override IEnumerable<string> BaseExcludedFields {
            get {
                return lPowerExcludes;
            }
        }

        #region Properties

        public BasicAttackHolder BasicAttackHolder {
            get {
                return _bah;
            }
        }

        public string IconMelee {
            get {
                return _iconMelee;
            }
            set {
                _iconMelee = value;
                OnPropertyChanged("IconMelee");
            }
        }

        public string IconRange {
            get {
                return _iconRange;
            }
            set {
                _iconRange = value;
                OnPropertyChanged("IconRange");
            }
        }

        public string IconSpray {
            get {
                return _iconSpray;
            }
            set {
                _iconSpray = value;
                OnPropertyChanged("IconSpray");
            }
        }

        public string IconBurst {
            get {
                return _iconBurst;
            }
            set {
                _iconBurst = value;
                OnPropertyChanged("IconBurst");
            }
        }

        public string Range {
            get {
                return _range;
            }
            set {
                _range = value;
                OnPropertyChanged("Range");
            }
        }

        public FrameworkElement AdditionalEffects {
            get {
                return _additionalEffects;
            }
            set {
                _additionalEffects = value;
                OnPropertyChanged("AdditionalEffects");
            }
        }

        public string AdditionalEffectsText {
            get {
                return _additionalEffectsText;
            }
            set {
                _additionalEffectsText = value;
                OnPropertyChanged("AdditionalEffectsText");
            }
        }

        /// <summary>
        /// Always reads true, so UpdatePowerCardPower always requests conditions in the additional
        /// effects when personalized data is on.
        /// </summary>
        public bool ShowOriginalAdditionalEffects {
            get {
                return true;
            }
            set {
            }
        }

        /// <summary>
        /// Always reads empty, so UpdatePowerCardPower never adds a custom run to the additional
        /// effects.
        /// </summary>
        public string CustomAdditionalEffects {
            get {
                return String.Empty;
            }
            set {
            }
        }

        public string ClassBlock {
            get {
                return _classBlock;
            }
            set {
                _classBlock = value;
                OnPropertyChanged("ClassBlock");
            }
        }

        public override void SetWeaponsToDefault() {
            if (null != _bah) {
                _bah.ResetToDefault();
            }
            return;
        }

        #endregion

        #region Methods
        /// <summary>
        /// The array's contents are ignored in favour of _rulesElem, but an empty array still
        /// yields an empty string. A null element also gives an empty string. A custom element
        /// gives "_CUSTOM_" plus its name; any other element gives its ID.
        /// </summary>
        protected unsafe override string GetInternalId(params RulesElement*[] rulesElemArray) {
            if (0 < rulesElemArray.Length) {
                return (null == _rulesElem) ? string.Empty :
                    (_workspace.RulesElementCustom(_rulesElem) ?
                        "_CUSTOM_" + _workspace.RulesElementName(_rulesElem) :
                            _workspace.RulesElementID(_rulesElem));
            }
            else {
                return string.Empty;
            }
        }

        public override void UpdateData(bool book) {
            IsInSpellbook = book;
        }

        /// <summary>
        /// Extends the base layout with a Blank attribute, true when there is no element, and a
        /// RuleID child that is empty for a blank card. The holder's own XML is appended last.
        /// </summary>
        public override unsafe XElement GetLayoutXml() {
            var result = base.GetLayoutXml();

            // Store the fact that the rules element is null
            result.SetAttributeValue(XName.Get("Blank"), (null == _rulesElem));

            // Store this powercard's ruleid
            result.Add(new XElement(XName.Get("RuleID"), (null == _rulesElem) ? string.Empty : _workspace.RulesElementID(_rulesElem)));

            result.Add(_bah.GetLayoutXml());

            return result;
        }

        /// <summary>
        /// Weapon selections are restored only when a WeaponSelections child exists; otherwise the
        /// holder keeps its current state.
        /// </summary>
        public override void SetLayoutXml(XElement xe) {
            base.SetLayoutXml(xe);
            XElement weaponSelections = null;
            if (null != (weaponSelections = xe.Element(XName.Get("WeaponSelections")))) {
                _bah.SetLayoutXml(weaponSelections);
            }
        }

        /// <summary>
        /// Runs after the Type-based colouring, so an exact "At-Will", "Encounter" or "Daily" usage
        /// replaces that liner. For example, a Utility power with "Daily" usage keeps its Navy
        /// border but ends with the daily liner. Any other value, or a null element, leaves the
        /// liner as it was.
        /// </summary>
        protected unsafe void GenerateLinerColor(RulesElement* elem) {
            if (null == elem) {
                return;
            }
            string usage = _workspace.RulesElementField(elem, "Power Usage");
            if (usage == "At-Will") {
                LinerAtWill();
            }
            else if (usage == "Encounter") {
                LinerEncounter();
            }
            else if (usage == "Daily") {
                LinerDaily();
            }
            return;
        }

        protected void UpdatePowerCardPower() {
            UpdatePowerCardPower(true);
        }

        /// <summary>
        /// Passing false keeps the current Page instead of rebuilding it from the element's source.
        /// </summary>
        protected unsafe void UpdatePowerCardPower(bool setPage) {
            AdditionalEffectsText = "ADDITIONAL EFFECTS";
            if (null != _rulesElem) {
                Keywords = _workspace.RulesElementField(_rulesElem, "Keywords");
                Action = GetAbbreviatedActionTypeString(_workspace.RulesElementField(_rulesElem, "Action Type"));
                if (setPage) {
                    Page = GetAbbreviatedBookString(_workspace.RulesElementSource(_rulesElem));
                }
                bool isCustom = _workspace.RulesElementCustom(_rulesElem);
                DefaultPowerName = _workspace.RulesElementName(_rulesElem);
                PowerName = DefaultPowerName;
                PowerNameSubText = IsInSpellbook ? "SPELLBOOK" : String.Empty;
                PowerType = Type.ToUpper() + " POWER";
                // A custom element shows its description text. Any other element shows its
                // specifics minus ExcludedFields, with the selected weapons' stat lines appended
                // when PersonalizedData is on.
                ScalingTextBlock stb = (isCustom) ?
                    BuildDetails(_workspace.RulesElementDescription(_rulesElem)) :
                    BuildSpecifics(null, _rulesElem, ExcludedFields, String.Empty);
                if (!isCustom && _parent.PersonalizedData) {
                    AddPowerDetails(stb, PowerDetailsFlags.ShowStats);
                }
                PowerDetails = stb;
                // Flavor text replaces the additional effects only when both ShowFlavorText and
                // ReplacesAdditionalEffects are set. Otherwise, with personalized data, custom
                // text and then conditions are added. With neither, the new block is left as
                // AEScalingTextBlock built it.
                stb = AEScalingTextBlock();
                if (_parent.ShowFlavorText && _parent.ReplacesAdditionalEffects) {
                    AddFlavorText(stb.TextBlock);
                    AdditionalEffectsText = "FLAVOR TEXT";
                }
                else if (_parent.PersonalizedData) {
                    var custAE = CustomAdditionalEffects;
                    if (string.Empty != custAE) {
                        stb.TextBlock.Inlines.Add(new Run(custAE));
                    }
                    AddPowerDetails(stb, (ShowOriginalAdditionalEffects) ? PowerDetailsFlags.ShowCond : 0);
                }
                AdditionalEffects = stb;
                // The Attack Type field feeds both the Range text and the icon boxes.
                Range = _workspace.RulesElementField(_rulesElem, "Attack Type");
                SetIconBoxes(Range);
                string classStr = _workspace.RulesElementField(_rulesElem, "Class");
                // With no Class field, the block reads "Racial Power" when Display mentions
                // Racial. Failing that, it takes the name of the element named by _SkillPower, and
                // the level falls back to "*" when empty. With a class, the class element's name
                // is shown and Level is copied as is.
                if (string.Empty == classStr) {
                    string display = _workspace.RulesElementField(_rulesElem, "Display");
                    if (display.Contains("Racial")) {
                        ClassBlock = "Racial Power";
                    }
                    else {
                        ClassBlock = string.Empty;
                        string skillPower = _workspace.RulesElementField(_rulesElem, "_SkillPower");
                        if (null != skillPower) {
                            RulesElement* re = _workspace.FindRulesElement(skillPower);
                            if (null != re) {
                                ClassBlock = _workspace.RulesElementName(re);
                            }
                        }
                    }
                    Level = _workspace.RulesElementField(_rulesElem, "Level");
                    if (string.IsNullOrEmpty(Level)) {
                        Level = "*";
                    }
                }
                else {
                    RulesElement* re = _workspace.FindRulesElement(classStr);
                    ClassBlock = (null != re) ? _workspace.RulesElementName(re) : string.Empty;
                    Level = _workspace.RulesElementField(_rulesElem, "Level");
                }
            }
            else {
                Keywords = string.Empty;
                Action = string.Empty;
                Page = string.Empty;
                PowerName = string.Empty;
                PowerNameSubText = string.Empty;
                PowerType = Type.ToUpper() + " POWER";
                PowerDetails = null;
                AdditionalEffects = null;
                Range = string.Empty;
                ClassBlock = string.Empty;
                Level = string.Empty;
            }
            // Type picks the border and base liner; Utility uses its own light blue liner. Any
            // other type asserts in debug builds and keeps the previous colours.
            if ("At-Will" == Type) {
                BorderColor = "DarkGreen";
                LinerAtWill();
            }
            else if ("Encounter" == Type) {
                BorderColor = "DarkRed";
                LinerEncounter();
            }
            else if ("Daily" == Type) {
                BorderColor = "Gray";
                LinerDaily();
            }
            else if ("Utility" == Type) {
                BorderColor = "Navy";
                LinerColor = "#bbbbdd";
            }
            else {
                Debug.Assert(false, "No power type is found");
            }
            GenerateLinerColor(_rulesElem);
            UpdatePowerCard();
            return;
        }

        /// <summary>
        /// Fills the four icon boxes from the attack-type text. For example, "Melee or Ranged 10"
        /// gives melee "*" and range "10". "Area burst 1 within 10 squares" gives range "10" and
        /// burst "1". "Close blast 3" gives spray "3". "Close burst 2" also fills spray, with "2",
        /// and leaves burst empty. The check for "close burst" ignores letter case.
        /// </summary>
        protected void SetIconBoxes(string rangeStr) {
            IconMelee = rangeStr.Contains("Melee") ? "*" : string.Empty;
            Match m = Regex.Match(rangeStr, @"anged (\d+)");
            if (m.Success) {
                IconRange = m.Groups[1].Value;
            }
            else if (rangeStr.Contains("Ranged")) {
                IconRange = "*";
            }
            else {
                m = Regex.Match(rangeStr, @"within (\d+) squares");
                IconRange = (m.Success) ? m.Groups[1].Value : string.Empty;
            }

            m = Regex.Match(rangeStr, @"last (\d+)");
            IconSpray = (m.Success) ? m.Groups[1].Value : string.Empty;

            m = Regex.Match(rangeStr, @"urst (\d+)");
            IconBurst = string.Empty;
            if (m.Success) {
                if (rangeStr.ToLower().StartsWith("close burst")) {
                    IconSpray = m.Groups[1].Value;
                }
                else {
                    IconBurst = m.Groups[1].Value;
                }
            }
        }

        public string Conditions {
            get;
            set;
        }

        /// <summary>
        /// Appends lines to the given block, or to a new one when it is null, according to flags.
        /// When the workspace returns no stats for the power and its default weapon, the block and
        /// Conditions are left unchanged.
        /// </summary>
        protected unsafe ScalingTextBlock AddPowerDetails(ScalingTextBlock result, int flags) {
            if (null == result) {
                result = CSScalingTextBlock();
            }
            bool firstTime = true;
            CharLoot* weapon = _workspace.DefaultWeapon(_rulesElem);
            D20PowerStats stats = null;
            // A dual power used with a dual weapon is evaluated preferring melee; everything else
            // uses the workspace default.
            if (_workspace.IsDualPower(_rulesElem) && null != weapon && _workspace.IsDualWeapon(weapon)) {
                stats = _workspace.PowerStats(weapon, _rulesElem, D20Workspace.PREFER_MELEE);
            }
            else {
                stats = _workspace.PowerStats(weapon, _rulesElem);
            }
            if (null != stats) {
                if (PowerDetailsFlags.AnyFlagsMatch(flags, PowerDetailsFlags.ShowStats)) {
                    D20PowerStats weaponStats = null;
                    // When any weapon is selected, a leading newline separates its lines from the
                    // specifics already in the block.
                    if (0 < _bah.GetSelectedCount()) {
                        result.TextBlock.Inlines.Add(new Run("\n"));
                    }
                    foreach (var w in _bah.GetBasicAttackWeapons) {
                        if (w.Selected) {
                            // A selection with no weapon is evaluated as unarmed. The "(Melee)" or
                            // "(Range)" suffix of the item name decides which preference flag is
                            // added.
                            uint extraFlags = (uint)((null == w.Weapon) ? D20Workspace.UNARMED : 0);
                            if (w.ItemName.EndsWith("(Melee)")) {
                                weaponStats = _workspace.PowerStats(w.Weapon, _rulesElem, D20Workspace.PREFER_MELEE | extraFlags);
                            }
                            else if (w.ItemName.EndsWith("(Range)")) {
                                weaponStats = _workspace.PowerStats(w.Weapon, _rulesElem, D20Workspace.PREFER_RANGE | extraFlags);
                            }
                            else {
                                weaponStats = _workspace.PowerStats(w.Weapon, _rulesElem, extraFlags);
                            }
                            if (null != weaponStats) {
                                // Weapon lines are separated by newlines, with none before the
                                // first. A weapon whose stats come back null adds no line.
                                if (!firstTime) {
                                    result.TextBlock.Inlines.Add(new Run("\n"));
                                }
                                StringBuilder sb = new StringBuilder();
                                BuildPowerStatLine(sb, w.ItemName, weaponStats.attack, weaponStats.damage);
                                result.TextBlock.Inlines.Add(new Run(sb.ToString()));
                                firstTime = false;
                            }
                        }
                    }
                    // Healing text, when not empty, goes on its own line after the weapon lines.
                    if (string.Empty != stats.healing) {
                        result.TextBlock.Inlines.Add(new Run("\n" + stats.healing));
                    }
                }

                // Conditions is stored whenever stats exist, even when ShowCond is not requested.
                Conditions = stats.conditions.Trim();

                // Show the Conditions.  
                if (PowerDetailsFlags.AnyFlagsMatch(flags, PowerDetailsFlags.ShowCond) && (!string.IsNullOrEmpty(stats.conditions))) {
                    // A LineBreak is added only when something is already in the block, so
                    // conditions on an empty block start at the top.
                    if (0 < result.TextBlock.Inlines.Count) {
                        result.TextBlock.Inlines.Add(new LineBreak());
                    }
                    result.TextBlock.Inlines.Add(new Run(Conditions));
                }

                // Each breakdown is added only when its flag is set and its text is not empty,
                // under its own heading line.
                if (PowerDetailsFlags.AnyFlagsMatch(flags, PowerDetailsFlags.ShowHit) && (!string.IsNullOrEmpty(stats.hit_components))) {
                    result.TextBlock.Inlines.Add(new Run("\nBreakdown of your attack bonus:\n" + stats.hit_components.Trim()));
                }

                if (PowerDetailsFlags.AnyFlagsMatch(flags, PowerDetailsFlags.ShowDmg) && (!string.IsNullOrEmpty(stats.dmg_components))) {
                    result.TextBlock.Inlines.Add(new Run("\nBreakdown of your damage:\n" + stats.dmg_components.Trim()));
                }

                if (PowerDetailsFlags.AnyFlagsMatch(flags, PowerDetailsFlags.ShowHeal) && (!string.IsNullOrEmpty(stats.healing_components))) {
                    result.TextBlock.Inlines.Add(new Run("\nBreakdown of your healing:\n" + stats.healing_components.Trim()));
                }

            }
            return result;
        }

        public void SaveSelections() {
            _bah.SaveSelections();
        }

        #endregion

        #region Events

        /// <summary>
        /// Closes any customization already open, then shows the shade and makes this card the
        /// current one. The holder fills the selection panel before that panel is made visible.
        /// </summary>
        public override void Customize_Executed(object sender, RoutedEventArgs e) {
            if (null != _parent.curCustModel || null != _parent.curPowerCard) {
                _parent.HandleCustomizeClose(null, null);
            }
            _parent.PopupShade.Visibility = Visibility.Visible;
            _parent.curPowerCard = this;
            _bah.PopulateBasicAttackSelectionPanel();
            _parent.BasicAttackStackPanel.Visibility = Visibility.Visible;
            return;
        }

        /// <summary>
        /// The base reset runs first, then the holder returns to its defaults. Update redraws the
        /// card, and the layout is saved last so the reset state is what gets stored.
        /// </summary>
        public override void Reset_Executed(object sender, RoutedEventArgs e) {
            base.Reset_Executed(sender, e);
            _bah.ResetToDefault();
            CustomAdditionalEffects = string.Empty;
            ShowOriginalAdditionalEffects = true;
            Update();
            _parent.SaveLayoutData();
        }

        #endregion
    }
}
