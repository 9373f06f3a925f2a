/*
 * Exposes the character's gear page data and a load description for the wealth panel. UpdatePanel
 * does nothing, because the values come from GearPage, which is assigned when the panel attaches
 * to its owner.
 */
using System.Xml.Serialization;
using RulesEngineCommon;
using D20RulesEngine;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
  public class PanelModelWealth : PanelDataModelBase
  {
    public PanelModelWealth(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
      : base(builder, panel, type)
    {
      UpdatePanel();
    }

    public static PropertyUpdatePropertyData GearPageProperty = PropertyUpdateData.GetPropertyUpdateData(typeof(PanelModelWealth), "GearPage");
    private GearPageData _GearPage;
    [ListenForPropertyChanged("Load")]
    public GearPageData GearPage
    {
      get { return GearPageProperty.GetPropertyValue(this, ref _GearPage); }
      set { GearPageProperty.UpdatePropertyValue(this, ref _GearPage, value); }
    }
    /// <summary>
    /// Raises a change for LoadDescription, so the derived text refreshes whenever this runs.
    /// </summary>
    protected void GearPage_LoadChanged() { OnPropertyChanged("LoadDescription"); }
    public string LoadDescription
    {
      get
      {
        // An empty load name gives an empty string, and a name such as "Heavy" gives " (Heavy)".
        return string.IsNullOrEmpty(GearPage.Load.Name) ? string.Empty : string.Format(" ({0})", GearPage.Load.Name);
      }
    }

    protected override void AttachToOwner()
    {
      base.AttachToOwner();
      // GearPage is taken from the builder's character data after the base attach step.
      GearPage = Builder.CharacterData.GearPageData;
    }
    public override void UpdatePanel()
    {
    }
  }
}
