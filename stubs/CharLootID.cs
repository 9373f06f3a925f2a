// Stand-in for the UI helpers' loot identifier (AlviVik.XAMLUtilities.CharLootID): names one loot
// entry of a D20Workspace by its base and enchantment ids and its place among loot with the same
// ids, so that it survives a save and reload. Written and read as <CharLootID Base=".." .../>.
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using D20RulesEngine;

namespace AlviVik.XAMLUtilities
{
    public unsafe class CharLootID
    {
        readonly string baseId, enchantId;
        readonly int index;

        CharLootID(string baseId, string enchantId, int index) { this.baseId = baseId ?? ""; this.enchantId = enchantId ?? ""; this.index = index; }

        public CharLootID(D20Workspace ws, CharLoot* loot)
        {
            Loot l = ws == null ? null : ws.LootOf(loot);
            baseId = l == null ? "" : l.Base.Id;
            enchantId = l == null || l.Ench == null ? "" : l.Ench.Id;
            index = l == null ? -1 : ws.LootIndex(l);
        }

        internal CharLoot* Find(D20Workspace ws) => index < 0 ? null : ws.FindLoot(baseId, enchantId, index);

        // The reader may stand on the <CharLootID> element or on an element that contains one.
        public static CharLootID FromXML(XmlReader reader)
        {
            if (reader == null) return null;
            XElement x = XElement.Load(reader);
            if (x.Name != "CharLootID") x = x.Descendants("CharLootID").FirstOrDefault();
            int index;
            if (x == null || !int.TryParse((string)x.Attribute("Index"), out index)) return null;
            return new CharLootID((string)x.Attribute("Base"), (string)x.Attribute("Enchant"), index);
        }

        public string ToXMLString() => new XElement("CharLootID", new XAttribute("Base", baseId), new XAttribute("Enchant", enchantId), new XAttribute("Index", index)).ToString();
    }
}
