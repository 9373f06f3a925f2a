/*
 * Checks how attack and damage workspace rows split one power's stats into per-column strings,
 * with unmatched amounts going to misc columns and missing parts left null. The two stat-based
 * facts get their stats from the shared Stats helper, which pairs the test character's weapon,
 * taken from IterateWeapons with a null start, with Melee Basic Attack. The last fact passes null
 * stats instead.
 */
using D20RulesEngine;
using Xunit;

namespace CharTracker.Tests
{
    /// <summary>
    /// The attack and damage workspace rows split a power's stats into their columns, as the
    /// Customize popup's holder builds them.
    /// </summary>
    public unsafe class WorkspaceRowTests
    {
        /// <summary>
        /// Asserts the weapon and power pair is valid before asking for stats, so a bad fixture
        /// fails here rather than inside the row assertions.
        /// </summary>
        static D20PowerStats Stats(out D20Workspace ws)
        {
            ws = TestCharacter.Load();
            CharLoot* sword = ws.IterateWeapons(null);
            RulesElement* power = ws.FindRulesElement("Melee Basic Attack", ws.StockTypePower());
            Assert.True(ws.IsValidPowerCombo(sword, power));
            return ws.PowerStats(sword, power);
        }

        [Fact]
        public void AttackRowSplitsKnownPartsAndLeavesTheRestToMisc()
        {
            D20Workspace ws;
            WorkspaceAttackItem row = new WorkspaceAttackItem("Melee Basic Attack", "Melee Basic Attack - Longsword", Stats(out ws));
            // Level 2, Strength 16, proficiency 3, enhancement 1, feat 1 and an unmatched racial 2.
            Assert.Equal("1", row.AttackBonusHalfLevel);
            Assert.Equal("3", row.AttackBonusAbility);
            Assert.Equal("3", row.AttackBonusProficiency);
            Assert.Equal("1", row.AttackBonusEnhancement);
            Assert.Equal("1", row.AttackBonusFeat);
            Assert.Null(row.AttackBonusClass);
            // The racial 2 matches no named column, so it shows up only as misc.
            Assert.Equal("2", row.AttackBonusMisc);
        }

        [Fact]
        public void DamageRowParsesTheFlatModifier()
        {
            D20Workspace ws;
            D20PowerStats stats = Stats(out ws);
            Assert.Equal("1d8+6", stats.damage);
            WorkspaceDamageItem row = new WorkspaceDamageItem("Melee Basic Attack", "Melee Basic Attack - Longsword", stats);
            Assert.Equal("3", row.DamageBonusAbility);
            Assert.Equal("1", row.DamageBonusEnhancement);
            Assert.Null(row.DamageBonusFeat);
            // The flat 6 of the damage string, less ability 3 and enhancement 1, leaves 2 in the
            // first misc column and nothing in the second.
            Assert.Equal("2", row.DamageBonusMisc1);
            Assert.Null(row.DamageBonusMisc2);
        }

        [Fact]
        public void RowWithoutStatsHasNoParts()
        {
            // With null stats, every part of either row kind is expected to be null.
            WorkspaceAttackItem row = new WorkspaceAttackItem("Blank", " ", null);
            Assert.Null(row.AttackBonusAbility);
            Assert.Null(row.AttackBonusMisc);
            Assert.Null(new WorkspaceDamageItem("Blank", " ", null).DamageBonusMisc2);
        }
    }
}
