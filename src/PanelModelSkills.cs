/*
 * Declares a skills panel model whose constructor only forwards its arguments to the base model.
 */
using AlviVik.XAMLUtilities;
using RulesEngineCommon;

namespace CharTracker
{
    public class PanelModelSkills : PanelDataModelBase
    {
        public PanelModelSkills(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base(builder, panel, type)
        {
        }
    }
}
