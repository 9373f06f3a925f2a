/*
 * Builds the selectable power and weapon combinations for an attack or damage workspace panel and
 * tracks which ones the user picked. WeaponWorkspaceHolder asks the rules engine for every valid
 * weapon and power pairing, then every power used unarmed, then adds four empty slots. It files
 * each resulting item under both a weapon header and a power header, so the same item instance
 * appears in two trees. Each item splits the engine's attack total and damage expression into
 * named bonus strings, but only the first time a bonus property is read. Selection comes from a
 * saved list of combined names when the owning panel is customized; otherwise it defaults to at
 * most two rows. SaveSelections writes the state back to that list.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Xps.Serialization;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    /// <summary>
    /// One power/weapon combination, or an empty slot, shown as a selectable row; Stats holds the
    /// engine-computed numbers the bonus properties are parsed from.
    /// </summary>
    public class WorkspaceSelectionItem : NotifyPropertyChangedBase, IOwnedObject
    {
        #region Variables
        private object _owner = null;
        private string _itemName = null;
        private string _combinedName;
        private bool _isExpanded = false;
        private bool _selected = false;
        /// <summary>
        /// These flags are set before any parsing. Each breakdown is therefore computed at most
        /// once per item, and assigning Stats afterwards does not recompute it.
        /// </summary>
        private bool _dmgBuilt = false;
        private bool _atkBuilt = false;
        /// <summary>
        /// Every bonus string stays null unless a matching engine bonus is found, so bound fields
        /// show blank for bonuses that do not apply.
        /// </summary>
        private string _attackBonusHalfLevel = null;
        private string _attackBonusAbility = null;
        private string _attackBonusClass = null;
        private string _attackBonusProficiency = null;
        private string _attackBonusFeat = null;
        private string _attackBonusEnhancement = null;
        private string _attackBonusMisc = null;
        private string _damageBonusAbility = null;
        private string _damageBonusFeat = null;
        private string _damageBonusEnhancement = null;
        private string _damageBonusMisc1 = null;
        private string _damageBonusMisc2 = null;
        #endregion

        #region Properties

        public object Owner { get { return _owner; } set { _owner = value; } }
        public string ItemName { get { return _itemName; } protected set { _itemName = value; } }
        public string CombinedName { get { return _combinedName; } protected set { _combinedName = value; } }
        /// <summary>
        /// Raises a change notification so a bound tree view can expand or collapse the header row.
        /// </summary>
        public bool IsExpanded { get { return _isExpanded; } set { _isExpanded = value; OnPropertyChanged("IsExpanded"); } }

        /// <summary>
        /// Indicates if the item is selected for inclusion in the export list
        /// </summary>
        public bool Selected
        {
            get { return _selected; }
            set
            {
                // Every assignment marks the owning panel as customized, even one that leaves the
                // value unchanged. InitWorkspaceList later clears that flag when the final
                // selections equal the defaults.
                _selected = value;

                PanelModelComboWorkspace panel = OwnershipHelpers.GetOwner<PanelModelComboWorkspace>(this);
                if (panel != null)
                    panel.IsCustomized = true;

                OnPropertyChanged("Selected");
            }
        }

        /// <summary>
        /// If this represents an attack, the weapon used for the attack
        /// </summary>
        public unsafe D20RulesEngine.CharLoot* Weapon { get; set; }

        /// <summary>
        /// If this represents an attack, the power/class_feature used for the attack
        /// </summary>
        public unsafe D20RulesEngine.RulesElement* Power { get; set; }

        /// <summary>
        /// If this element has computed stats associated with it, they will be stored here
        /// </summary>
        public D20RulesEngine.D20PowerStats Stats { get; set; }

        /// <summary>
        /// The attack expression for this combination
        /// </summary>
        public string AtkString { get; set; }

        /// <summary>
        /// The damage expression for this combination
        /// </summary>
        public string DmgString { get; set; }

        /// <summary>
        /// The name of the weapon
        /// </summary>
        public string WeaponName { get; set; }

        /// <summary>
        /// The name of the selected power
        /// </summary>
        public string PowerName { get; set; }

        #region Attack Properties

        /// <summary>
        /// Reading any attack bonus triggers the one-time parse. The protected setters are what
        /// BuildAttackStats uses to store its results.
        /// </summary>
        public string AttackBonusHalfLevel { get { BuildAttackStats(); return _attackBonusHalfLevel; } protected set { _attackBonusHalfLevel = value; } }
        public string AttackBonusAbility { get { BuildAttackStats(); return _attackBonusAbility; } protected set { _attackBonusAbility = value; } }
        public string AttackBonusClass { get { BuildAttackStats(); return _attackBonusClass; } protected set { _attackBonusClass = value; } }
        public string AttackBonusProficiency { get { BuildAttackStats(); return _attackBonusProficiency; } protected set { _attackBonusProficiency = value; } }
        public string AttackBonusFeat { get { BuildAttackStats(); return _attackBonusFeat; } protected set { _attackBonusFeat = value; } }
        public string AttackBonusEnhancement { get { BuildAttackStats(); return _attackBonusEnhancement; } protected set { _attackBonusEnhancement = value; } }
        public string AttackBonusMisc { get { BuildAttackStats(); return _attackBonusMisc; } protected set { _attackBonusMisc = value; } }

        #endregion

        #region Damage Properties

        /// <summary>
        /// Reading any damage bonus triggers the one-time parse of the damage expression.
        /// </summary>
        public string DamageBonusAbility { get { BuildDamageStats(); return _damageBonusAbility; } protected set { _damageBonusAbility = value; } }
        public string DamageBonusFeat { get { BuildDamageStats(); return _damageBonusFeat; } protected set { _damageBonusFeat = value; } }
        public string DamageBonusEnhancement { get { BuildDamageStats(); return _damageBonusEnhancement; } protected set { _damageBonusEnhancement = value; } }
        public string DamageBonusMisc1 { get { BuildDamageStats(); return _damageBonusMisc1; } protected set { _damageBonusMisc1 = value; } }
        public string DamageBonusMisc2 { get { BuildDamageStats(); return _damageBonusMisc2; } protected set { _damageBonusMisc2 = value; } }

        #endregion
        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the inputs; no bonus is parsed until a bonus property is read.
        /// </summary>
        public WorkspaceSelectionItem(string powerName, string combinedName, D20RulesEngine.D20PowerStats powerStats)
        {
            ItemName = powerName;
            CombinedName = combinedName;
            Stats = powerStats;
        }
        #endregion

        #region Methods
        
        /// <summary>
        /// Parse the power's attack expression into the class local data members
        /// </summary>
        private void BuildAttackStats()
        {
            if (_atkBuilt)
                return;

            // The flag is set before the null check, so an item built with null stats, such as an
            // empty slot, never parses and keeps every attack bonus null.
            _atkBuilt = true;

            // The array index selects the target property in the chain below, so reordering the
            // entries changes which property receives which bonus. A bonus matches when its engine
            // name starts with an entry.
            string[] knownAttributes = new string[] { "HALF-LEVEL", "abilmod", "Class", "Proficiency", "Feat", "Enhancement" };

            if (Stats == null)
                return;

            int sum = 0;
            {
                int modValue;                

                // For each engine bonus, the first matching prefix wins and the inner loop stops.
                // Bonuses that match no prefix are not added to the sum, so they fall through to
                // the misc value.
                uint ct = Stats.AttBonusCount();
                for (uint i = 0; i < ct; ++i)
                {
                    for (int j = 0; j < knownAttributes.Length; ++j)
                    {
                        if (Stats.AttBonusName(i).IndexOf(knownAttributes[j]) == 0)
                        {
                            modValue = Stats.AttBonus(i);
                            // If two engine bonuses match the same prefix, the later one
                            // overwrites the string, but both still count toward the sum.
                            if (j == 0)
                                AttackBonusHalfLevel = modValue.ToString();
                            else if (1 == j)
                                AttackBonusAbility = modValue.ToString();
                            else if (2 == j)
                                AttackBonusClass = modValue.ToString();
                            else if (3 == j)
                                AttackBonusProficiency = modValue.ToString();
                            else if (4 == j)
                                AttackBonusFeat = modValue.ToString();
                            else if (5 == j)
                                AttackBonusEnhancement = modValue.ToString();

                            // Example: an attack of 7 with a half-level bonus of 2 and an ability
                            // bonus of 4 gives a sum of 6, so the misc value becomes "1". A total
                            // of exactly 6 makes it an empty string rather than null.
                            sum += modValue;
                            break;
                        }
                    }
                }
            }

            //Set the overflow portion - this might be all of it if we didn't match any of the knownAttributes
            AttackBonusMisc = (Stats.attack - sum == 0) ? string.Empty : (Stats.attack - sum).ToString();
        }

        /// <summary>
        /// Parse the power's damage expression into the class local data members
        /// </summary>
        private void BuildDamageStats()
        {
            if (_dmgBuilt)
                return;

            // As with attacks, the flag is set first, so null stats or a null damage string leaves
            // every damage bonus null for good.
            _dmgBuilt = true;

            if (Stats != null && Stats.damage != null)
            {
                string[] knownAttributes = new string[] { "abilmod", "Feat", "Enhancement" };

                int sum = 0;
                // Takes the flat modifier after the last '+', or, failing that, after the last
                // '-'. Example: "2d6+5" starts at index 3, so "+5" is parsed to 5, and "1d4-1"
                // yields -1.
                int modifierStart = Stats.damage.LastIndexOf('+');
                if (-1 == modifierStart)
                    modifierStart = Stats.damage.LastIndexOf('-');

                // With no sign at all, the whole expression is handed to the parser. An empty
                // damage string gives 0 here, fails the length test below and leaves the sum at 0.
                if (-1 == modifierStart)
                    modifierStart = 0;

                if (modifierStart > -1 && modifierStart < Stats.damage.Length)
                    sum = NumberHelpers.TryParseInt(Stats.damage.Substring(modifierStart));

                // Accumulates the engine bonuses that match none of the known prefixes; these
                // become DamageBonusMisc1.
                int backgroundMod = 0;
                uint ct = Stats.DmgBonusCount();

                {
                    for (uint i = 0; i < ct; ++i)
                    {
                        bool matched = false;
                        int modValue = Stats.DmgBonus(i);

                        for (int j = 0; j < knownAttributes.Length; ++j)
                        {
                            if (Stats.DmgBonusName(i).IndexOf(knownAttributes[j]) == 0)
                            {
                                if (j == 0)
                                    DamageBonusAbility = modValue.ToString();
                                else if (1 == j)
                                    DamageBonusFeat = modValue.ToString();
                                else if (2 == j)
                                    DamageBonusEnhancement = modValue.ToString();

                                // Each listed bonus is subtracted from the parsed flat modifier,
                                // so what remains is the part the engine's bonus list does not
                                // explain.
                                sum -= modValue;
                                matched = true;
                                break;
                            }
                        }

                        if (!matched) //We assume any unmatched attributes as misc, go ahead and setting it here
                        {
                            // Unmatched bonuses are subtracted from the remainder as well as
                            // collected, so they are not counted twice.
                            backgroundMod += modValue;
                            sum -= modValue;
                        }
                    }
                }

                // Example: for "2d6+7" with ability 4, feat 1 and one unmatched bonus of 1, Misc1
                // is "1" and the remainder is 7-4-1-1 = 1. Zero values become null here, unlike
                // the attack misc value, which becomes an empty string.
                DamageBonusMisc1 = backgroundMod == 0 ? null : backgroundMod.ToString();
                DamageBonusMisc2 = sum == 0 ? null : sum.ToString();
            }
        }
        #endregion
    }

    /// <summary>
    /// Adds no behavior; the subtype only records that the item was built for an attack workspace
    /// panel.
    /// </summary>
    public class WorkspaceAttackItem : WorkspaceSelectionItem
    {
        public WorkspaceAttackItem(string powerName, string combinedName, D20RulesEngine.D20PowerStats powerStats) : base(powerName, combinedName, powerStats) { }
    }

    /// <summary>
    /// Built for any panel type other than ATTACK_WORKSPACE.
    /// </summary>
    public class WorkspaceDamageItem : WorkspaceSelectionItem
    {
        public WorkspaceDamageItem(string powerName, string combinedName, D20RulesEngine.D20PowerStats powerStats) : base(powerName, combinedName, powerStats) { }
    }

    /// <summary>
    /// This panel holds the child selection objects and controls the workspace display lists for weapons
    /// </summary>
    public class WeaponWorkspaceHolder : BaseOwnedObject
    {
        #region Variables
        /// <summary>
        /// Both collections hold the same item instances grouped two ways, so toggling a row in one
        /// tree also shows in the other. Null means the lists must be rebuilt.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<WorkspaceSelectionHeader> ocWorkspaceWeaponsByWeapon = null;
        private System.Collections.ObjectModel.ObservableCollection<WorkspaceSelectionHeader> ocWorkspaceWeaponsByPower = null;

        /// <summary>
        /// Decides whether InitWorkspaceList creates attack or damage items.
        /// </summary>
        private PanelTypes _panelType = PanelTypes.UNKNOWN;
           
        #endregion

        #region Properties       
        /// <summary>
        /// Exposes only the by-weapon grouping. SaveSelections walks this one, so the empty-slot
        /// header, which sits in both lists, is read once.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<WorkspaceSelectionHeader> GetWorkspaceWeapons { get { return this.ocWorkspaceWeaponsByWeapon; } }
        #endregion


        /// <summary>
        /// This holds all the power/weapon combinations the user has selected to include in their export
        /// </summary>
        private List<String> _selectedComboList = new List<String>();
        /// <summary>
        /// The panel whose workspace, blank-sheet flag and tree views this holder reads and writes.
        /// </summary>
        private CharacterSheetDisplay _parent = null;

        private D20RulesEngine.D20Workspace _workspace = null;


        #region Constructor
        public WeaponWorkspaceHolder(CharacterSheetDisplay parent, List<String> selections, PanelTypes type)
        {
            _parent = parent;
            _workspace = parent.Workspace;   
            // Keeps the caller's list instance rather than copying it, so SaveSelections clearing
            // and refilling it is visible to the caller.
            _selectedComboList = selections;
            _panelType = type;
        }
        #endregion

        /// <summary>
        /// Building waits until attachment because InitWorkspaceList looks up the owning
        /// PanelModelComboWorkspace and uses it without a null check.
        /// </summary>
        protected override void AttachToOwner()
        {
            base.AttachToOwner();
            InitWorkspaceList();
            return;
        }

        /// <summary>
        /// Update the held object collections used by the selection control's listing types 
        /// </summary>
        public void Update()
        {
            // Discards both trees and rebuilds them from the engine. The tree views are rebound
            // only when the workspace panel is visible; otherwise PopulateWorkspaceSelectionPanel
            // binds the fresh lists later.
            ocWorkspaceWeaponsByWeapon = null;
            ocWorkspaceWeaponsByPower = null;

            InitWorkspaceList();

            //Refresh the display if the user is looking at it
            if (_parent.WorkspaceStackPanel.Visibility == Visibility.Visible)
                PopulateWorkspaceSelectionPanel();
        }        

        /// <summary>
        /// Loop over the citems and map the ones selected into the selected list
        /// </summary>
        public void SaveSelections()
        {
            // Rebuilds the list in by-weapon order using combined names. Each selected empty slot
            // adds a single space, which InitWorkspaceList counts on the next build to restore
            // that many selected slots.
            this._selectedComboList.Clear();

            WorkspaceSelectionHeader weaponSection = null;
            WorkspaceSelectionItem item = null;
            for (int i = 0; i < this.GetWorkspaceWeapons.Count; i++)
            {
                weaponSection = this.GetWorkspaceWeapons[i];
                for (int j = 0; j < weaponSection.Children.Count; j++)
                {
                    item = weaponSection.Children[j];
                    if (item != null && item.Selected)
                    {
                        _selectedComboList.Add(item.CombinedName);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the count of selected items
        /// </summary>
        /// <returns></returns>
        public int GetSelectedCount()
        {
            // Counts the saved list, not the live Selected flags, so it reflects the last
            // SaveSelections call, or the list passed in if none has run.
            return _selectedComboList.Count;
        }

        /// <summary>
        /// Get the selected combos string including any leading whitespace
        /// </summary>
        /// <returns></returns>
        public string GetSelectedCombos()
        {
            // Joins entries with ':'. Example: "Melee Basic Attack - Unarmed" followed by one
            // empty slot gives "Melee Basic Attack - Unarmed: ", because empty-slot entries are a
            // single space.
            StringBuilder selected = new StringBuilder(String.Empty);
            {
                foreach (string combo in _selectedComboList)
                {
                    if (selected.Length > 0)
                        selected.Append(":");

                    selected.Append(combo);
                }
            }

            return selected.ToString();
        }

        public void OverrideWorkspaceLists(CharacterSheetDisplay display)
        {
        }

        /// <summary>
        /// Populate a rich text box with the Attack compatible workspace expressions, updating the workspace lists if neccesary
        /// </summary>
        /// <returns></returns>
        public int PopulateWorkspaceSelectionPanel()
        {
            int populatedCount = 0;

            // Returns 0 when the lists already exist; a count is returned only when this call had
            // to build them.
            if (ocWorkspaceWeaponsByWeapon == null || ocWorkspaceWeaponsByPower == null)
                populatedCount = InitWorkspaceList();

            // Binds both groupings to their tree views; the same items back both.
            _parent.WorkspaceSelectionByWeaponTreeView.ItemsSource = ocWorkspaceWeaponsByWeapon;
            _parent.WorkspaceSelectionByPowerTreeView.ItemsSource = ocWorkspaceWeaponsByPower;

            return populatedCount; 
        }

        /// <summary>
        /// Build the internal list.  This is based on where we are in the code, specifically if the user has asked to use the correct workspace
        /// </summary>
        private unsafe int InitWorkspaceList()
        {
            D20RulesEngine.D20Workspace workspace = _workspace;

			D20RulesEngine.CharLoot *weapon = null;
            D20RulesEngine.CharElement *power = null;
            WorkspaceSelectionHeader weaponSection = null;

            D20RulesEngine.RulesElement *el = null;
            D20RulesEngine.D20PowerStats stats = null;
            // On a blank sheet no basic attacks are preselected, but uncustomized empty slots can
            // still fill the two default rows.
            bool blankSheet = _parent.IsBlankSheet;
            // Stays true only while every combination's selection equals its default basic flag;
            // empty slots are not checked.
            bool setsEqual = true;

            int count = 0;
            // Caps the default selection at two rows, shared across all weapons, unarmed powers
            // and then empty slots.
            int basicRowCount = 0;

            // Read once before building; changes made by the Selected setters during this build do
            // not affect it.
            bool userCustomized = AlviVik.XAMLUtilities.OwnershipHelpers.GetOwner<PanelModelComboWorkspace>(this).IsCustomized;

            ocWorkspaceWeaponsByWeapon = new System.Collections.ObjectModel.ObservableCollection<WorkspaceSelectionHeader>();
            ocWorkspaceWeaponsByPower = new System.Collections.ObjectModel.ObservableCollection<WorkspaceSelectionHeader>();

			// The engine call acts as a cursor: passing null starts the walk, and each call
			// returns the next weapon until null.
			while ((weapon = workspace.IterateWeapons(weapon)) != null)
			{
				// Only weapons the character actually holds at least one of get a section.
				if (workspace.CharLootCount(weapon) >= 1)
				{
					weaponSection = new WorkspaceSelectionHeader(workspace.CharLootName(weapon));

					// The power cursor is reset so every power is tried against each weapon.
					power = null;
					while ((power = workspace.IterateCharElements(power, workspace.StockTypePower())) != null)
					{
						el = workspace.CharToRulesElement(power);
						if (workspace.IsValidPowerCombo(weapon, el))
						{
							stats = workspace.PowerStats(weapon, el);
							if (stats != null)
							{
								string powerName = workspace.RulesElementName(el);
								// The combined "power - weapon" name is the key that is saved and
								// matched against the selection list, so changing its format
								// breaks saved selections.
								string combined = powerName + " - " + weaponSection.ItemName;
								WorkspaceSelectionItem selectionItem = PanelTypes.ATTACK_WORKSPACE != this._panelType
									? (WorkspaceSelectionItem)new WorkspaceDamageItem(powerName, combined, stats)
									: new WorkspaceAttackItem(powerName, combined, stats);
								bool basic = false;

								//Check if this is one of the basic attacks and we're not in a blank sheet - overflow goes on the NEXT page :)						
								if (!blankSheet && basicRowCount < 2 && _basicAttacks.Contains(powerName))
								{
									// Only the first two basic-attack rows met in iteration order,
									// weapons first and then unarmed, become defaults.
									basic = true;
									basicRowCount++;
								}

								if(userCustomized)
								{
									// A customized panel restores membership from the saved list;
									// combinations no longer present simply drop out.
									selectionItem.Selected = _selectedComboList.Contains(combined);
								}
								else
								{
									selectionItem.Selected = basic;
								}
								
								// Any row whose selection differs from its default marks the set
								// as customized.
								setsEqual &= (selectionItem.Selected == basic);

								// Owner lets the item find the panel through OwnershipHelpers.
								// Stats is assigned again with the same object the constructor
								// received.
								selectionItem.Owner = this;
								selectionItem.Weapon = weapon;
								selectionItem.Power = el;
								selectionItem.Stats = stats;
								selectionItem.WeaponName = weaponSection.ItemName;
								selectionItem.PowerName = powerName;
								selectionItem.AtkString = stats.attack.ToString();
								selectionItem.DmgString = stats.damage;

								weaponSection.Children.Add(selectionItem);

								// Linear search for an existing power header by name; a new header
								// is appended the first time a power is seen.
								bool found = false;
								//Now do the power version of the section
								for (int k = 0; k < this.ocWorkspaceWeaponsByPower.Count; k++)
								{
									if (this.ocWorkspaceWeaponsByPower[k].ItemName == powerName)
									{
										this.ocWorkspaceWeaponsByPower[k].Children.Add(selectionItem);
										found = true;
										break;
									}
								}

								if (!found)
								{
									WorkspaceSelectionHeader newHeader = new WorkspaceSelectionHeader(powerName);
									newHeader.Children.Add(selectionItem);
									this.ocWorkspaceWeaponsByPower.Add(newHeader);
								}
								count++;
							}
						}
					}

					// The weapon section is added even if no power combination was valid for it.
					ocWorkspaceWeaponsByWeapon.Add(weaponSection);
				}
			}

            //Weapon-less powers (Unarmed)
            weaponSection = new WorkspaceSelectionHeader("Unarmed");
            // Second pass: every power is asked for unarmed stats with no weapon and no combo
            // validity check; a null result excludes the power.
            power = null;
            while ((power = workspace.IterateCharElements(power, workspace.StockTypePower())) != null)
            {
                el = workspace.CharToRulesElement(power);
                stats = workspace.PowerStats(null, el, D20RulesEngine.D20Workspace.UNARMED);
                if (stats != null)
                {
                    string powerName = workspace.RulesElementName(el);
                    string combined = powerName + " - " + weaponSection.ItemName;

					WorkspaceSelectionItem selectionItem = PanelTypes.ATTACK_WORKSPACE != this._panelType
								? (WorkspaceSelectionItem)new WorkspaceDamageItem(powerName, combined, stats)
								: new WorkspaceAttackItem (powerName, combined, stats);

					bool basic = false;
                    //Check if this is one of the basic attacks and we're not in a blank sheet - overflow goes on the NEXT page :)						
                    if (!blankSheet && basicRowCount < 2 && _basicAttacks.Contains(powerName))
                    {
                        basic = true;
                        basicRowCount++;
                    }

                    if (userCustomized)
                    {
                        selectionItem.Selected = _selectedComboList.Contains(combined);
                    }
                    else
                    {
                        selectionItem.Selected = basic;
                    }
                     
                    setsEqual &= (selectionItem.Selected == basic);

                    selectionItem.Owner = this;
                    // The weapon pointer is null here, because the weapon loop ended only when the
                    // cursor returned null.
                    selectionItem.Weapon = weapon;
                    selectionItem.Power = el;
                    selectionItem.Stats = stats;
                    selectionItem.WeaponName = weaponSection.ItemName;
                    selectionItem.PowerName = powerName;
                    selectionItem.AtkString = stats.attack.ToString();
                    selectionItem.DmgString = stats.damage;

                    weaponSection.Children.Add(selectionItem);

					bool found = false;
					//Now do the power version of the section
					for (int k = 0; k < this.ocWorkspaceWeaponsByPower.Count; k++)
					{
						if (this.ocWorkspaceWeaponsByPower[k].ItemName == powerName)
						{
							this.ocWorkspaceWeaponsByPower[k].Children.Add(selectionItem);
							found = true;
							break;
						}
					}

					if (!found)
					{
						WorkspaceSelectionHeader newHeader = new WorkspaceSelectionHeader(powerName);
						newHeader.Children.Add(selectionItem);
						this.ocWorkspaceWeaponsByPower.Add(newHeader);
					}

					count++;
                }
            }

            // The Unarmed section is added even when empty.
            ocWorkspaceWeaponsByWeapon.Add(weaponSection);

            //Track off_screen overflow as the user selects/unselects items
            int savedEmptySlots = 0;

            // Counts the single-space entries saved for selected empty slots.
            if (userCustomized)
            {
                foreach (String combo in _selectedComboList)
                {
                    if (" " == combo)
                        savedEmptySlots++;
                }
            }


            //Empty Slot weapon section
            weaponSection = new WorkspaceSelectionHeader("Empty Slots");
            // Exactly four empty slots, each with null stats and a single space as combined name;
            // their bonus properties therefore stay null.
            for (int i = 0; i < 4; i++)
            {
                WorkspaceSelectionItem selectionItem = PanelTypes.ATTACK_WORKSPACE != this._panelType
								? (WorkspaceSelectionItem)new WorkspaceDamageItem("<empty slot>", " ", null)
								: new WorkspaceAttackItem("<empty slot>", " ", null);

				// Restores as many selected slots as were saved; any extra saved entries beyond
				// four are ignored.
				if (userCustomized)
                {
                    if (savedEmptySlots > 0)
                    {
                        selectionItem.Selected = true;
                        savedEmptySlots--;
                    }
                    else
                    {
                        selectionItem.Selected = false;
                    }
                }
                else if (basicRowCount < 2)
                {
                    selectionItem.Selected = true;
                    basicRowCount++;
                }
                else
                {
                    selectionItem.Selected = false;
                }

                selectionItem.Owner = this;
                selectionItem.Weapon = null;
                selectionItem.Power = null;
                selectionItem.WeaponName = selectionItem.ItemName;
                selectionItem.PowerName = selectionItem.ItemName;
                selectionItem.AtkString = "";
                selectionItem.DmgString = "";
                weaponSection.Children.Add(selectionItem);

                count++;
            }

            // The same header object is added to both lists, so empty slots appear under both
            // groupings.
            ocWorkspaceWeaponsByWeapon.Add(weaponSection);
            ocWorkspaceWeaponsByPower.Add(weaponSection);

            // If the build reproduced the defaults, the customized flag is cleared, undoing any
            // flags the Selected assignments above set.
            if (setsEqual)
                OwnershipHelpers.GetOwner<PanelModelComboWorkspace>(this).IsCustomized = false;

            // Uncustomized panels write the defaults back into the shared selection list, so
            // GetSelectedCombos reports them.
            if (!userCustomized)//Make the selected representation match what the engine considers the defaults
                SaveSelections();

            return count;
        }

        //All the basic attacks we know about we want to mark as such in the view
        static private HashSet<string> _basicAttacks = new HashSet<string>() { "Melee Basic Attack", "Ranged Basic Attack", "Magic Missile", "Eldritch Blast" };
    }
}
