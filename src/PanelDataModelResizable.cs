/*
 * Panel model that also carries a height and writes it into the panel's serialized settings.
 */
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    /// <summary>
    /// Adds a height value to the serializable values.
    /// </summary>
    public class PanelDataModelResizable : PanelDataModelBase
    {
        public static PropertyUpdatePropertyData HeightProperty = PropertyUpdateData.GetPropertyUpdateData(typeof(PanelDataModelResizable), "Height");


        private double _Height;

        public double Height
        {
            get { return HeightProperty.GetPropertyValue<double>(this, ref _Height); }
            set { HeightProperty.UpdatePropertyValue<double>(this, ref _Height, value); }
        }

        public PanelDataModelResizable(RulesEngineCommon.ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base(builder, panel, type) { }

        protected override string SerializeSpecific()
        {
            // Invariant culture keeps the decimal point as '.', e.g. "Height=120.5", so the text
            // reads the same whatever the user's locale.
            return "Height=" + this.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
