using System;
using AlviVik.XAMLUtilities;
using RulesEngineCommon;
using D20RulesEngine;

namespace CharTracker
{
    /// <summary>
    /// Provides data model for ability scores panel.
    /// </summary>
    public class PanelModelAbilityScores : PanelDataModelBase
    {
        /// <summary>
        /// Holds ability score items with spacer items mixed in, so entries do not map one to one
        /// onto workspace score indices.
        /// </summary>
        private ObservableList<PanelItemModelAbilityScoreBase> _abilityScoreList;

        /// <summary>
        /// Gets or sets ability score item model list.
        /// </summary>
        [OwnedListAttribute]
        public ObservableList<PanelItemModelAbilityScoreBase> AbilityScoreList
        {
            get
            {
                return _abilityScoreList;
            }

            set
            {
                UpdatePropertyValue("AbilityScoreList", ref _abilityScoreList, value);
            }
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="builder">Builder state object reference.</param>
        /// <param name="panel">owner panel.</param>
        /// <param name="type">Type of panel.</param>
        public PanelModelAbilityScores(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base(builder, panel, type)
        {
            AbilityScoreList = new ObservableList<PanelItemModelAbilityScoreBase>();

            // A spacer follows every odd index, so scores appear in pairs. With six scores the
            // list holds nine items: 0, 1, spacer, 2, 3, spacer, 4, 5, spacer. An even count
            // therefore ends with a spacer.
            uint count = builder.Workspace.num_scores();
            for (uint i = 0; i < count; i++)
            {
                AbilityScoreList.Add(new PanelItemModelAbilityScore(builder.Workspace, i, _parent.ParentDisplay.IsBlankSheet));

                if (1 == (i % 2) && (i > 0) && (i < (count)))
                {
                    AbilityScoreList.Add(new PanelItemModelAbilityScoreSpacer());
                }
            }
        }

        /// <summary>
        /// Updates values based on current workspace state.
        /// </summary>
        public override void UpdatePanel()
        {
            // Update each ability score panel item.
            //
            foreach (PanelItemModelAbilityScoreBase ability in AbilityScoreList)
            {
                // Spacers are also visited here; their Update is the empty base version.
                if (null != ability)
                {
                    ability.Update(Builder.Workspace, _parent.ParentDisplay.IsBlankSheet);
                }
            }
        }
    }

    /// <summary>
    /// Base model for ability score item panels.
    /// </summary>
    public class PanelItemModelAbilityScoreBase : NotifyPropertyChangedBase, IOwnedObject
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
    /// Model for spacer item panel for ability score panel.
    /// </summary>
    public class PanelItemModelAbilityScoreSpacer : PanelItemModelAbilityScoreBase
    {
    }

    /// <summary>
    /// Model for ability score item panel.
    /// </summary>
    public class PanelItemModelAbilityScore : PanelItemModelAbilityScoreBase
    {
        private string _abbr;
        private string _name;
        private string _score;
        private string _mod;
        private string _modPlusHalf;
        private uint _index;

        /// <summary>
        /// Gets abbreviated name for this ability score.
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
        /// Gets full name for this ability score.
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
        /// Gets or sets ability score value.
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
        /// Gets or sets ability score modifier.
        /// </summary>
        public string Mod
        {
            get
            {
                return _mod;
            }

            set
            {
                UpdatePropertyValue("Mod", ref _mod, value);
            }
        }

        /// <summary>
        /// Gets or sets ability score modifier plus 1/2 level.
        /// </summary>
        public string ModPlusHalf
        {
            get
            {
                return _modPlusHalf;
            }

            set
            {
                UpdatePropertyValue("ModPlusHalf", ref _modPlusHalf, value);
            }
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="ws">Workspace reference.</param>
        /// <param name="index">Index of ability score in workspace.</param>
        /// <param name="isBlank">Indicates if the sheet if blank.</param>
        public PanelItemModelAbilityScore(D20Workspace ws, uint index, bool isBlank)
            : base()
        {
            // _index must stay a valid workspace score index, because each Update reads the score
            // through it.
            _index = index;
            Name = ws.score_name(index);
            // Abbr is the first three letters of the name in upper case, so "Strength" gives
            // "STR". A null name gives an empty Abbr. Any non-null name must have at least three
            // characters, or Substring throws.
            Abbr = null == Name ? string.Empty : Name.Substring(0, 3).ToUpper();

            // Filled at construction so the item has values before the panel's first UpdatePanel.
            Update(ws, isBlank);
        }

        /// <summary>
        /// Updates this item in response to values having changed in the workspace.
        /// </summary>
        /// <param name="ws">Current workspace.</param>
        /// <param name="isBlank">Indicates if sheet is blank.</param>
        public override void Update(D20RulesEngine.D20Workspace ws, bool isBlank)
        {
            // Only the numbers are cleared; Name and Abbr stay so the labels still print on a
            // blank sheet.
            if (isBlank)
            {
                Score = string.Empty;
                Mod = string.Empty;
                ModPlusHalf = string.Empty;
                return;
            }

            Score = ws.score_value(_index).ToString();
            Mod = ws.score_mod(_index).ToString();
            // Mod plus half level. For example, mod 3 at half level 2 gives "5".
            ModPlusHalf = (ws.score_mod(_index) + ws.StockStatHalfLevel()).ToString();
        }
    }
}
