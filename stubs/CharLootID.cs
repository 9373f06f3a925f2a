// PLACEHOLDER
namespace AlviVik.XAMLUtilities
{
    public unsafe class CharLootID
    {
        public CharLootID(D20RulesEngine.D20Workspace ws, D20RulesEngine.CharLoot* loot) { throw null; }
        public static CharLootID FromXML(System.Xml.XmlReader reader) { throw null; }
        public string ToXMLString() { throw null; }
    }
}
