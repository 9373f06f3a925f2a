/*
 * Builds the hit points panel model by reading maximum hit points, healing surges, second wind,
 * death saves and temporary hit points from the workspace into bindable string, bool and
 * Visibility properties. UpdatePanel is the single refresh path: the constructor calls it once,
 * and it can be called again after the workspace changes. Before reading each tracked CUR_ text
 * entry, it writes an empty string or "False" into any entry that is empty, so the entry exists in
 * the workspace afterwards. On a blank sheet only the maximum, bloodied and surge figures are
 * cleared; current values, check boxes and summary strings are still filled.
 */
using System;
using System.Windows;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    /// <summary>
    /// Provides data model for hit points panel.
    /// </summary>
    public class PanelModelHitPoints : PanelDataModelBase
    {
        /// <summary>
        /// Derived display strings, rebuilt by UpdatePanel from workspace stats; they are set to
        /// empty on a blank sheet.
        /// </summary>
        private string _maxHP;
        private string _bloodiedHP;
        private string _surgeValue;
        private string _surgesPerDay;
        /// <summary>
        /// Holds the computed current hit point text, not the raw CUR_HitPoints entry, which stores
        /// a different value (see UpdatePanel).
        /// </summary>
        private string _currentHP;
        private string _currentSurgeUses;
        private string _tempHP;
        private string _savingThrows;
        private string _resistances;
        private string _conditions;
        /// <summary>
        /// Check box states, set by comparing the stored text with "True" as written by
        /// Convert.ToString(true).
        /// </summary>
        private bool _secondWindUsage;
        private bool _deathSave1Usage;
        private bool _deathSave2Usage;
        private bool _deathSave3Usage;
        /// <summary>
        /// Unlike the first three death saves, this flag has no storage attribute, and UpdatePanel
        /// always resets it to false.
        /// </summary>
        private bool _deathSave4Usage;
        /// <summary>
        /// Always set to Hidden by UpdatePanel, so the fourth death save check box is never shown
        /// by this model.
        /// </summary>
        private Visibility _deathSave4Visible;

        /// <summary>
        /// Gets or sets max hit points value.
        /// </summary>
        public string MaxHP
        {
            get
            {
                return _maxHP;
            }

            set
            {
                UpdatePropertyValue("MaxHP", ref _maxHP, value);
            }
        }

        /// <summary>
        /// Gets or sets value at which character is bloodied.
        /// </summary>
        public string BloodiedHP
        {
            get
            {
                return _bloodiedHP;
            }

            set
            {
                UpdatePropertyValue("BloodiedHP", ref _bloodiedHP, value);
            }
        }

        /// <summary>
        /// Gets or sets surge value.
        /// </summary>
        public string SurgeValue
        {
            get
            {
                return _surgeValue;
            }

            set
            {
                UpdatePropertyValue("SurgeValue", ref _surgeValue, value);
            }
        }

        /// <summary>
        /// Gets or sets number of surges per day.
        /// </summary>
        public string SurgesPerDay
        {
            get
            {
                return _surgesPerDay;
            }

            set
            {
                UpdatePropertyValue("SurgesPerDay", ref _surgesPerDay, value);
            }
        }

        /// <summary>
        /// Gets tag for current hit point input.
        /// </summary>
        public string CurrentHPTag
        {
            get
            {
                // Must match the key that UpdatePanel seeds and reads for current hit points.
                return "CUR_HitPoints";
            }
        }

        /// <summary>
        /// Gets or sets current hit points.
        /// </summary>
        public string CurrentHP
        {
            get
            {
                return _currentHP;
            }

            set
            {
                UpdatePropertyValue("CurrentHP", ref _currentHP, value);
            }
        }

        /// <summary>
        /// Gets tag for current surge uses input.
        /// </summary>
        public string CurrentSurgeUsesTag
        {
            get
            {
                // Must match the key that UpdatePanel seeds and reads for surge uses.
                return "CUR_Surges";
            }
        }

        /// <summary>
        /// Gets or sets current number of surge uses.
        /// </summary>
        public string CurrentSurgeUses
        {
            get
            {
                return _currentSurgeUses;
            }

            set
            {
                UpdatePropertyValue("CurrentSurgeUses", ref _currentSurgeUses, value);
            }
        }

        /// <summary>
        /// Gets tag for temp hit points input.
        /// </summary>
        public string TempHPTag
        {
            get
            {
                // Must match the key that UpdatePanel seeds and reads for temporary hit points.
                return "CUR_TempHP";
            }
        }

        /// <summary>
        /// Gets or sets temp hit points.
        /// </summary>
        public string TempHP
        {
            get
            {
                return _tempHP;
            }

            set
            {
                UpdatePropertyValue("TempHP", ref _tempHP, value);
            }
        }

        /// <summary>
        /// Gets or sets saving throws string.
        /// </summary>
        public string SavingThrows
        {
            get
            {
                return _savingThrows;
            }

            set
            {
                UpdatePropertyValue("SavingThrows", ref _savingThrows, value);
            }
        }

        /// <summary>
        /// Gets or sets resistances string.
        /// </summary>
        public string Resistances
        {
            get
            {
                return _resistances;
            }

            set
            {
                UpdatePropertyValue("Resistances", ref _resistances, value);
            }
        }

        /// <summary>
        /// Gets or sets current conditions.
        /// </summary>
        public string Conditions
        {
            get
            {
                return _conditions;
            }

            set
            {
                UpdatePropertyValue("Conditions", ref _conditions, value);
            }
        }

        /// <summary>
        /// Gets or sets secondwind usage state.
        /// </summary>
        [TextStringPropertyStorageAttribute(Name = "CUR_SecWind")]
        public bool SecondWindUsage
        {
            // The attribute's Name matches the key that UpdatePanel seeds with "False" and
            // compares with "True".
            get
            {
                return _secondWindUsage;
            }

            set
            {
                UpdatePropertyValue("SecondWindUsage", ref _secondWindUsage, value);
            }
        }

        /// <summary>
        /// Gets or sets death save 1 usage state.
        /// </summary>
        [TextStringPropertyStorageAttribute(Name = "CUR_DeathSave1")]
        public bool DeathSave1Usage
        {
            get
            {
                return _deathSave1Usage;
            }

            set
            {
                UpdatePropertyValue("DeathSave1Usage", ref _deathSave1Usage, value);
            }
        }

        /// <summary>
        /// Gets or sets death save 2 usage state.
        /// </summary>
        [TextStringPropertyStorageAttribute(Name = "CUR_DeathSave2")]
        public bool DeathSave2Usage
        {
            get
            {
                return _deathSave2Usage;
            }

            set
            {
                UpdatePropertyValue("DeathSave2Usage", ref _deathSave2Usage, value);
            }
        }

        /// <summary>
        /// Gets or sets death save 3 usage state.
        /// </summary>
        [TextStringPropertyStorageAttribute(Name = "CUR_DeathSave3")]
        public bool DeathSave3Usage
        {
            get
            {
                return _deathSave3Usage;
            }

            set
            {
                UpdatePropertyValue("DeathSave3Usage", ref _deathSave3Usage, value);
            }
        }

        /// <summary>
        /// Gets or sets death save 4 usage state.
        /// </summary>
        public bool DeathSave4Usage
        {
            // No storage attribute here, so this flag is not tied to a workspace text entry by
            // this class.
            get
            {
                return _deathSave4Usage;
            }

            set
            {
                UpdatePropertyValue("DeathSave4Usage", ref _deathSave4Usage, value);
            }
        }

        /// <summary>
        /// Gets or sets visibility of death save 4 checkbox.
        /// </summary>
        public Visibility DeathSave4Visible
        {
            get
            {
                return _deathSave4Visible;
            }

            set
            {
                UpdatePropertyValue("DeathSave4Visible", ref _deathSave4Visible, value);
            }
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="builder">Builder state object reference.</param>
        /// <param name="panel">owner panel.</param>
        /// <param name="type">Type of panel.</param>
        public PanelModelHitPoints(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base(builder, panel, type)
        {
            // Runs the first refresh so every property has a value and the CUR_ entries are seeded
            // as soon as the model exists.
            UpdatePanel();
        }

        /// <summary>
        /// Updates values based on current workspace state.
        /// </summary>
        public override void UpdatePanel()
        {
            D20RulesEngine.D20Workspace ws = Builder.Workspace;
            // Read before the blank check because the current hit point calculation below uses it
            // even on a blank sheet.
            int maxHp = ws.GetCharStat("Hit Points");

            if (_parent.ParentDisplay.IsBlankSheet)
            {
                MaxHP = string.Empty;
                BloodiedHP = string.Empty;
                SurgeValue = string.Empty;
                SurgesPerDay = string.Empty;
            }
            else
            {
                MaxHP = maxHp.ToString();
                // Integer division truncates toward zero: a maximum of 37 gives a bloodied value
                // of 18.
                BloodiedHP = (maxHp / 2).ToString();
                // A quarter of maximum hit points, truncated, plus the Healing Surge Value stat:
                // maximum 37 and a stat of 2 give 9 + 2 = 11.
                SurgeValue = ((maxHp / 4) + Builder.Workspace.GetCharStat("Healing Surge Value")).ToString();
                SurgesPerDay = ws.GetCharStat("Healing Surges").ToString();
            }

            // Writes an empty string into the entry when the read returns null or empty, so it
            // exists before it is read below.
            if (string.IsNullOrEmpty(ws.GetTextString("CUR_HitPoints")))
            {
                ws.SetTextString("CUR_HitPoints", string.Empty);
            }

            if (string.IsNullOrEmpty(ws.GetTextString("CUR_Surges")))
            {
                ws.SetTextString("CUR_Surges", string.Empty);
            }

            string curHp = ws.GetTextString("CUR_HitPoints");
            int curInt;
            // Three cases: empty text shows empty; the text "0" shows full maximum; any other text
            // is parsed and subtracted from the maximum.
            if(string.IsNullOrEmpty(curHp))
            {
                CurrentHP = string.Empty;
            }
            else if ("0" == curHp)
            {
                // A stored "0" means nothing has been subtracted, so the full maximum is shown.
                CurrentHP = maxHp.ToString();
            }
            else
            {
                curInt = NumberHelpers.TryParseInt(curHp);
                // For example, text "12" with a maximum of 37 shows 25; when the parsed value is
                // 0, the stored text is shown unchanged instead.
                CurrentHP = 0 == curInt ? ws.GetTextString("CUR_HitPoints") : (maxHp - curInt).ToString();
            }

            // Surge uses are shown as stored, with no arithmetic against SurgesPerDay.
            CurrentSurgeUses = ws.GetTextString("CUR_Surges");

            // The flags are stored as "True" or "False"; the == tests below are exact and case
            // sensitive, so any other text, such as "true", reads as false.
            string bOn = Convert.ToString(true);
            string bOff = Convert.ToString(false);

            // Second wind.
            //
            if (string.IsNullOrEmpty(ws.GetTextString("CUR_SecWind")))
            {
                // Seeding "False" makes an unset second wind read as unused and stores the entry
                // for later.
                ws.SetTextString("CUR_SecWind", bOff);
            }

            SecondWindUsage = bOn == ws.GetTextString("CUR_SecWind");

            // Death saves.
            //
            if (string.IsNullOrEmpty(ws.GetTextString("CUR_DeathSave1")))
            {
                // Each of the three saved death saves is seeded the same way before any of them is
                // read.
                ws.SetTextString("CUR_DeathSave1", bOff);
            }

            if (string.IsNullOrEmpty(ws.GetTextString("CUR_DeathSave2")))
            {
                ws.SetTextString("CUR_DeathSave2", bOff);
            }

            if (string.IsNullOrEmpty(ws.GetTextString("CUR_DeathSave3")))
            {
                ws.SetTextString("CUR_DeathSave3", bOff);
            }

            DeathSave1Usage = bOn == ws.GetTextString("CUR_DeathSave1");
            DeathSave2Usage = bOn == ws.GetTextString("CUR_DeathSave2");
            DeathSave3Usage = bOn == ws.GetTextString("CUR_DeathSave3");
            // The fourth death save is reset on every refresh and is never read from or written to
            // the workspace.
            DeathSave4Usage = false;
            DeathSave4Visible = Visibility.Hidden;

            if (string.IsNullOrEmpty(ws.GetTextString("CUR_TempHP")))
            {
                // Seeded to empty so the temporary hit points entry exists before it is read.
                ws.SetTextString("CUR_TempHP", string.Empty);
            }

            TempHP = ws.GetTextString("CUR_TempHP");

            // Each summary is a fixed uppercase heading followed by three spaces and the text
            // built by BasicUtils from the workspace.
            SavingThrows = "SAVING THROW MODS   " + BasicUtils.BuildSavingThrowString(ws);
            Resistances = "RESISTANCES   " + BasicUtils.BuildResistancesString(ws);
            Conditions = "CURRENT CONDITIONS AND EFFECTS   " + BasicUtils.BuildCurrentEffectsString(ws);
        }
    }
}
