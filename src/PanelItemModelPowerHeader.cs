
/*
 * Subclass adds no members; its constructor only passes type and name to the base.
 */
namespace CharTracker
{
	public class PanelItemModelPowerHeader : PanelItemModelPowerBase
	{
		public PanelItemModelPowerHeader(PowerListingTypes type, string name) : base(type, name)
		{
		}
	}
}
