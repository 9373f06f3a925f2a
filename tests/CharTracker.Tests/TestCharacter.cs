/*
 * Builds the character that the tests share. The character's XML is written to a temporary file
 * and loaded through the workspace's own Load. A character sheet is made with only its workspace
 * field filled, so models owned by it can reach the workspace. Set fills private fields on objects
 * built without their constructor.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using D20RulesEngine;
using Xunit;

namespace CharTracker.Tests
{
    /// <summary>
    /// A small character in the stand-in's file format, loaded as the program loads one.
    /// </summary>
    static class TestCharacter
    {
        /// <summary>
        /// A level 2 character with an equipped enchanted longsword, two bundles of 20 arrows, a
        /// basic attack power, and the Alertness feat, whose short description serves as the
        /// default note. Its stat bonuses include a conditional action point bonus sourced from
        /// that feat.
        /// </summary>
        const string Xml = @"<D20Character system='D&amp;D4E' level='2'>
  <score name='Strength' base='16' />
  <element id='SWORD' name='Longsword' type='Weapon'><field name='Damage'>1d8</field><field name='Proficiency Bonus'>3</field><field name='Weapon Category'>Military Melee</field></element>
  <element id='FLAME' name='Flaming Weapon +1' type='Magic Item'><field name='Enhancement'>+1</field></element>
  <element id='ARROWS' name='Arrows' type='Gear'><field name='Count'>20</field></element>
  <element id='MBA' name='Melee Basic Attack' type='Power'><field name='Keywords'>Weapon</field><field name='Attack Type'>Melee weapon</field><field name='Attack'>Strength vs. AC</field><field name='Hit'>1[W] + Strength modifier damage.</field></element>
  <element id='ALERT' name='Alertness' type='Feat'><field name='Short Description'>Not surprised</field></element>
  <has ref='MBA' />
  <has ref='ALERT' />
  <loot base='SWORD' enchant='FLAME' count='1' equip='1' />
  <loot base='ARROWS' count='2' equip='0' />
  <stat name='Attack Rolls'><add value='1' type='Feat' /><add value='2' type='Racial' /></stat>
  <stat name='Damage Rolls'><add value='2' type='Racial' /></stat>
  <stat name='Action Points'><add value='1' condition='when you spend one' source='ALERT' /></stat>
</D20Character>";

        public static D20Workspace Load()
        {
            // The workspace loads from a path, so the text goes through a temporary file, which is
            // deleted once loaded.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Xml);
            D20Workspace ws = new D20Workspace("D&D4E");
            Assert.True(ws.Load(file), ws.Error());
            File.Delete(file);
            return ws;
        }

        /// <summary>
        /// The character's sheet as a panel model's builder, made without its constructor, which
        /// needs the window list.
        /// </summary>
        public static CharacterSheet Sheet(D20Workspace ws)
        {
            CharacterSheet sheet = (CharacterSheet)RuntimeHelpers.GetUninitializedObject(typeof(CharacterSheet));
            Set(sheet, "m_workspace", ws);
            return sheet;
        }

        /// <summary>
        /// Sets a private field of the object's own class.
        /// </summary>
        public static void Set(object o, string field, object value)
        {
            // GetField on the runtime type finds private fields declared on that class but not
            // private fields of its bases; an unknown name returns null, so SetValue throws.
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
        }
    }
}
