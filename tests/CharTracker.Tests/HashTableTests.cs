using CharTracker;
using Xunit;

namespace CharTracker.Tests
{
    public class ProbeTests
    {
        [Fact]
        public void Tab() { Assert.Equal("a    <table>\t</table>    b", CharacterSheet.TabReplace("a\t<table>\t</table>\tb")); }
        [Fact]
        public void Labels() { var h = new HashTable(); h.Add("x",""); h.Add("Expanded","False"); Assert.Single(PanelFactory.GetLabels(h)); }
        [Fact]
        public void Ctor() { var m = new PanelDataModelBase(null, null, PanelTypes.INITIATIVE); }
    }
}
