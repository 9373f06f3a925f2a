/*
 * Exposes an observable list of panel data models as a property whose setter raises change
 * notification through UpdatePropertyValue.
 */
namespace CharTracker
{
    using RulesEngineCommon;
    using AlviVik.XAMLUtilities;

    public class CharacterSheetData: RulesEnginePropertyWrapperBase
    {
        protected override void UpdateInternal()
        {
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public ObservableList<PanelDataModelBase> PanelModels
        {
            get { return panelModels; }
            set { UpdatePropertyValue("PanelModels", ref panelModels, value); }
        }

        private ObservableList<PanelDataModelBase> panelModels; 
    }
}
