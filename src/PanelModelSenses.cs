/*
 * Builds the senses panel: two passive skill rows separated by a spacer, plus a special senses
 * line. The constructor creates the three rows once. Each UpdatePanel refreshes those rows in
 * place from the workspace, then rebuilds the special senses text from vision elements and the
 * telepathy stat. On a blank sheet the rows show empty text, but the special senses line is still
 * built from the workspace.
 */
using System;

using D20RulesEngine;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public class PanelModelSenses : PanelDataModelBase
    {
        /// <summary>
        /// Built in the constructor as Passive Insight, spacer, Passive Perception. UpdatePanel
        /// refreshes these entries without adding or removing any.
        /// </summary>
        private ObservableList<PanelItemModelSenseBase> _senseList;
        private string _specialSenses;

        [OwnedList]
        public ObservableList<PanelItemModelSenseBase> SenseList { get { return _senseList; } set { UpdatePropertyValue("SenseList", ref _senseList, value); } }
        public string SpecialSenses { get { return _specialSenses; } set { UpdatePropertyValue("SpecialSenses", ref _specialSenses, value); } }

        public PanelModelSenses(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base(builder, panel, type)
        {
            SenseList = new ObservableList<PanelItemModelSenseBase>();

            // Each row fills its values as soon as it is built, then again whenever UpdatePanel
            // runs.
            SenseList.Add(new PanelItemModelSense(builder.Workspace, "Passive Insight", _parent.ParentDisplay.IsBlankSheet));
            SenseList.Add(new PanelItemModelSenseSpacer());
            SenseList.Add(new PanelItemModelSense(builder.Workspace, "Passive Perception", _parent.ParentDisplay.IsBlankSheet));
            
            UpdatePanel();
        }

        public override unsafe void UpdatePanel()
        {
            D20Workspace ws = Builder.Workspace;

            foreach(PanelItemModelSenseBase sense in SenseList)
                sense.Update(ws, _parent.ParentDisplay.IsBlankSheet);

            string senses = string.Empty;

            // Darkvision takes priority over low-light. A name starting with Darkvision always
            // replaces the text, so the last such element wins. A name starting with Low, in any
            // case, is used only while nothing has been found, with " Vision" appended. For
            // example, a low-light element followed by a darkvision element leaves only the
            // darkvision name.
            for (CharElement* elem = null; null != (elem = ws.IterateCharElements(elem, ws.StockTypeVision()));)
            {
                if (ws.RulesElementName(elem).StartsWith("Darkvision"))
                    senses = ws.RulesElementName(elem);
                else if (ws.RulesElementName(elem).StartsWith("Low", StringComparison.InvariantCultureIgnoreCase)
                         && string.Empty == senses)
                    senses = ws.RulesElementName(elem) + " Vision";
            }

            int telepathy = ws.GetCharStat("Telepathy");

            // A nonzero telepathy stat is appended, after a comma when a vision sense is already
            // present. A telepathy of 10 alone gives "telepathy 10", and with darkvision it gives
            // "Darkvision, telepathy 10".
            if (telepathy != 0)
            {
                if (!string.IsNullOrEmpty(senses))
                    senses += ", ";

                senses += "telepathy " + telepathy.ToString();
            }

            SpecialSenses = senses;
        }
    }

    public class PanelItemModelSenseBase : NotifyPropertyChangedBase, IOwnedObject
    {
        public object Owner { get; set; }

        /// <summary>
        /// Spacer rows inherit this empty method, which lets UpdatePanel call Update on every entry
        /// without checking its type.
        /// </summary>
        public virtual void Update(D20Workspace ws, bool isBlank)
        {
            // Do nothing in base class.
        }
    }

    public class PanelItemModelSenseSpacer : PanelItemModelSenseBase
    {

    }

    public class PanelItemModelSense : PanelItemModelSenseBase
    {
        private string _name;
        private string _score; 
        private string _base;
        private string _skillBonus;

        public string Name             { get { return _name; }       protected set { _name = value; } }
        public string Score { get { return _score; } set { this.UpdatePropertyValue<PanelModelSpeed, string>("Score", ref _score, value); } }
        public string Base { get { return _base; } set { this.UpdatePropertyValue<PanelModelSpeed, string>("Base", ref _base, value); } }
        public string SkillBonus       { get { return _skillBonus; } set { UpdatePropertyValue("SkillBonus", ref _skillBonus, value); } }

        public PanelItemModelSense(D20Workspace ws, string name, bool isBlank)
        {
            Name = name;
            Update(ws, isBlank);
        }

        /// <summary>
        /// The skill bonus is the total minus 10. A stat of 14 shows Score 14, Base 10 and
        /// SkillBonus 4; a stat of 9 gives a SkillBonus of -1.
        /// </summary>
        public override void Update(D20Workspace ws, bool isBlank)
        {
            if (isBlank)
            {
                Score = string.Empty;
                Base = string.Empty;
                SkillBonus = string.Empty;
                return;
            }

            // Name also serves as the workspace stat name, so the names given in the panel's
            // constructor must match the workspace's stats.
            int total = ws.GetCharStat(Name);
            const int baseScore = 10;
            
            Score = total.ToString();
            Base = baseScore.ToString();
            SkillBonus = (total - baseScore).ToString();
        }
    }
}
