/*
 * Builds and tracks the weapon rows offered for either the sheet's basic-attack area or one
 * power's card, together with the names of the rows the user picked. When basic_attack_panel is
 * set, rows come from GetBasicAttacks: owned weapons with their default powers, unarmed attacks
 * and four "<empty slot>" rows. Otherwise, when PowerCard is set, InitWeaponsFromPower lists the
 * weapons valid for _powerName, with the default weapon first, then equipped weapons, then the
 * rest. Picked names live in _selectedWeapons. SaveSelections rebuilds that list from the rows,
 * GetLayoutXml and SetLayoutXml persist it, and SetIsCustomized compares it with
 * GetDefaultSelectedWeapons to set the customized flag.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

#endregion

namespace CharTracker
{
    using System.Linq;
    using D20RulesEngine;

    public class BasicAttackHolder
    {
        /// <summary>
        /// Rows bound to the selection list. The field is null until built, and Update sets it back
        /// to null. PopulateBasicAttackSelectionPanel and IsDefaultBasicAttacks treat null as "not
        /// built yet".
        /// </summary>
        private List<WeaponSelection> _basicAttackWeaponsToDisplay;

        /// <summary>
        /// When non-null, InitializeWeaponList builds the basic-attack rows, and the selection
        /// label speaks of the Basic Attack area instead of a power card.
        /// </summary>
        public MobilePanel basic_attack_panel;

        /// <summary>
        /// Consulted only when basic_attack_panel is null. A non-null value makes
        /// InitializeWeaponList and ResetToDefault rebuild from the power.
        /// </summary>
        public PowerCard PowerCard;
        /// <summary>
        /// A null or empty name sends the constructor down the basic-attack path and makes
        /// GetDefaultSelectedWeapons return null.
        /// </summary>
        public string _powerName = string.Empty;
        private CharacterSheetDisplay _parent;
        private D20Workspace _workspace;
        /// <summary>
        /// Picked row names, matched against WeaponSelection.ItemName. GetSelectedWeaponsList hands
        /// out this same list object, so callers see later changes.
        /// </summary>
        private List<string> _selectedWeapons;
        /// <summary>
        /// True when the saved picks differ from the power's default picks, and only then does
        /// GetLayoutXml write names. ResetToDefault clears it; otherwise only SetIsCustomized sets
        /// it.
        /// </summary>
        private bool customized;

        public List<WeaponSelection> GetBasicAttackWeapons
        {
            get { return _basicAttackWeaponsToDisplay; }
        }

        /// <summary>
        /// A null selections list becomes a new empty list, so later code never has to check
        /// _selectedWeapons for null. Without a power name, the basic-attack rows are built at
        /// once.
        /// </summary>
        public BasicAttackHolder(CharacterSheetDisplay parent, List<string> selections, string powerName, bool isBlank)
        {
            _parent = parent;
            _workspace = parent.Workspace;
            _selectedWeapons = selections == null ? new List<string>() : selections;
            _powerName = powerName;
            if (null == powerName || string.Empty == powerName)
            {
                InitBasicAttackList();
            }
            else
            {
                // Saved names mark a custom choice, as in SetLayoutXml.
                if (_selectedWeapons.Count > 0)
                {
                    SetIsCustomized();
                }
                // InitWeaponsFromPower reads customized to choose between the saved names and the
                // defaults, so the flag must be set before this call.
                InitWeaponsFromPower();
            }
        }

        public BasicAttackHolder(CharacterSheetDisplay parent, List<string> selections)
            : this(parent, selections, null, false)
        {
        }

        public BasicAttackHolder(CharacterSheetDisplay parent, List<string> selections, bool isBlank)
            : this(parent, selections, null, isBlank)
        {
        }


        /// <summary>
        /// After the reset, InitializeWeaponList rebuilds the rows from the current workspace. If
        /// neither basic_attack_panel nor PowerCard is set, the rows stay null.
        /// </summary>
        public void Update()
        {
            _basicAttackWeaponsToDisplay = null;
            InitializeWeaponList();
        }

        /// <summary>
        /// Rebuilds _selectedWeapons in row order from the rows whose Selected is true, then
        /// recomputes customized. The rows must already be built.
        /// </summary>
        public void SaveSelections()
        {
            _selectedWeapons.Clear();
            foreach (WeaponSelection selection in _basicAttackWeaponsToDisplay)
            {
                if (null != selection && selection.Selected)
                {
                    _selectedWeapons.Add(selection.ItemName);
                }
            }

            SetIsCustomized();
        }

        public int GetSelectedCount()
        {
            return _selectedWeapons.Count;
        }

        /// <summary>
        /// Joins the names with ':', so ["Dagger", "Unarmed"] gives "Dagger:Unarmed" and an empty
        /// list gives an empty string.
        /// </summary>
        public string GetSelectedWeaponsString()
        {
            StringBuilder sb = new StringBuilder(string.Empty);
            foreach (string selection in _selectedWeapons)
            {
                if (sb.Length > 0)
                {
                    sb.Append(":");
                }
                sb.Append(selection);
            }
            return sb.ToString();
        }

        public List<string> GetSelectedWeaponsList()
        {
            return _selectedWeapons;
        }

        /// <summary>
        /// Names are written only when customized. A customized but empty pick is marked
        /// Empty="true" so that SetLayoutXml reads it back as a deliberate choice. An element with
        /// no children and no marker reads back as a reset to default.
        /// </summary>
        public XElement GetLayoutXml()
        {
            XElement xe = new XElement("WeaponSelections");
            if (customized)
            {
                if (_selectedWeapons.Count == 0)
                {
                    xe.Add(new XAttribute("Empty", true));
                }
                foreach (string selection in _selectedWeapons)
                {
                    xe.Add(new XElement("WeaponSelection", new XAttribute("Name", selection)));
                }
            }
            return xe;
        }

        public void SetLayoutXml(XElement xe)
        {
            _selectedWeapons.Clear();
            // The saved names are cleared first, so a null or misnamed element leaves nothing
            // picked and nothing rebuilt.
            if (xe == null || "WeaponSelections" != xe.Name)
            {
                return;
            }

            foreach (XElement weaponElem in xe.Elements("WeaponSelection"))
            {
                // Every WeaponSelection child needs a Name attribute; a missing one throws.
                _selectedWeapons.Add(weaponElem.Attribute("Name").Value.ToString());
            }

            XAttribute xaEmpty = xe.Attribute("Empty");
            if (_selectedWeapons.Count > 0 || (xaEmpty != null && xaEmpty.Value == "true"))
            {
                // The first SetIsCustomized call makes InitWeaponsFromPower use the loaded names
                // instead of the defaults. The rebuild can run SaveSelections, which keeps only
                // names that match a selected row, so the flag is computed again afterward.
                SetIsCustomized();
                InitializeWeaponList();
                SetIsCustomized();
            }
            else
            {
                // No names and no Empty marker mean that the default picks were saved.
                ResetToDefault();
            }
        }

        /// <summary>
        /// With customized now false, InitWeaponsFromPower picks from GetDefaultSelectedWeapons.
        /// </summary>
        public void ResetToDefault()
        {
            customized = false;
            if (null != PowerCard)
            {
                InitWeaponsFromPower();
            }
            else
            { 
                // The saved picks go, or InitBasicAttackList would pick them again.
                _selectedWeapons.Clear();
                InitBasicAttackList();
            }
        }

        public int PopulateBasicAttackSelectionPanel()
        {
            // Nothing in this method changes the count, so it always returns zero.
            int errCount = 0;

            if (null == _basicAttackWeaponsToDisplay)
            {
                InitializeWeaponList();
            }

            _parent.BasicAttackWeaponSelectionList.ItemsSource = _basicAttackWeaponsToDisplay;
            // The label wording depends on the mode: power card when basic_attack_panel is null,
            // basic-attack area otherwise.
            _parent.BasicAttackSelectionLabel.Content = null == basic_attack_panel
                ? "Select which weapons you would like to appear\n" + "on the " + _powerName + " card."
                : "Use this window to select the weapons you'd\n" + "like to show in your Basic Attack area.";
            return errCount;
        }

        /// <summary>
        /// basic_attack_panel takes precedence over PowerCard. With neither set, nothing is built
        /// and the method returns zero.
        /// </summary>
        private int InitializeWeaponList()
        {
            if (null != basic_attack_panel)
            {
                return InitBasicAttackList();
            }
            else if (null != PowerCard)
            {
                return InitWeaponsFromPower();
            }
            return 0;
        }

        /// <summary>
        /// If saved names exist, GetBasicAttacks picks rows by name, and SaveSelections then trims
        /// _selectedWeapons to the names that matched. Without saved names, the default picks apply
        /// and _selectedWeapons stays empty.
        /// </summary>
        private int InitBasicAttackList()
        {
            bool recon = _selectedWeapons.Count > 0;
            _basicAttackWeaponsToDisplay = GetBasicAttacks(recon);
            if (recon)
            {
                SaveSelections();
            }
            return 0;
        }

        /// <summary>
        /// Compares the current rows with a fresh default build, position by position, on ItemName
        /// and Selected. Any difference in count, order, name or pick returns false.
        /// </summary>
        public bool IsDefaultBasicAttacks()
        {
            List<WeaponSelection> defaultWeapons = GetBasicAttacks(false);
            if (null == defaultWeapons)
            {
                return true; // shouldn't happen, but just in case
            }
            if (null == _basicAttackWeaponsToDisplay)
            {
                return true; // this should happen if the character has not been viewed yet
            }
            if (defaultWeapons.Count != _basicAttackWeaponsToDisplay.Count)
            {
                return false;
            }

            for (int idx = 0; idx < defaultWeapons.Count; idx++)
            {
                WeaponSelection curWeapon = _basicAttackWeaponsToDisplay[idx];
                WeaponSelection defaultWeapon = defaultWeapons[idx];
                if (curWeapon.ItemName != defaultWeapon.ItemName || curWeapon.Selected != defaultWeapon.Selected)
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Walks the workspace weapons by passing the previous pointer back to IterateWeapons until
        /// it returns null. In recon mode a row is picked when its name is saved; otherwise the
        /// first four rows are picked unless the sheet is blank. Example: with three single-mode
        /// weapons, rows 0 to 2 and Unarmed (Melee) are picked, and Unarmed (Range) is not.
        /// </summary>
        private unsafe List<WeaponSelection> GetBasicAttacks(bool recon)
        {
            CharLoot* weapon = null;
            bool blank = _parent.IsBlankSheet;
            List<WeaponSelection> rows = new List<WeaponSelection>();
            while ((weapon = _workspace.IterateWeapons(weapon)) != null)
            {
                // Weapons with a count below one are skipped.
                if (_workspace.CharLootCount(weapon) >= 1)
                {
                    RulesElement* re = _workspace.DefaultPower(weapon);
                    if (re != null)
                    {
                        string elementName = _workspace.RulesElementName(re);
                        string displayName = String.Empty;
                        // A dual weapon yields two rows, one using the power with PREFER_MELEE and
                        // one using the power with PREFER_RANGE.
                        if (_workspace.IsDualWeapon(weapon))
                        {
                            RulesElement* meleePower = _workspace.DefaultPower(weapon, D20Workspace.PREFER_MELEE);
                            displayName = _workspace.CharLootName(weapon) + " (Melee)";
                            WeaponSelection ws = new WeaponSelection(_workspace, displayName, weapon, meleePower);
                            // rows.Count is read before the Add, so default picking stops once
                            // four rows exist.
                            ws.Selected = recon ? _selectedWeapons.Contains(displayName) : !blank && rows.Count < 4;
                            rows.Add(ws);
                            RulesElement* rangedPower = _workspace.DefaultPower(weapon, D20Workspace.PREFER_RANGE);
                            elementName = _workspace.RulesElementName(rangedPower);
                            // The ranged row is "<weapon> (Range)" for Ranged Basic Attack and
                            // "<power> (<weapon>)" otherwise.
                            if ("Ranged Basic Attack" == elementName)
                            {
                                displayName = _workspace.CharLootName(weapon) + " (Range)";
                            }
                            else
                            {
                                displayName = elementName + " (" + _workspace.CharLootName(weapon) + ")";
                            }
                            ws = new WeaponSelection(_workspace, displayName, weapon, rangedPower);
                            ws.Selected = recon ? _selectedWeapons.Contains(displayName) : !blank && rows.Count < 4;
                            rows.Add(ws);
                        }
                        else
                        {
                            // A default power whose name contains "Basic" shows only the weapon
                            // name, e.g. "Longsword". Any other power shows "<power> (Longsword)".
                            displayName = elementName.Contains("Basic") ? _workspace.CharLootName(weapon) : elementName + " (" + _workspace.CharLootName(weapon) + ")";
                            if (_workspace.IsValidPowerCombo(weapon, re))
                            {
                                WeaponSelection ws = new WeaponSelection(_workspace, displayName, weapon, re);
                                ws.Selected = recon ? _selectedWeapons.Contains(displayName) : !blank && rows.Count < 4;
                                rows.Add(ws);
                            }
                        }
                    }
                }
            }

            // add unarmed
            RulesElement* unarmedMeleePower = _workspace.FindRulesElement(MeleeBasicPower, _workspace.StockTypePower());
            // The unarmed rows are added only when the stock Melee Basic Attack or Ranged Basic
            // Attack power is found.
            if (null != unarmedMeleePower)
            {
                WeaponSelection melee = new WeaponSelection(_workspace, "Unarmed (Melee)", null, unarmedMeleePower);
                melee.Selected = recon ? _selectedWeapons.Contains(melee.ItemName) : !blank && rows.Count < 4;
                rows.Add(melee);
            }
            RulesElement* unarmedRangePower = _workspace.FindRulesElement(RangedBasicPower, _workspace.StockTypePower());
            if (null != unarmedRangePower)
            {
                WeaponSelection range = new WeaponSelection(_workspace, "Unarmed (Range)", null, unarmedRangePower);
                range.Selected = recon ? _selectedWeapons.Contains(range.ItemName) : !blank && rows.Count < 4;
                rows.Add(range);
            }

            int emptyCount = 0;
            // In recon mode, as many empty slots are picked as "<empty slot>" entries were saved.
            if (recon)
            {
                foreach (string s in _selectedWeapons)
                {
                    if ("<empty slot>" == s)
                    {
                        emptyCount++;
                    }
                }
            }

            // Four empty rows are always appended. By default they are all picked on a blank
            // sheet; otherwise they are picked while the row count is below four. With two real
            // rows, the slots at counts 2 and 3 are picked and the other two are not.
            for (int idx = 0; idx < 4; idx++)
            {
                WeaponSelection ws = new WeaponSelection("<empty slot>");
                // The post-decrement compares before it subtracts, so two saved slots pick exactly
                // the first two empty rows.
                ws.Selected = recon ? emptyCount-- > 0 : blank || rows.Count < 4;
                rows.Add(ws);
            }

            return rows;
        }

        /// <summary>
        /// Compares the saved names with the power's defaults by count and membership, ignoring
        /// order. When there is no power (a null default list), customized stays false, so
        /// GetLayoutXml writes no names.
        /// </summary>
        public void SetIsCustomized()
        {
            List<string> defaultList = GetDefaultSelectedWeapons();

            customized = false;
            if (null == defaultList)
            {
                return;
            }

            if (defaultList.Count != _selectedWeapons.Count)
            {
                customized = true;
                return;
            }

            foreach (string s in _selectedWeapons)
            {
                if (!defaultList.Contains(s))
                {
                    customized = true;
                    return;
                }
            }
        }

        /// <summary>
        /// A dual power used on a dual weapon, or unarmed, adds both "(Melee)" and "(Range)" names.
        /// Otherwise only the weapon name is added. These names match the row names
        /// InitWeaponsFromPower builds, so defaults can be picked by name.
        /// </summary>
        private unsafe void AddToList(List<string> list, CharLoot* weapon, RulesElement* power)
        {
            string weaponName = null != weapon ? _workspace.CharLootName(weapon) : "Unarmed";

            if (_workspace.IsDualPower(power))
            {
                if (null == weapon || _workspace.IsDualWeapon(weapon))
                {
                    list.Add(weaponName + " (Melee)");
                    list.Add(weaponName + " (Range)");
                    return;
                }
            }

            list.Add(weaponName);
        }

        /// <summary>
        /// Returns null when the power name is empty or the power is not found. Otherwise it
        /// collects the valid owned weapons that are equipped, or all valid owned weapons when
        /// ShowAllWeaponsForCards is set.
        /// </summary>
        public unsafe List<string> GetDefaultSelectedWeapons()
        {
            bool showAll = _parent.ShowAllWeaponsForCards;
            List<string> defaultSelectedWeapons = new List<string>();

            if (string.IsNullOrEmpty(_powerName))
            {
                return null;
            }

            RulesElement* power = _workspace.FindRulesElement(_powerName, _workspace.StockTypePower());
            if (null == power)
            {
                return null;
            }

            CharLoot* weapon = null;
            while (null != (weapon = _workspace.IterateWeapons(weapon)))
            {
                if (_workspace.CharLootCount(weapon) >= 1 && _workspace.IsValidPowerCombo(weapon, power))
                {
                    bool isEquipped = _workspace.CharLootEquip(weapon) > 0;
                    if (showAll || isEquipped)
                    {
                        AddToList(defaultSelectedWeapons, weapon, power);
                    }
                }
            }

            // If nothing qualified, the first valid owned weapon in iteration order becomes the
            // default.
            if (0 == defaultSelectedWeapons.Count)
            {
                weapon = null; // find the first match even if it's not equipped
                while (null != (weapon = _workspace.IterateWeapons(weapon)))
                {
                    if (_workspace.CharLootCount(weapon) >= 1 && _workspace.IsValidPowerCombo(weapon, power))
                    {
                        AddToList(defaultSelectedWeapons, weapon, power);
                        break;
                    }
                }
            }

            D20PowerStats stats = _workspace.PowerStats(null, power, D20Workspace.UNARMED);
            if (null != stats)
            {
                // Unarmed is added when the power has unarmed stats and either all weapons are
                // shown or no weapon qualified.
                if (showAll || 0 == defaultSelectedWeapons.Count)
                {
                    AddToList(defaultSelectedWeapons, null, power);
                }
            }

            return defaultSelectedWeapons;
        }

        private unsafe int InitWeaponsFromPower()
        {
            // When customized, namesToSelect is the very list object held in _selectedWeapons.
            List<string> namesToSelect = customized ? _selectedWeapons : GetDefaultSelectedWeapons();
            _basicAttackWeaponsToDisplay = new List<WeaponSelection>();
            if (string.IsNullOrEmpty(_powerName))
            {
                return 0;
            }

            RulesElement* power = _workspace.FindRulesElement(_powerName, _workspace.StockTypePower());
            if (null == power)
            {
                return 0;
            }

            CharLoot* weapon = null;
            int errorCount = 0;
            string weaponName = string.Empty;

            _basicAttackWeaponsToDisplay = new List<WeaponSelection>();
            bool showAll = _parent.ShowAllWeaponsForCards;

            // The default weapon is recognized by pointer equality with each iterated weapon.
            CharLoot* defaultWeapon = _workspace.DefaultWeapon(power);

            int numSelected = 0;
            int numEquipped = 0;

            // Default-weapon rows go to the front, equipped rows after them, and others at the
            // end. Example: iterating A (unequipped), B (equipped), C (default) gives [A], then
            // [B, A], then [C, B, A].
            while (null != (weapon = _workspace.IterateWeapons(weapon)))
            {
                if (_workspace.CharLootCount(weapon) >= 1 && _workspace.IsValidPowerCombo(weapon, power))
                {
                    bool isEquipped = _workspace.CharLootEquip(weapon) > 0;
                    bool isDefaultWeapon = weapon == defaultWeapon;

                    if (_workspace.IsDualPower(power) && _workspace.IsDualWeapon(weapon))
                    {
                        weaponName = _workspace.CharLootName(weapon) + " (Melee)";
                        WeaponSelection ws = new WeaponSelection(_workspace, weaponName, weapon, power);
                        if (isDefaultWeapon)
                        {
                            // numSelected counts the default-weapon rows, so a dual default weapon
                            // adds two rows and the equipped insert point moves past both.
                            _basicAttackWeaponsToDisplay.Insert(numSelected++, ws);
                        }
                        else if (isEquipped)
                        {
                            _basicAttackWeaponsToDisplay.Insert(numSelected + numEquipped++, ws);
                        }
                        else
                        {
                            _basicAttackWeaponsToDisplay.Add(ws);
                        }

                        weaponName = _workspace.CharLootName(weapon) + " (Range)";
                        ws = new WeaponSelection(_workspace, weaponName, weapon, power);
                        if (isDefaultWeapon)
                        {
                            _basicAttackWeaponsToDisplay.Insert(numSelected++, ws);
                        }
                        else if (isEquipped)
                        {
                            _basicAttackWeaponsToDisplay.Insert(numSelected + numEquipped++, ws);
                        }
                        else
                        {
                            _basicAttackWeaponsToDisplay.Add(ws);
                        }


                    }
                    else
                    {
                        weaponName = _workspace.CharLootName(weapon);
                        WeaponSelection ws = new WeaponSelection(_workspace, weaponName, weapon, power);
                        if (isDefaultWeapon)
                        {
                            _basicAttackWeaponsToDisplay.Insert(numSelected++, ws);
                        }
                        else if (isEquipped)
                        {
                            _basicAttackWeaponsToDisplay.Insert(numSelected + numEquipped++, ws);
                        }
                        else
                        {
                            _basicAttackWeaponsToDisplay.Add(ws);
                        }
                    }
                }
            }

            // Unarmed rows are added only when the workspace returns stats for the power in
            // UNARMED mode.
            D20PowerStats stats = _workspace.PowerStats(null, power, D20Workspace.UNARMED);
            if (null != stats)
            {
                if (_workspace.IsDualPower(power))
                {
                    WeaponSelection meleeSelection = new WeaponSelection(_workspace, "Unarmed (Melee)", null, power);
                    _basicAttackWeaponsToDisplay.Add(meleeSelection);

                    WeaponSelection rangeSelection = new WeaponSelection(_workspace, "Unarmed (Range)", null, power);
                    _basicAttackWeaponsToDisplay.Add(rangeSelection);
                }
                else
                {
                    WeaponSelection selection = new WeaponSelection(_workspace, "Unarmed", null, power);
                    _basicAttackWeaponsToDisplay.Add(selection);
                }
            }

            // Selected must be applied before SaveSelections, because namesToSelect may be the very
            // list SaveSelections clears.
            foreach (WeaponSelection wep in _basicAttackWeaponsToDisplay)
            {
                wep.Selected = namesToSelect.Contains(wep.ItemName);
            }
            SaveSelections(); // force customized flag update

            return errorCount;
        }

        private const string MeleeBasicPower = "Melee Basic Attack";
        private const string RangedBasicPower = "Ranged Basic Attack";
    }
}
