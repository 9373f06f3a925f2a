/*
 * Header panel model that drops the character data on a blank sheet and otherwise refreshes it; it
 * does this once during construction, so the panel passed in must already have a parent page.
 */
using RulesEngineCommon;

namespace CharTracker
{
    public class PanelModelHeader : PanelDataModelBase
    {
        public PanelModelHeader(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type) 
            : base(builder, panel, type)
        {
            this.UpdatePanel();
        }

        public override void UpdatePanel()
        {
            if (_parent.ParentDisplay.IsBlankSheet)
            {
                this.CharInfo = null;
            }
            else
            {
                this.CharInfo.Update();
            }
        }
    }
}
