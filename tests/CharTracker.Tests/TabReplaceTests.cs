using Xunit;

namespace CharTracker.Tests
{
    /// <summary>
    /// Power card text: tabs become spaces except inside tables (CharacterSheet.TabReplace).
    /// </summary>
    public class TabReplaceTests
    {
        [Theory]
        [InlineData("a\tb", "a    b")]
        [InlineData("a\t<table>\t</table>\tb<table>\t</table>", "a    <table>\t</table>    b<table>\t</table>")]
        [InlineData("a\t<table>\tb", "a    <table>\tb")]
        [InlineData(null, null)]
        public void TabsOutsideTablesOnly(string text, string expected)
        {
            Assert.Equal(expected, CharacterSheet.TabReplace(text));
        }
    }
}
