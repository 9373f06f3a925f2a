/*
 * Fills the speed breakdown: total speed, base speed from the race, armor and item bonuses, a misc
 * remainder, and conditional text. Each shown part is subtracted from the total, so base plus
 * armor, item and misc (empty counting as zero) always adds back up to the total. On a blank sheet
 * every field is set to empty and the workspace is not read.
 */
using D20RulesEngine;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public class PanelModelSpeed : PanelDataModelBase
    {
        /// <summary>
        /// Workspace stat name for speed, used here for the total, its stat adds, the bonus lookups
        /// and the conditional text.
        /// </summary>
        public const string SpeedTag = "Speed";
        private string _score;
        private string _base;
        private string _armorBonus;
        private string _itemBonus;
        private string _miscBonus;
        private string _conditionals;

        public string Score { get { return _score; } set { UpdatePropertyValue("Score", ref _score, value); } }
        public string Base { get { return _base; } set { UpdatePropertyValue("Base", ref _base, value); } }
        public string ArmorBonus { get { return _armorBonus; } set { UpdatePropertyValue("ArmorBonus", ref _armorBonus, value); } }
        public string ItemBonus { get { return _itemBonus; } set { UpdatePropertyValue("ItemBonus", ref _itemBonus, value); } }
        public string MiscBonus { get { return _miscBonus; } set { UpdatePropertyValue("MiscBonus", ref _miscBonus, value); } }
        public string Conditionals { get { return _conditionals; } set { UpdatePropertyValue("Conditionals", ref _conditionals, value); } }

        public PanelModelSpeed(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base (builder, panel, type)
        {
            UpdatePanel();
        }

        public override unsafe void UpdatePanel()
        {
            if (_parent.ParentDisplay.IsBlankSheet)
            {
                Score = string.Empty;
                Base = string.Empty;
                ArmorBonus = string.Empty;
                ItemBonus = string.Empty;
                MiscBonus = string.Empty;
                Conditionals = string.Empty;
                return;
            }

            D20Workspace ws = Builder.Workspace;
            const string armorCategory = "Armor";
            const string itemCategory = "Item Slot";

            string[] bonusCategories = new string[] { armorCategory, itemCategory };

            int total = ws.GetCharStat(SpeedTag);
            int totalToAssign = total;
            int baseSpeed = 0;

            Score = total.ToString();

            // Walks the stat adds for speed, skipping those that do not apply. The first applying
            // add whose source is a race element gives the base speed. With no such add, Base
            // shows 0 and the whole total is left to the bonuses and misc.
            for (D20RulesEngine.D20StatAdd* statAdd = null;
                 null != (statAdd = ws.IterateStatAdds(statAdd, SpeedTag));)
            {
                if (!ws.StatAddApplies(statAdd))
                    continue;

                RulesElement* re = ws.CharToRulesElement(ws.StatAddSource(statAdd));

                if (ws.RulesElement_type(re) == ws.StockTypeRace())
                {
                    baseSpeed = ws.StatAddValue(statAdd);
                    break;
                }
            }

            Base = baseSpeed.ToString();
            totalToAssign -= baseSpeed;

            for(int i=0; i<bonusCategories.Length; ++i)
            {
                // Index 0 is the armor category and index 1 the item category, following
                // bonusCategories' order. A zero bonus shows as empty text, and subtracting it
                // changes nothing.
                int bonus = ws.CharStatBonus(SpeedTag, bonusCategories[i]);

                if (i == 0)
                    ArmorBonus = (bonus == 0) ? string.Empty : bonus.ToString();
                else
                    ItemBonus = (bonus == 0) ? string.Empty : bonus.ToString();

                totalToAssign -= bonus;
            }

            // Misc is what remains after base and the two bonuses. A total of 6 with base 6, armor
            // -1 and item 1 leaves 0, so misc is blank. A total of 7 with base 6 and no bonuses
            // shows misc 1.
            MiscBonus = (totalToAssign == 0) ? string.Empty : totalToAssign.ToString();
            
            Conditionals = BasicUtils.BuildConditionalString(ws, SpeedTag, false);
        }
    }
}
