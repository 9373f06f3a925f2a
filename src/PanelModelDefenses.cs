using RulesEngineCommon;
using AlviVik.XAMLUtilities;
using D20RulesEngine;

namespace CharTracker
{
    /// <summary>
    /// Provides data model for defenses panel.
    /// </summary>
    public class PanelModelDefenses : PanelDataModelBase
    {
        /// <summary>
        /// Headers and defenses share this list, so index does not equal defense.
        /// </summary>
        private ObservableList<PanelItemModelDefenseBase> _defenseList;

        /// <summary>
        /// Gets or sets defense panels model list.
        /// </summary>
        [OwnedListAttribute]
        public ObservableList<PanelItemModelDefenseBase> DefenseList
        {
            get
            {
                return _defenseList;
            }

            set
            {
                UpdatePropertyValue("DefenseList", ref _defenseList, value);
            }
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="builder">Builder state object reference.</param>
        /// <param name="panel">owner panel.</param>
        /// <param name="type">Type of panel.</param>
        public PanelModelDefenses(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base(builder, panel, type)
        {
            // Fixed order: the armor header goes before AC and an "other" header before each of
            // FORT, REF and WILL, eight items in all. Each name must be a stat name that
            // GetCharStat accepts.
            DefenseList = new ObservableList<PanelItemModelDefenseBase>();
            DefenseList.Add(new PanelItemModelDefenseHeaderArmor());
            DefenseList.Add(new PanelItemModelDefense(Builder.Workspace, "AC", "AC", _parent.ParentDisplay.IsBlankSheet));
            DefenseList.Add(new PanelItemModelDefenseHeaderOther());
            DefenseList.Add(new PanelItemModelDefense(Builder.Workspace, "Fortitude Defense", "FORT", _parent.ParentDisplay.IsBlankSheet));
            DefenseList.Add(new PanelItemModelDefenseHeaderOther());
            DefenseList.Add(new PanelItemModelDefense(Builder.Workspace, "Reflex Defense", "REF", _parent.ParentDisplay.IsBlankSheet));
            DefenseList.Add(new PanelItemModelDefenseHeaderOther());
            DefenseList.Add(new PanelItemModelDefense(Builder.Workspace, "Will Defense", "WILL", _parent.ParentDisplay.IsBlankSheet));
        }

        /// <summary>
        /// Updates values based on current workspace state.
        /// </summary>
        public override void UpdatePanel()
        {
            // Every entry is created non-null in the constructor; the headers' Update does
            // nothing.
            foreach (PanelItemModelDefenseBase defense in DefenseList)
            {
                defense.Update(Builder.Workspace, _parent.ParentDisplay.IsBlankSheet);
            }
        }
    }

    /// <summary>
    /// Base model for defense item panels.
    /// </summary>
    public class PanelItemModelDefenseBase : NotifyPropertyChangedBase, IOwnedObject
    {
        /// <summary>
        /// Gets or sets object that owns this one.
        /// </summary>
        public object Owner { get; set; }

        /// <summary>
        /// Updates this item in response to values having changed in the workspace.
        /// </summary>
        /// <param name="ws">Current workspace.</param>
        /// <param name="isBlank">Indicates if sheet is blank.</param>
        public virtual void Update(D20RulesEngine.D20Workspace ws, bool isBlank)
        {
        }
    }

    /// <summary>
    /// Model for defense item panel.
    /// </summary>
    public class PanelItemModelDefense : PanelItemModelDefenseBase
    {
        private string _name;
        private string _abbr;
        private string _score;
        private string _tenPlusHalf;
        private string _abilityBonus;
        private string _classBonus;
        private string _featBonus;
        private string _enhancementBonus;
        private string _miscBonus1;
        private string _miscBonus2;
        private string _conditionals;

        /// <summary>
        /// Gets name of this defense.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }

            protected set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Gets abbreviated name for this defense.
        /// </summary>
        public string Abbr
        {
            get
            {
                return _abbr;
            }

            protected set
            {
                _abbr = value;
            }
        }

        /// <summary>
        /// Gets or sets defense value.
        /// </summary>
        public string Score
        {
            get
            {
                return _score;
            }

            set
            {
                UpdatePropertyValue("Score", ref _score, value);
            }
        }

        /// <summary>
        /// Gets or sets defense 10+1/2 level value.
        /// </summary>
        public string TenPlusHalf
        {
            get
            {
                return _tenPlusHalf;
            }

            set
            {
                UpdatePropertyValue("TenPlusHalf", ref _tenPlusHalf, value);
            }
        }

        /// <summary>
        /// Gets or sets defense ability bonus.
        /// </summary>
        public string AbilityBonus
        {
            get
            {
                return _abilityBonus;
            }

            set
            {
                UpdatePropertyValue("AbilityBonus", ref _abilityBonus, value);
            }
        }

        /// <summary>
        /// Gets or sets defense class bonus.
        /// </summary>
        public string ClassBonus
        {
            get
            {
                return _classBonus;
            }

            set
            {
                UpdatePropertyValue("ClassBonus", ref _classBonus, value);
            }
        }

        /// <summary>
        /// Gets or sets defense feat bonus.
        /// </summary>
        public string FeatBonus
        {
            get
            {
                return _featBonus;
            }

            set
            {
                UpdatePropertyValue("FeatBonus", ref _featBonus, value);
            }
        }

        /// <summary>
        /// Gets or sets defense enhancement bonus.
        /// </summary>
        public string EnhancementBonus
        {
            get
            {
                return _enhancementBonus;
            }

            set
            {
                UpdatePropertyValue("EnhancementBonus", ref _enhancementBonus, value);
            }
        }

        /// <summary>
        /// Gets or sets defense miscellaneous bonus 1.
        /// </summary>
        public string MiscBonus1
        {
            get
            {
                return _miscBonus1;
            }

            set
            {
                UpdatePropertyValue("MiscBonus1", ref _miscBonus1, value);
            }
        }

        /// <summary>
        /// Gets or sets defense miscellaneous bonus 2.
        /// </summary>
        public string MiscBonus2
        {
            get
            {
                return _miscBonus2;
            }

            set
            {
                UpdatePropertyValue("MiscBonus2", ref _miscBonus2, value);
            }
        }

        /// <summary>
        /// Gets or sets conditional string.
        /// </summary>
        public string Conditionals
        {
            get
            {
                return _conditionals;
            }

            set
            {
                UpdatePropertyValue("Conditionals", ref _conditionals, value);
            }
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="ws">Workspace reference.</param>
        /// <param name="name">Name of the defense.</param>
        /// <param name="abbr">Abbreviated name of the defense.</param>
        /// <param name="isBlank">IF the sheet is blank.</param>
        public PanelItemModelDefense(D20Workspace ws, string name, string abbr, bool isBlank)
            : base()
        {
            // Name is also the stat key used in Update, so it must match the workspace stat name
            // exactly.
            Name = name;
            Abbr = abbr;

            Update(ws, isBlank);
        }

        /// <summary>
        /// Updates this item in response to values having changed in the workspace.
        /// </summary>
        /// <param name="ws">Current workspace.</param>
        /// <param name="isBlank">Indicates if sheet is blank.</param>
        public override void Update(D20RulesEngine.D20Workspace ws, bool isBlank)
        {
            // Name and Abbr are kept so labels still print on a blank sheet.
            if (isBlank)
            {
                Score = string.Empty;
                TenPlusHalf = string.Empty;

                AbilityBonus = string.Empty;
                ClassBonus = string.Empty;
                FeatBonus = string.Empty;
                EnhancementBonus = string.Empty;
                MiscBonus1 = string.Empty;
                MiscBonus2 = string.Empty;
                Conditionals = string.Empty;
                return;
            }

            bool isEnhancementValid = false;
            // Position matters: index 0 feeds ClassBonus, 1 FeatBonus and 2 EnhancementBonus in
            // the loop below.
            string[] bonusTypes = new string[3]{"Class", "Feat", "Enhancement"};

            // Defense value.
            //
            int score = ws.GetCharStat(Name);
            Score = score.ToString();
            // The base is 10 plus half level, so half level 3 gives 13.
            int basescore = 10 + ws.StockStatHalfLevel();
            TenPlusHalf = basescore.ToString();
            // remainder starts as score minus base, and each bonus found is subtracted from it. The
            // remainder goes to MiscBonus2. For example, score 19, base 13, ability 4 and class 1
            // leave 1.
            int remainder = score - basescore;
            int abilityBonus = 0;
            int otherBonus = 0;
            // A class or feat bonus that is no longer found is cleared, not kept from the last update.
            ClassBonus = null;
            FeatBonus = null;

            for (uint j = ws.CharStatBonusCount(Name), k = 0; k < j; k++)
            {
                string bonusType = ws.CharStatBonusName(Name, k);
                int bonus = ws.CharStatBonus(Name, k);

                // && binds tighter than ||, so an "Armor" bonus counts as ability only for AC,
                // while an "Ability" bonus counts for every defense. Both comparisons ignore case.
                if (("AC" == Name) && (string.Compare("Armor", bonusType, true) == 0) || 
                    (0 == string.Compare("Ability", bonusType, true)))
                {
                    abilityBonus += bonus;
                    remainder -= bonus;
                    continue;
                }

                bool bonusTypeFound = false;
                for (int i = 0; i < bonusTypes.Length; i++)
                {
                    // This match is case sensitive. A second bonus of the same type overwrites the
                    // shown value, but both are still subtracted from remainder.
                    if (bonusTypes[i] == bonusType)
                    {
                        if (0 == i)
                        {
                            ClassBonus = 0 == bonus ? null : bonus.ToString();
                        }
                        else if (1 == i)
                        {
                            FeatBonus = 0 == bonus ? null : bonus.ToString();
                        }
                        else
                        {
                            isEnhancementValid = true;
                            EnhancementBonus = 0 == bonus ? null : bonus.ToString();
                        }

                        remainder -= bonus;
                        bonusTypeFound = true;
                        break;
                    }
                }

                // Types that match none of the above are added into the local otherBonus.
                if (false == bonusTypeFound)
                {
                    otherBonus += bonus;
                    remainder -= bonus;
                }
            }

            AbilityBonus = 0 == abilityBonus ? null : abilityBonus.ToString();
            // The local otherBonus total feeds MiscBonus1, and the leftover remainder feeds
            // MiscBonus2.
            MiscBonus1 = 0 == otherBonus ? null : otherBonus.ToString();
            MiscBonus2 = 0 == remainder ? null : remainder.ToString();

            Conditionals = BasicUtils.BuildConditionalString(ws, Name, false);

            // A bit of a hack here. No enhancement results in
            // value showing up in misc bonus. Need to stop that
            // from happening because we don't have a way to show
            // a misc bonus field.
            //
            if (false == isEnhancementValid)
            {
                EnhancementBonus = string.Empty;
            }
        }
    }

    /// <summary>
    /// Model for item defense item panel header for armor.
    /// </summary>
    public class PanelItemModelDefenseHeaderArmor : PanelItemModelDefenseBase
    {
    }

    /// <summary>
    /// Model for item defense item panel header for non-armor.
    /// </summary>
    public class PanelItemModelDefenseHeaderOther : PanelItemModelDefenseBase
    {
    }
}
