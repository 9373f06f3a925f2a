using AlviVik.XAMLUtilities;

namespace CharTracker
{
    /// <summary>
    /// Base of the data objects shown inside a panel; raises property changes for its bindings.
    /// </summary>
    public class PanelContent : NotifyPropertyChangedBase
    {
    }
}
