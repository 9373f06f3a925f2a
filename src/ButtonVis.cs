using System.Windows;

namespace CharTracker
{
    /// <summary>
    /// Shared holder of the panel and card buttons' visibility (the ButtonVisControl resource).
    /// Its Visibility is a dependency property, so bindings to it follow each change.
    /// </summary>
    public class ButtonVis : FrameworkElement
    {
    }
}
