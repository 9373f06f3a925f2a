/*
 * Shows one piece of character loot as a power card. The constructor looks the loot up by its
 * CharLootID through _workspace.FindWeapon, keeps its name, and builds InternalId from the loot's
 * base and enchantment rules elements. UpdatePowerCardItem reads the same loot again and fills the
 * bound properties, each of whose setters raises OnPropertyChanged. It also picks the layout
 * heights and ends in UpdatePowerCard. Show and Remove_Executed keep the loot's show-power-card
 * flag in step with the card's visibility, then ask the parent to refresh its data and, on
 * removal, its pages and saved layout.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using AlviVik.XAMLUtilities;
using D20RulesEngine;
using RulesEngineCommon;

namespace CharTracker {
    /// <summary>
    /// UpdatePowerCardItem is protected, so filling the card from the loot is left to the concrete
    /// subclasses.
    /// </summary>
    public abstract class PowerCardItem : PowerCard {
        #region Member Variables
        /// <summary>
        /// This key drives every loot lookup. When it is null, the constructor, Show,
        /// Remove_Executed and UpdatePowerCardItem skip the workspace, and the card keeps its blank
        /// or previous values.
        /// </summary>
        protected CharLootID _lootId;

        /// <summary>
        /// This is the card type given to the constructor. UpdatePowerCardItem shows it upper-cased
        /// as PowerType, or shows an empty string when it is null or empty.
        /// </summary>
        protected string _desiredType = null;
        /// <summary>
        /// The constructor sets this from the loot name, or to null when the loot is not found.
        /// UpdatePowerCardItem uses it as PowerName only when the lookup fails, because a found
        /// loot replaces it with the loot's current name.
        /// </summary>
        protected string _itemName = string.Empty;
        protected string _armorBonus = string.Empty;
        protected string _skillBonus = string.Empty;
        protected string _speedBonus = string.Empty;
        protected string _proficiencyBonus = string.Empty;
        protected string _baseDamage = string.Empty;
        /// <summary>
        /// Quantity and weight are only filled for non-custom base items; the custom branch of
        /// UpdatePowerCardItem refreshes Quantity but never Weight.
        /// </summary>
        protected int _quantity = 0;
        protected int _weight = 0;
        protected string _group = null;
        protected string _range = null;
        protected string _magicItemType = string.Empty;
        protected string _enhancement = string.Empty;
        protected string _critical = string.Empty;
        protected string _properties = string.Empty;
        /// <summary>
        /// The font sizes are only stored and announced here. The private heights are set by
        /// UpdatePowerCardItem to split the card between properties and notes.
        /// </summary>
        protected double _propertiesFontSize = 0d;
        private double _propertiesHeight = 0d;
        protected string _notes = string.Empty;
        protected double _notesFontSize = 0d;
        private double _notesHeight = 0d;
        protected string _price = string.Empty;
        protected string _itemSlot = string.Empty;
        #endregion

        /// <summary>
        /// Resolves the loot once to get its display name and the two rules elements that make up
        /// InternalId. If _lootId is null or FindWeapon returns null, both pointers stay null, so
        /// GetInternalId returns an empty string.
        /// </summary>
        public unsafe PowerCardItem(CharacterSheetDisplay parent, CharLootID lootId, string type)
            : base(parent, type) {
            _desiredType = type;
            _lootId = lootId;
            CharLoot* cl;
            RulesElement* baseRe = null;
            RulesElement* enchRe = null;
            // The null test on _lootId short-circuits the condition, so FindWeapon is never called
            // with a null id.
            if (null != _lootId && null != (cl = _workspace.FindWeapon(_lootId))) {
                baseRe = _workspace.CharLootBase(cl);
                enchRe = _workspace.CharLootEnchant(cl);
                _itemName = _workspace.CharLootName(cl);
            }
            else {
                _itemName = null;
            }
            // For example, a non-custom base with an enchantment gives the base ID followed by the
            // enchantment ID. Without an enchantment, it gives the base ID alone.
            InternalId = GetInternalId(baseRe, enchRe);
        }

        public string ArmorBonus {
            get {
                return _armorBonus;
            }
            set {
                _armorBonus = value;
                OnPropertyChanged("ArmorBonus");
            }
        }
        public string SkillBonus {
            get {
                return _skillBonus;
            }
            set {
                _skillBonus = value;
                OnPropertyChanged("SkillBonus");
            }
        }
        public string SpeedBonus {
            get {
                return _speedBonus;
            }
            set {
                _speedBonus = value;
                OnPropertyChanged("SpeedBonus");
            }
        }
        public string ProficiencyBonus {
            get {
                return _proficiencyBonus;
            }
            set {
                _proficiencyBonus = value;
                OnPropertyChanged("ProficiencyBonus");
            }
        }

        public string BaseDamage {
            get {
                return _baseDamage;
            }
            set {
                _baseDamage = value;
                OnPropertyChanged("BaseDamage");
            }
        }
        public int Quantity {
            get {
                return _quantity;
            }
            set {
                _quantity = value;
                OnPropertyChanged("Quantity");
            }
        }

        public int Weight {
            get {
                return _weight;
            }
            set {
                _weight = value;
                OnPropertyChanged("Weight");
            }
        }

        public string Group {
            get {
                return _group;
            }
            set {
                _group = value;
                OnPropertyChanged("Group");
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

        public string MagicItemType {
            get {
                return _magicItemType;
            }
            set {
                _magicItemType = value;
                OnPropertyChanged("MagicItemType");
            }
        }
        public string Enhancement {
            get {
                return _enhancement;
            }
            set {
                _enhancement = value;
                OnPropertyChanged("Enhancement");
            }
        }
        public string Critical {
            get {
                return _critical;
            }
            set {
                _critical = value;
                OnPropertyChanged("Critical");
            }
        }
        public string Properties {
            get {
                return _properties;
            }
            set {
                _properties = value;
                OnPropertyChanged("Properties");
            }
        }
        public double PropertiesFontSize {
            get {
                return _propertiesFontSize;
            }
            set {
                _propertiesFontSize = value;
                OnPropertyChanged("PropertiesFontSize");
            }
        }
        public double PropertiesHeight {
            get {
                return _propertiesHeight;
            }
            set {
                _propertiesHeight = value;
                OnPropertyChanged("PropertiesHeight");
            }
        }

        public string Notes {
            get {
                return _notes;
            }
            set {
                _notes = value;
                OnPropertyChanged("Notes");
            }
        }
        public double NotesFontSize {
            get {
                return _notesFontSize;
            }
            set {
                _notesFontSize = value;
                OnPropertyChanged("NotesFontSize");
            }
        }
        public double NotesHeight {
            get {
                return _notesHeight;
            }
            set {
                _notesHeight = value;
                OnPropertyChanged("NotesHeight");
            }
        }
        public string Price {
            get {
                return _price;
            }
            set {
                _price = value;
                OnPropertyChanged("Price");
            }
        }
        public string ItemSlot {
            get {
                return _itemSlot;
            }
            set {
                _itemSlot = value;
                OnPropertyChanged("ItemSlot");
            }
        }

        #region Methods

        /// <summary>
        /// Builds the card's identity from up to two rules elements. A null first element gives an
        /// empty string, and a custom first element gives "_CUSTOM_" plus its name. Otherwise the
        /// result is the first ID, followed by the second when that one is not null. A single
        /// non-custom element yields an empty string, because the ID branch needs at least two
        /// entries; the constructor always passes two.
        /// </summary>
        protected unsafe override string GetInternalId(params RulesElement*[] rulesElemArray) {
            if (0 < rulesElemArray.Length) {
                if (null == rulesElemArray[0])
                {
                    return String.Empty;
                }

                // Only the first element is tested for being custom, so an enchantment on a custom
                // base never changes the result.
                if (_workspace.RulesElementCustom(rulesElemArray[0]))
                {
                    return "_CUSTOM_" + _workspace.RulesElementName(rulesElemArray[0]);
                }
                else
                {
                    return (rulesElemArray.Length > 1) ?
                        ((null != rulesElemArray[1]) ?
                            (_workspace.RulesElementID(rulesElemArray[0]) + _workspace.RulesElementID(rulesElemArray[1])) :
                                _workspace.RulesElementID(rulesElemArray[0])) :
                            string.Empty;
                }
            }
            else {
                return string.Empty;
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Turns the loot's show-power-card flag off and refreshes CharBuilderData, then hides the
        /// card. The card is hidden even when the loot cannot be found. The parent's pages and
        /// saved layout are refreshed last, once the card is already hidden.
        /// </summary>
        public override unsafe void Remove_Executed(object sender, RoutedEventArgs e) {
            if (null != _lootId) {
                CharLoot* cl;
                if (null != (cl = _workspace.FindWeapon(_lootId))) {
                    _workspace.SetCharLootShowPowerCard(cl, false);
                    _parent.CharBuilderData.Update();
                }
            }
            Visibility = System.Windows.Visibility.Hidden;
            _parent.UpdatePowerCardPages();
            _parent.SaveLayoutData();
        }

        /// <summary>
        /// Works like Remove_Executed in reverse. It sets the loot's flag on and refreshes
        /// CharBuilderData before base.Show displays the card; a missing loot skips only the flag
        /// update.
        /// </summary>
        public override unsafe void Show() {
            if (null != _lootId) {
                CharLoot* cl;
                if (null != (cl = _workspace.FindWeapon(_lootId))) {
                    _workspace.SetCharLootShowPowerCard(cl, true);
                    _parent.CharBuilderData.Update();
                }
            }
            base.Show();
        }

        /// <summary>
        /// Only records whether the card is in the spellbook; the item's fields are not read again
        /// here.
        /// </summary>
        public override void UpdateData(bool book)
        {
            IsInSpellbook = book;
        }

        /// <summary>
        /// Changes _itemName without redrawing the card. The new name appears only after the next
        /// UpdatePowerCardItem, and only if that call cannot find the loot.
        /// </summary>
        public void UpdateData(string name, bool book) {
            UpdateData(book);
            _itemName = name;
        }

        /// <summary>
        /// Collects every specific field named "property" in any letter case and joins their values
        /// with newlines. For example, two such fields "A" and "B" give "A\nB", and an element with
        /// none gives an empty builder. The count is read from the workspace again on every pass of
        /// the loop.
        /// </summary>
        private unsafe StringBuilder GetProperties(RulesElement* elem) {
            StringBuilder properties = new StringBuilder();
            for (int i = 0; i < _workspace.RulesElementSpecificCount(elem); i++) {
                if (_workspace.RulesElementSpecificField(elem, i).ToLower() == "property".ToLower()) {
                    if (0 < properties.Length) {
                        properties.Append("\n");
                    }
                    properties.Append(_workspace.RulesElementSpecificValue(elem, i));
                }
            }
            return properties;
        }
        #endregion

        protected unsafe void UpdatePowerCardItem() {
            // Colours, name and type are set before the lookup, so a card whose loot is missing
            // still gets the orange border and liner.
            BorderColor = "DarkOrange";
            LinerColor = "#ffe3cc"; // Very light orange.
            PowerName = _itemName;
            PowerType = (!String.IsNullOrEmpty(_desiredType)) ? _desiredType.ToUpper() : string.Empty;
            // The null check avoids calling FindWeapon with a null id; a missing loot skips
            // everything down to UpdatePowerCard.
            CharLoot* cl = ((null == _lootId) ? null : _workspace.FindWeapon(_lootId));
            if (null != cl) {
                PowerName = _workspace.CharLootName(cl);
                RulesElement* baseRe = _workspace.CharLootBase(cl);
                RulesElement* enchRe = _workspace.CharLootEnchant(cl);
                bool isWeapon = (this is PowerCardNormalItem || this is PowerCardNormalWeapon);  // At present these are the only option
                // True when the base element is not of the stock weapon type but is a magic or
                // non-magic implement. Only such items get the Full Text or Properties extras and
                // the melee and ranged stat lines below.
                bool isNonWeaponImplement =
                    (_workspace.RulesElement_type(baseRe) != _workspace.StockTypeWeapon()
                    && (BasicUtils.IsMagicImplement(_workspace, baseRe) || BasicUtils.IsNonMagicImplement(_workspace, baseRe)));
                // The page always comes from the base element's source, even when an enchantment
                // is present.
                Page = GetAbbreviatedBookString(_workspace.RulesElementSource(baseRe));
                // Weapon cards give 135 to properties, 76 to notes and nothing to power details.
                // Other items give 68 to properties, 97 to details and hide the notes.
                if (isWeapon) {
                PropertiesHeight = 135.0;
                PowerDetailsHeight = 0.0;
                NotesHeight = 76.0;
                }
                else {
                PropertiesHeight = 68.0;
                PowerDetailsHeight = 97.0;
                NotesHeight = 0.0;
                    
                }
                if (!_workspace.RulesElementCustom(baseRe)) {
                    // When present, the enchantment supplies the details, magic item type,
                    // enhancement, critical, properties, level, price and power usage. Physical
                    // stats such as armor, skill and speed bonus, weight, damage, group, range and
                    // item slot always come from the base item.
                    RulesElement* specificsRe = (null != enchRe) ? enchRe : baseRe;
                    PowerDetails = BuildSpecifics(null, specificsRe, ExcludedFields, "");
                    ArmorBonus = _workspace.RulesElementField(baseRe, "Armor Bonus");
                    SkillBonus = _workspace.RulesElementField(baseRe, "Check");
                    SpeedBonus = _workspace.RulesElementField(baseRe, "Speed");
                    ProficiencyBonus = _workspace.RulesElementField(baseRe, "Proficiency Bonus");
                    Quantity = _workspace.CharLootCount(cl);
                    // The Weight field is stored as text on the rules element and is parsed here
                    // into the integer property.
                    Weight = NumberHelpers.TryParseInt32Invariant(_workspace.RulesElementField(baseRe, "Weight"));
                    BaseDamage = _workspace.RulesElementField(baseRe, "Damage");
                    Group = _workspace.RulesElementField(baseRe, "Group");
                    Range = _workspace.RulesElementField(baseRe, "Range");
                    MagicItemType = _workspace.RulesElementField(specificsRe, "Magic Item Type");
                    Enhancement = _workspace.RulesElementField(specificsRe, "Enhancement");
                    Critical = _workspace.RulesElementField(specificsRe, "Critical");
                    // Properties text is built in this order: the "property" specifics, then a
                    // "Special:" line put in front for armor, then the extra text and stat lines
                    // for implements. When nothing was gathered and the item is not an implement,
                    // the base description is used instead.
                    StringBuilder sb = GetProperties(specificsRe);
                    if (_workspace.RulesElement_type(baseRe) == _workspace.StockTypeArmor()) { // Prepend 'SPECIAL' if there's SPECIAL
                        string special = _workspace.RulesElementField(baseRe, "Special");
                        if (!string.IsNullOrEmpty(special)) {
                            // A new builder is used so the special text lands in front. For
                            // example, special "X" and properties "A" give "Special: X\nA"; with
                            // no properties, the text ends in the newline.
                            StringBuilder sb2 = new StringBuilder();
                            sb2.Append("Special: ");
                            sb2.Append(special);
                            sb2.Append("\n");
                            sb2.Append(sb);
                            sb = sb2;
                        }
                    }
                    if (isNonWeaponImplement) {  // Items without detailed info (e.g., primitive weapons)
                        // An implement without an enchantment has its properties cut out of the
                        // base Full Text. An enchanted one has the base Properties field appended
                        // as a whole.
                        if (null == enchRe) {
                            string s = _workspace.RulesElementField(baseRe, "Full Text");
                            if (!string.IsNullOrEmpty(s)) {
                                // The start is 13 characters past the index of "Properties:", an
                                // 11-character label plus two more, so a missing label gives 12. The
                                // length ends one character before "Group:", so text is taken only
                                // when both labels are found and "Group:" comes after the start.
                                int propertiesTextStart = s.IndexOf("Properties:") + 13;
                                int propertiesTextLength = s.IndexOf("Group:") - propertiesTextStart - 1;  // It MIGHT be Weapon Group
                                if ((12 < propertiesTextStart) && 0 < propertiesTextLength) {
                                    if (0 < sb.Length) {
                                        sb.Append("\n");
                                    }
                                    sb.Append(s.Substring(propertiesTextStart, propertiesTextLength));
                                }
                            }
                        }
                        else {
                            string s = _workspace.RulesElementField(baseRe, "Properties");
                            if (!string.IsNullOrEmpty(s)) {
                                if (0 < sb.Length) {
                                    sb.Append("\n");
                                }
                                sb.Append(s);
                            }
                        }
                        // Stats are requested with no power, once preferring melee and once
                        // preferring range; either result may be null.
                        D20PowerStats meleeStats = _workspace.PowerStats(cl, null, D20Workspace.PREFER_MELEE);
                        D20PowerStats rangeStats = _workspace.PowerStats(cl, null, D20Workspace.PREFER_RANGE);
                        // When stats exist and text already comes before them, this newline and
                        // the one added before the first stat line leave a blank line above the
                        // stats. The melee and ranged lines are then separated by a single
                        // newline.
                        if ((null != meleeStats) || (null != rangeStats)) {
                            if (0 < sb.Length) {
                                sb.Append("\n");
                            }
                        }
                        if (null != meleeStats) {
                            if (0 < sb.Length) {
                                sb.Append("\n");
                            }
                            BuildPowerStatLine(sb, _workspace.RulesElementName(meleeStats.power), meleeStats.attack, meleeStats.damage);
                        }
                        if (null != rangeStats) {
                            if (0 < sb.Length) {
                                sb.Append("\n");
                            }
                            BuildPowerStatLine(sb, _workspace.RulesElementName(rangeStats.power), rangeStats.attack, rangeStats.damage);
                        }
                    }
                    else if (sb.Length < 1) {
                        string s = _workspace.RulesElementField(baseRe, "Description");
                        ReplaceTable(ref s);
                        sb.Append(s);
                    }
                    Properties = sb.ToString();
                    Notes = _workspace.CharLootNote(cl);
                    ItemSlot = _workspace.RulesElementField(baseRe, "Item Slot");
                    // Level and price are read from the enchantment when there is one, so an
                    // enchanted item shows the enchantment's level and gold cost.
                    Level = _workspace.RulesElementField(specificsRe, "Level");
                    Price = _workspace.RulesElementField(specificsRe, "Gold");

                    // All three usage flags are cleared before the scan, so flags set by an
                    // earlier refresh do not carry over.
                    CheckedAtWill = CheckedEncounter = CheckedDaily = false;
                    // Every specific whose field name contains "Power" is scanned. One value can
                    // set several flags, and each match calls its liner method in the order
                    // at-will, encounter, daily. For example, a value naming both Encounter and
                    // Daily sets both flags.
                    for (int i = 0; i < _workspace.RulesElementSpecificCount(specificsRe); i++) {
                        string fieldName = _workspace.RulesElementSpecificField(specificsRe, i);
                        if (fieldName.Contains("Power")) {
                            string val = _workspace.RulesElementSpecificValue(specificsRe, i);
                            if (val.Contains("At-Will")) {
                                LinerAtWill();
                                CheckedAtWill = true;
                            }
                            if (val.Contains("Encounter")) {
                                LinerEncounter();
                                CheckedEncounter = true;
                            }
                            if (val.Contains("Daily")) {
                                LinerDaily();
                                CheckedDaily = true;
                            }
                        }
                    }
                }
                else {
                    // A custom base only has a description, so only the details, note, count and
                    // damage are refreshed; every other field keeps its earlier value.
                    PowerDetails = BuildDetails(_workspace.RulesElementDescription(baseRe));
                    Notes = _workspace.CharLootNote(cl);
                    Quantity = _workspace.CharLootCount(cl);
                    BaseDamage = _workspace.RulesElementField(baseRe, "Damage");
                }
            }
            // Runs in every case, including a missing loot, so the base card always redraws with
            // whatever was set above.
            UpdatePowerCard();
        }
    }
}
