/*
 * Checks the count suffix on equipment rows, using the shared test character: the arrows show
 * their Count field times the loot count, and a single item shows nothing.
 */
using D20RulesEngine;
using Xunit;

namespace CharTracker.Tests
{
    /// <summary>
    /// The equipment lists' count suffix (CharLootHolder.GetCountStr).
    /// </summary>
    public unsafe class LootCountTests
    {
        [Fact]
        public void CountFieldMultipliesAndSingleItemsGetNoSuffix()
        {
            D20Workspace ws = TestCharacter.Load();
            CharLoot* sword = ws.IterateCharLoot(null);
            CharLoot* arrows = ws.IterateCharLoot(sword);
            // The arrows' Count field of 20 times their loot count of 2 gives 40.
            Assert.Equal(" (40)", new CharLootHolder(arrows, ws.CharLootBase(arrows), null).GetCountStr(ws));
            Assert.Equal(string.Empty, new CharLootHolder(sword, ws.CharLootBase(sword), ws.CharLootEnchant(sword)).GetCountStr(ws));
        }
    }
}
