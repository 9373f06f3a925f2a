/*
 * Represents one selectable row pairing a display name with an optional weapon and power, plus a
 * Selected flag that raises property-change notification. The weapon is held as a CharLootID and
 * looked up again in the workspace on every read. Attack bonus, damage and defense are computed
 * from the workspace's power stats on the first read of any of them and then cached.
 */
#region Using directives


using D20RulesEngine;

#endregion

namespace CharTracker
{
    using AlviVik.XAMLUtilities;

    public class WeaponSelection : NotifyPropertyChangedBase, IOwnedObject
    {
        public object Owner { get; set; }

        public string ItemName
        {
            get { return _itemname; }
        }

        public bool Selected
        {
            get { return _selected; }

            set { UpdatePropertyValue("Selected", ref _selected, value); }
        }

        public unsafe RulesElement* Power { get; set; }

        public unsafe CharLoot* Weapon
        {
            // With no stored ID, this returns null; otherwise it returns whatever FindWeapon
            // returns.
            get { return weaponID != null ? ws.FindWeapon(weaponID) : null; }
            set
            {
                // Without a workspace or a weapon, no ID is kept, so Weapon reads back as null.
                if (null != ws && null != value)
                {
                    weaponID = new CharLootID(ws, value);
                }
                else
                {
                    weaponID = null;
                }
            }
        }

        public string AttackBonus
        {
            get
            {
                BuildStats();
                return _attackBonus;
            }
            protected set { _attackBonus = value; }
        }

        public string AttackDamage
        {
            get
            {
                BuildStats();
                return _attackDamage;
            }
            protected set { _attackDamage = value;}
        }

        public string DefenseType
        {
            get
            {
                BuildStats();
                return _defenseType;
            }
            protected set { _defenseType = value; }
        }

        public unsafe WeaponSelection(D20Workspace ws, string n, CharLoot* weap, RulesElement* pow)
        {
            this.ws = ws;
            _itemname = n;
            Weapon = weap;
            Power = pow;
            Selected = false;
        }

        /// <summary>
        /// Creates name-only rows such as "&lt;empty slot&gt;"; with no power, all three stat
        /// strings are empty.
        /// </summary>
        public unsafe WeaponSelection(string n)
            : this(null, n, null, null)
        {
        }

        /// <summary>
        /// Runs once per row, so later changes to the workspace are not reflected in the cached
        /// strings.
        /// </summary>
        private unsafe void BuildStats()
        {
            if(_statsBuilt)
            {
                return;
            }

            if (null != Power)
            {
                // A row without a weapon asks for stats in UNARMED mode; a null stats result
                // leaves the strings empty.
                uint mode = null == Weapon ? D20Workspace.UNARMED : 0;
                D20PowerStats stats = ws.PowerStats(Weapon, Power, mode);
                if (null != stats)
                {
                    AttackBonus = stats.attack.ToString();
                    AttackDamage = stats.damage;
                    DefenseType = PowerCardBasic.GetAbbreviatedDefenseString(stats.defense, true);
                }
                else
                {
                    AttackBonus = string.Empty; 
                    AttackDamage = string.Empty; 
                    DefenseType = string.Empty;
                }
            }
            else
            {
                AttackBonus = string.Empty;
                AttackDamage = string.Empty;
                DefenseType = string.Empty;
            }
            _statsBuilt = true;
        }

        string _itemname;
        bool _selected;
        bool _statsBuilt;
        D20Workspace ws;
        CharLootID weaponID;
        string _attackBonus;
        string _attackDamage;
        string _defenseType;
    }
}
