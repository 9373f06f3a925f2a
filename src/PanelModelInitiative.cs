using RulesEngineCommon;

namespace CharTracker
{
    /// <summary>
    /// Provides data model for initiative panel.
    /// </summary>
    public class PanelModelInitiative : PanelDataModelBase
    {
        private string _score;
        private string _dexMod;
        private string _halfLevel;
        private string _miscMod;
        private string _conditionals;
        private string _tag;

        /// <summary>
        /// Gets or sets initiative score.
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
        /// Gets or sets dexterity mod.
        /// </summary>
        public string DexMod
        {
            get
            {
                return _dexMod;
            }

            set
            {
                UpdatePropertyValue("DexMod", ref _dexMod, value);
            }
        }

        /// <summary>
        /// Gets or sets half level value.
        /// </summary>
        public string HalfLevel
        {
            get
            {
                return _halfLevel;
            }

            set
            {
                UpdatePropertyValue("HalfLevel", ref _halfLevel, value);
            }
        }

        /// <summary>
        /// Gets or sets miscellaneous mods.
        /// </summary>
        public string MiscMod
        {
            get
            {
                return _miscMod;
            }

            set
            {
                UpdatePropertyValue("MiscMod", ref _miscMod, value);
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
        /// Get tag for output.
        /// </summary>
        public string Tag
        {
            get
            {
                return _tag;
            }

            protected set
            {
                _tag = value;
            }
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="builder">Builder state object reference.</param>
        /// <param name="panel">owner panel.</param>
        /// <param name="type">Type of panel.</param>
        public PanelModelInitiative(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base(builder, panel, type)
        {
            // Tag uses the protected setter, which goes straight to the field rather than through
            // UpdatePropertyValue. It must be set before UpdatePanel runs.
            Tag = "Initiative";
            UpdatePanel();
        }

        /// <summary>
        /// Updates values based on current workspace state.
        /// </summary>
        public override void UpdatePanel()
        {
            // On a blank sheet every field is cleared and the method returns before the workspace
            // is read. Tag is left as it is.
            if (_parent.ParentDisplay.IsBlankSheet)
            {
                Score = string.Empty;
                DexMod = string.Empty;
                HalfLevel = string.Empty;
                MiscMod = string.Empty;
                Conditionals = string.Empty;
                return;
            }

            // Zero components are set to null, not "0", so the sheet shows them as blank. A blank
            // sheet uses empty strings instead.
            D20RulesEngine.D20Workspace ws = Builder.Workspace;

            // Score.
            //
            int score = ws.GetCharStat("Initiative");
            Score = score.ToString();
            // remainder starts at the full score. Each shown component is subtracted from it, and
            // whatever is left becomes MiscMod. For example, score 7, Dex mod 3 and half level 2
            // leave a misc mod of 2.
            int remainder = score;

            // Dex mod.
            //
            int dexmod = ws.AbilityMod(ws.GetCharStat("Dexterity"));
            DexMod = 0 == dexmod ? null : dexmod.ToString();
            remainder -= dexmod;

            // Half level.
            //
            int hlvl = ws.StockStatHalfLevel();
            HalfLevel = 0 == hlvl ? null : hlvl.ToString();
            remainder -= hlvl;

            // Misc mod.
            //
            MiscMod = 0 == remainder ? null : remainder.ToString();

            // Conditionals.
            //
            Conditionals = BasicUtils.BuildConditionalString(Builder.Workspace, "Initiative", false);
        }
    }
}
