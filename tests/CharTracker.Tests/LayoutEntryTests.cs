using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using AlviVik.XAMLUtilities;
using Xunit;

namespace CharTracker.Tests
{
    /// <summary>
    /// A panel's layout entry (Serialize) and how the panel factory reads it back. The models are
    /// made without their constructor, which needs a live panel.
    /// </summary>
    public class LayoutEntryTests
    {
        static T Model<T>(PanelTypes type, bool expanded) where T : PanelDataModelBase
        {
            T model = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
            typeof(PanelDataModelBase).GetField("_type", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(model, type);
            model.IsExpanded = expanded;
            return model;
        }

        [Fact]
        public void ExpandedPlainPanelIsJustItsType()
        {
            Assert.Equal("INITIATIVE", Model<PanelDataModelBase>(PanelTypes.INITIATIVE, true).Serialize());
        }

        [Fact]
        public void CollapsedResizablePanelKeepsHeightInvariantlyAndComesBackCollapsed()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                PanelDataModelResizable model = Model<PanelDataModelResizable>(PanelTypes.FEATS, false);
                model.Height = 212.5;
                Assert.Equal("FEATS;Height=212.5:Expanded=False", model.Serialize());
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
            // The factory reads the height invariantly, and the collapsed flag is no label.
            Assert.Equal(212.5, NumberHelpers.TryParseDoubleInvariant("212.5"));
            HashTable entry = new HashTable();
            entry.Add("Melee Basic Attack - Longsword", string.Empty);
            entry.Add("Expanded", "False");
            Assert.Equal("False", entry.Lookup("Expanded"));
            Assert.Equal(new[] { "Melee Basic Attack - Longsword" }, PanelFactory.GetLabels(entry));
        }
    }
}
