using D20RulesEngine;
using Xunit;

namespace CharTracker.Tests
{
    /// <summary>
    /// The Power Index's Second Wind row (PanelItemModelPower) keeps the hit point panel's flag.
    /// </summary>
    public unsafe class PowerUsageTests
    {
        [Fact]
        public void SecondWindRowReadsAndWritesTheHitPointFlag()
        {
            D20Workspace ws = TestCharacter.Load();
            ws.SetTextString("CUR_SecWind", "True");
            var row = new PanelItemModelPower(ws, PowerListingTypes.Encounter, PowerListingTypes.Encounter, null, "Second Wind", false);
            Assert.True(row.IsUsed1);
            row.IsUsed1 = false;
            Assert.Equal("False", ws.GetTextString("CUR_SecWind"));
        }
    }
}
