// Stand-in for the rules engine's workspace (namespace D20RulesEngine). It is not the engine: it
// keeps one character in memory, read from and written to the stand-in's own plain XML file (a
// .dnd4e file, see README), and answers the program's calls from that character. Pointer types
// are small unmanaged blocks that identify one entry each. Power stats are in D20PowerStats.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace D20RulesEngine
{
    // Opaque pointer types: the program only holds, compares and passes back pointers to them.
    public struct RulesElement { }
    public struct CharLoot { }
    public struct CharElement { }
    public struct CharLevel { }
    public struct D20StatAdd { }
    public struct D20Type { }

    // The workspace's table entries; Ptr is the entry's pointer once one was handed out.
    internal class Entry { internal IntPtr Ptr; }
    internal sealed class TypeEntry : Entry { internal string Name; }
    internal sealed class Field { internal string Name, Value; internal bool Hidden; }
    internal sealed class Elem : Entry
    {
        internal string Id, Name, Source = "", Category = "", Description = "", Flavor = "";
        internal TypeEntry Type;
        internal bool Custom;
        internal int Uses;
        internal List<Field> Specifics = new List<Field>(), Added = new List<Field>();
        internal List<KeyValuePair<string, string>> Texts = new List<KeyValuePair<string, string>>();
        // A field's value ("" when absent): the specifics first, then the added fields.
        internal string this[string name]
        {
            get { Field f = Specifics.Find(x => x.Name == name) ?? Added.Find(x => x.Name == name); return f == null ? "" : f.Value; }
        }
    }
    internal sealed class CharEl : Entry
    {
        internal Elem Elem;          // null for a choice that has nothing chosen
        internal CharEl Parent;
        internal string Choice;      // the type chosen from when the element was picked by a choice
        internal bool Edit, Spellbook;
        internal int Level;
        internal M_D20Choice Handle;
    }
    internal sealed class Loot : Entry { internal Elem Base, Ench; internal int Count, Equip; internal bool Card = true; internal string Note = ""; }
    internal sealed class Add : Entry { internal string Stat, Value, Type = "", Source = "", Condition = "", Note = ""; internal int Edit; }
    internal sealed class LevelEntry : Entry { internal int Number; }

    public unsafe partial class D20Workspace
    {
        public const uint PREFER_MELEE = 1;
        public const uint PREFER_RANGE = 2;
        public const uint UNARMED = 4;

        static readonly string[] Abilities = { "Strength", "Constitution", "Dexterity", "Intelligence", "Wisdom", "Charisma" };
        static readonly string[] StockTypes = { "Armor", "Background", "Class", "Class Feature", "Companion", "Familiar", "Feat", "Racial Trait",
            "Item Set", "Language", "Magic Item", "Power", "Race", "Ritual", "Skill", "Vision", "Weapon" };
        static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly string system;
        string error = "";
        readonly Dictionary<IntPtr, Entry> handles = new Dictionary<IntPtr, Entry>();
        readonly Dictionary<string, TypeEntry> types = new Dictionary<string, TypeEntry>(NoCase);
        readonly Dictionary<string, string> texts = new Dictionary<string, string>(NoCase);
        readonly int[] scores = new int[6];
        readonly List<LevelEntry> levels = new List<LevelEntry>();
        readonly List<Elem> elems = new List<Elem>();
        Dictionary<string, Elem> byId = new Dictionary<string, Elem>();
        readonly List<CharEl> charEls = new List<CharEl>();
        readonly List<Loot> loot = new List<Loot>();
        readonly List<Add> adds = new List<Add>();

        public ObservableCollection<JournalEntry> journalEntries = new ObservableCollection<JournalEntry>();
        public ObservableCollection<CharacterNote> characterNotes = new ObservableCollection<CharacterNote>();

        public D20Workspace(string system) { this.system = system ?? ""; }
        ~D20Workspace() { foreach (IntPtr p in handles.Keys) Marshal.FreeHGlobal(p); }

        #region pointers
        // One block per entry, holding its serial number, handed out on first use and kept until Reset.
        internal void* Hand(Entry e)
        {
            if (e == null) return null;
            if (e.Ptr == IntPtr.Zero)
            {
                e.Ptr = Marshal.AllocHGlobal(sizeof(int));
                *(int*)e.Ptr = handles.Count + 1;
                handles[e.Ptr] = e;
            }
            return (void*)e.Ptr;
        }
        internal T Get<T>(void* p) where T : Entry { Entry e; return p != null && handles.TryGetValue((IntPtr)p, out e) ? e as T : null; }
        // The entry after prev (null: the first) that passes ok; null past the end or for an unknown prev.
        T Next<T>(List<T> list, void* prev, Func<T, bool> ok) where T : Entry => Next(list, prev != null, Get<T>(prev), ok);
        static T Next<T>(List<T> list, bool started, T prev, Func<T, bool> ok) where T : Entry
        {
            int i = 0;
            if (started) { i = list.IndexOf(prev) + 1; if (i == 0) return null; }
            for (; i < list.Count; i++) if (ok == null || ok(list[i])) return list[i];
            return null;
        }
        TypeEntry Type(string name)
        {
            TypeEntry t;
            if (!types.TryGetValue(name, out t)) { types[name] = t = new TypeEntry { Name = name }; Hand(t); }
            return t;
        }
        static bool OfType(Elem e, IntPtr type) => e != null && (type == IntPtr.Zero || e.Type.Ptr == type);
        static bool IsType(Elem e, string type) => e != null && NoCase.Equals(e.Type.Name, type);
        #endregion

        #region workspace
        public void InitDatabase() { foreach (string t in StockTypes) Type(t); }

        public void Reset()
        {
            foreach (var kv in handles.Where(kv => !(kv.Value is TypeEntry)).ToList()) { Marshal.FreeHGlobal(kv.Key); handles.Remove(kv.Key); }
            texts.Clear(); Array.Clear(scores, 0, 6); levels.Clear(); elems.Clear(); byId.Clear();
            charEls.Clear(); loot.Clear(); adds.Clear(); journalEntries.Clear(); characterNotes.Clear();
            error = "";
        }

        // Rebuilds the id index and drops elements whose parent element is gone.
        public void Update()
        {
            byId = new Dictionary<string, Elem>();
            foreach (Elem e in elems) if (!byId.ContainsKey(e.Id)) byId[e.Id] = e;
            while (charEls.RemoveAll(c => c.Parent != null && !charEls.Contains(c.Parent)) > 0) { }
        }

        public string Error() => error;
        bool Fail(string message) { error = message; return false; }

        public void LevelUp(int count) { for (int i = 0; i < count; i++) levels.Add(new LevelEntry { Number = levels.Count + 1 }); }
        public int Level() => levels.Count;

        // Entitlement check of the real engine: the stand-in grants no rights.
        public bool HasRights() => false;
        #endregion

        #region load and save
        public bool Load(string filename)
        {
            Reset();
            try
            {
                if (!File.Exists(filename)) return Fail("Character file not found: " + filename);
                XElement root = XDocument.Load(filename, LoadOptions.PreserveWhitespace).Root;
                if (root.Name != "D20Character") return Fail("Not a character file (root element <" + root.Name + ">): " + filename);
                string sys = (string)root.Attribute("system");
                if (sys != null && sys != system) return Fail("The file is for the game system '" + sys + "', not '" + system + "': " + filename);
                LevelUp(Int(root, "level", 0));
                foreach (XElement x in root.Elements("element")) ReadElem(x);
                var parents = new List<KeyValuePair<CharEl, string>>();
                foreach (XElement x in root.Elements())
                {
                    switch (x.Name.LocalName)
                    {
                        case "element": break;
                        case "score":
                            int i = Array.IndexOf(Abilities, Req(x, "name"));
                            if (i < 0) throw new FormatException("unknown ability score '" + Req(x, "name") + "'");
                            scores[i] = Int(x, "base", 0);
                            break;
                        case "text": texts[Req(x, "name")] = x.Value; break;
                        case "has":
                            var c = new CharEl { Elem = x.Attribute("ref") == null ? null : Ref(Req(x, "ref")), Choice = (string)x.Attribute("choice"),
                                Edit = Bool(x, "edit"), Spellbook = Bool(x, "spellbook"), Level = Int(x, "level", 0) };
                            if (c.Elem == null && c.Choice == null) throw new FormatException("<has> needs a 'ref' or a 'choice'");
                            if (x.Attribute("parent") != null) parents.Add(new KeyValuePair<CharEl, string>(c, Ref(Req(x, "parent")).Id));
                            charEls.Add(c);
                            break;
                        case "loot":
                            loot.Add(new Loot { Base = Ref(Req(x, "base")), Ench = x.Attribute("enchant") == null ? null : Ref(Req(x, "enchant")),
                                Count = Int(x, "count", 1), Equip = Int(x, "equip", 0), Card = !x.Attributes("card").Any() || Bool(x, "card"), Note = x.Value });
                            break;
                        case "stat":
                            foreach (XElement a in x.Elements("add"))
                                adds.Add(new Add { Stat = Req(x, "name"), Value = Req(a, "value"), Type = Str(a, "type"), Source = Str(a, "source") == "" ? "" : Ref(Str(a, "source")).Id,
                                    Condition = Str(a, "condition"), Edit = Int(a, "edit", 0), Note = Str(a, "note") });
                            break;
                        case "note": characterNotes.Add(new CharacterNote { Name = Str(x, "name"), Section = Str(x, "section"), Text = x.Value }); break;
                        case "journal": journalEntries.Add(new JournalEntry { Title = Str(x, "title"), Text = x.Value }); break;
                        case "adventure":
                            journalEntries.Add(new AdventureLogEntry { Title = Str(x, "title"), Date = Str(x, "date"), Experience = Int(x, "xp", 0), Treasure = Str(x, "treasure"), Text = x.Value });
                            break;
                        default: throw new FormatException("unknown entry <" + x.Name + ">");
                    }
                }
                foreach (var p in parents)
                {
                    p.Key.Parent = charEls.Find(c => c.Elem != null && c.Elem.Id == p.Value);
                    if (p.Key.Parent == null) throw new FormatException("the character has no element '" + p.Value + "' to be a parent");
                }
                return true;
            }
            catch (Exception e) when (e is XmlException || e is IOException || e is UnauthorizedAccessException || e is FormatException || e is OverflowException)
            {
                Reset();
                return Fail("Malformed character file " + filename + ": " + e.Message);
            }
        }

        void ReadElem(XElement x)
        {
            var e = new Elem { Id = Req(x, "id"), Name = Req(x, "name"), Type = Type(Req(x, "type")), Source = Str(x, "source"), Category = Str(x, "category"),
                Custom = Bool(x, "custom"), Description = (string)x.Element("description") ?? "", Flavor = (string)x.Element("flavor") ?? "" };
            e.Uses = x.Attribute("uses") == null ? DefaultUses(e) : Int(x, "uses", 0);
            foreach (XElement f in x.Elements("field")) (Bool(f, "added") ? e.Added : e.Specifics).Add(new Field { Name = Req(f, "name"), Value = f.Value, Hidden = Bool(f, "hidden") });
            foreach (XElement t in x.Elements("text")) e.Texts.Add(new KeyValuePair<string, string>(Req(t, "name"), t.Value));
            // IterateAddedFields walks the added fields by name, so each name is used once.
            string twice = e.Added.GroupBy(f => f.Name).Where(g => g.Count() > 1).Select(g => g.Key).FirstOrDefault();
            if (twice != null) throw new FormatException("the rules element '" + e.Id + "' has two added fields named '" + twice + "'");
            if (byId.ContainsKey(e.Id)) throw new FormatException("two rules elements have the id '" + e.Id + "'");
            elems.Add(e);
            byId[e.Id] = e;
        }
        static int DefaultUses(Elem e) => IsType(e, "Power") ? 1 : 0;
        Elem Ref(string id) { Elem e; if (byId.TryGetValue(id, out e)) return e; throw new FormatException("no rules element has the id '" + id + "'"); }
        static string Str(XElement x, string name) => (string)x.Attribute(name) ?? "";
        static string Req(XElement x, string name)
        {
            string v = (string)x.Attribute(name);
            if (string.IsNullOrEmpty(v)) throw new FormatException("<" + x.Name + "> needs a '" + name + "' attribute");
            return v;
        }
        static int Int(XElement x, string name, int dflt)
        {
            string v = (string)x.Attribute(name);
            int n;
            if (v == null) return dflt;
            if (!int.TryParse(v, NumberStyles.Integer, Inv, out n)) throw new FormatException("<" + x.Name + " " + name + "=\"" + v + "\"> is not a whole number");
            return n;
        }
        static bool Bool(XElement x, string name) => (bool?)x.Attribute(name) ?? false;
        // An attribute only when it has a value, so defaults stay out of the file.
        static XAttribute Opt(string name, object v) => v == null || "".Equals(v) || false.Equals(v) || 0.Equals(v) ? null : new XAttribute(name, v);

        public bool Save(string filename)
        {
            var root = new XElement("D20Character", new XAttribute("system", system), new XAttribute("level", Level()));
            for (int i = 0; i < 6; i++) root.Add(new XElement("score", new XAttribute("name", Abilities[i]), new XAttribute("base", scores[i])));
            foreach (var t in texts) root.Add(new XElement("text", new XAttribute("name", t.Key), t.Value));
            foreach (Elem e in elems)
                root.Add(new XElement("element", new XAttribute("id", e.Id), new XAttribute("name", e.Name), new XAttribute("type", e.Type.Name),
                    Opt("source", e.Source), Opt("category", e.Category), Opt("custom", e.Custom), e.Uses == DefaultUses(e) ? null : new XAttribute("uses", e.Uses),
                    e.Specifics.Select(f => new XElement("field", new XAttribute("name", f.Name), Opt("hidden", f.Hidden), f.Value)),
                    e.Added.Select(f => new XElement("field", new XAttribute("name", f.Name), new XAttribute("added", true), f.Value)),
                    e.Texts.Select(t => new XElement("text", new XAttribute("name", t.Key), t.Value)),
                    e.Description == "" ? null : new XElement("description", e.Description), e.Flavor == "" ? null : new XElement("flavor", e.Flavor)));
            foreach (CharEl c in charEls)
                root.Add(new XElement("has", Opt("ref", c.Elem?.Id), Opt("choice", c.Choice), Opt("level", c.Level), Opt("parent", c.Parent?.Elem?.Id),
                    Opt("edit", c.Edit), Opt("spellbook", c.Spellbook)));
            foreach (Loot l in loot)
                root.Add(new XElement("loot", new XAttribute("base", l.Base.Id), Opt("enchant", l.Ench?.Id), new XAttribute("count", l.Count),
                    new XAttribute("equip", l.Equip), l.Card ? null : new XAttribute("card", false), l.Note == "" ? null : l.Note));
            foreach (var g in adds.GroupBy(a => a.Stat, NoCase))
                root.Add(new XElement("stat", new XAttribute("name", g.Key), g.Select(a => new XElement("add", new XAttribute("value", a.Value),
                    Opt("type", a.Type), Opt("source", a.Source), Opt("condition", a.Condition), Opt("edit", a.Edit), Opt("note", a.Note)))));
            foreach (CharacterNote n in characterNotes)
                root.Add(new XElement("note", new XAttribute("name", n.Name ?? ""), new XAttribute("section", n.Section ?? ""), n.Text ?? ""));
            foreach (JournalEntry j in journalEntries)
            {
                var a = j as AdventureLogEntry;
                root.Add(a == null ? new XElement("journal", new XAttribute("title", j.Title ?? ""), j.Text ?? "")
                    : new XElement("adventure", new XAttribute("title", a.Title ?? ""), new XAttribute("date", a.Date ?? ""),
                        new XAttribute("xp", a.Experience), new XAttribute("treasure", a.Treasure ?? ""), a.Text ?? ""));
            }
            try
            {
                // Entitized line breaks keep "\r\n" and line breaks in attributes exactly as stored.
                using (XmlWriter w = XmlWriter.Create(filename, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
                    new XDocument(root).Save(w);
                error = "";
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is XmlException || e is NotSupportedException)
            {
                return Fail("Could not save " + filename + ": " + e.Message);
            }
        }
        #endregion

        #region text strings
        public string GetTextString(string name) { string v; return name != null && texts.TryGetValue(name, out v) ? v : ""; }
        public void SetTextString(string name, string value) { if (name != null) texts[name] = value ?? ""; }
        // The character's own string followed by those that the character's rules elements carry.
        public string GetStackedTextString(string name, string separator)
        {
            var parts = new List<string>();
            if (GetTextString(name) != "") parts.Add(GetTextString(name));
            foreach (CharEl c in charEls)
                if (c.Elem != null) parts.AddRange(c.Elem.Texts.Where(t => NoCase.Equals(t.Key, name) && t.Value != "").Select(t => t.Value));
            return string.Join(separator ?? "", parts);
        }
        #endregion

        #region stats
        // A stat's adds; the user's "<stat> misc" adjustments count towards the stat.
        IEnumerable<Add> AddsFor(string stat) => adds.Where(a => NoCase.Equals(a.Stat, stat) || NoCase.Equals(a.Stat, stat + " misc"));
        bool SourcePresent(Add a) => a.Source == "" || charEls.Any(c => c.Elem != null && c.Elem.Id == a.Source)
            || loot.Any(l => l.Count > 0 && l.Equip > 0 && (l.Base.Id == a.Source || (l.Ench != null && l.Ench.Id == a.Source)));
        bool Applies(Add a) => a.Condition == "" && SourcePresent(a);

        int Stat(string stat, int depth)
        {
            if (depth > 16 || string.IsNullOrEmpty(stat)) return 0;
            int v = 0, i = Array.FindIndex(Abilities, a => NoCase.Equals(a, stat));
            if (i >= 0) v = scores[i];
            else if (NoCase.Equals(stat, "Level")) v = Level();
            else if (NoCase.Equals(stat, "HALF-LEVEL")) v = Level() / 2;
            foreach (Add a in AddsFor(stat)) if (Applies(a)) v += Eval(a.Value, depth);
            return v;
        }
        // An add's value: a number, "N*<value>", "-<value>", "<stat> modifier" or the name of another stat.
        int Eval(string e, int depth)
        {
            e = e.Trim();
            int n, star = e.IndexOf('*');
            if (int.TryParse(e, NumberStyles.Integer, Inv, out n)) return n;
            if (star > 0 && int.TryParse(e.Substring(0, star), NumberStyles.Integer, Inv, out n)) return n * Eval(e.Substring(star + 1), depth);
            if (e.StartsWith("-")) return -Eval(e.Substring(1), depth);
            if (e.EndsWith(" modifier")) return AbilityMod(Stat(e.Substring(0, e.Length - 9), depth + 1));
            return Stat(e, depth + 1);
        }

        public int GetCharStat(string stat) => Stat(stat, 0);
        public int AbilityMod(int score) => (int)Math.Floor((score - 10) / 2.0);
        List<string> BonusTypes(string stat) => AddsFor(stat).Where(a => a.Type != "" && Applies(a)).Select(a => a.Type).Distinct(NoCase).ToList();
        public int CharStatBonus(string stat, uint index) { var t = BonusTypes(stat); return index < t.Count ? CharStatBonus(stat, t[(int)index]) : 0; }
        public int CharStatBonus(string stat, string bonusType) => AddsFor(stat).Where(a => NoCase.Equals(a.Type, bonusType) && Applies(a)).Sum(a => Eval(a.Value, 0));
        public uint CharStatBonusCount(string stat) => (uint)BonusTypes(stat).Count;
        public string CharStatBonusName(string stat, uint index) { var t = BonusTypes(stat); return index < t.Count ? t[(int)index] : ""; }
        public int StockStatBaseActionPoints() => GetCharStat("Action Points");
        public int StockStatHalfLevel() => GetCharStat("HALF-LEVEL");

        // A user edit is an add made at the current level; bonusType may be null (untyped).
        public void UserEditStatAdd(string stat, string bonusType, int value, string note)
        {
            if (!string.IsNullOrEmpty(stat)) adds.Add(new Add { Stat = stat, Value = value.ToString(Inv), Type = bonusType ?? "", Note = note ?? "", Edit = Math.Max(1, Level()) });
        }
        public D20StatAdd* IterateStatAdds(D20StatAdd* prev, string stat)
        {
            var list = AddsFor(stat).ToList();
            return (D20StatAdd*)Hand(Next(list, prev, null));
        }
        public bool StatAddApplies(D20StatAdd* statAdd) { Add a = Get<Add>(statAdd); return a != null && Applies(a); }
        public CharElement* StatAddSource(D20StatAdd* statAdd)
        {
            Add a = Get<Add>(statAdd);
            return a == null || a.Source == "" ? null : (CharElement*)Hand(charEls.Find(c => c.Elem != null && c.Elem.Id == a.Source));
        }
        public int StatAddValue(D20StatAdd* statAdd) { Add a = Get<Add>(statAdd); return a == null ? 0 : Eval(a.Value, 0); }
        // The condition under which a conditional add applies ("" for an unconditional add).
        internal string StatAddCondition(D20StatAdd* add) { Add a = Get<Add>(add); return a == null ? "" : a.Condition; }
        // True when the add's source (if any) is held or equipped.
        internal bool StatAddSourcePresent(D20StatAdd* add) { Add a = Get<Add>(add); return a != null && SourcePresent(a); }
        #endregion

        #region ability scores and levels
        public bool legal_scores() => scores.All(s => s >= 3 && s <= 18);
        public uint num_scores() => (uint)scores.Length;
        public uint score_base(uint index) => index < 6 ? (uint)scores[index] : 0;
        public uint score_value(uint index) => index < 6 ? (uint)Math.Max(0, GetCharStat(Abilities[index])) : 0;
        public int score_mod(uint index) => AbilityMod((int)score_value(index));
        public string score_name(uint index) => index < 6 ? Abilities[index] : "";
        public void set_score(uint index, uint value) { if (index < 6) scores[index] = (int)Math.Min(value, 1000); }

        public CharLevel* GetLevel(uint level) => level >= 1 && level <= levels.Count ? (CharLevel*)Hand(levels[(int)level - 1]) : null;
        List<Add> EditsAt(CharLevel* level) { LevelEntry l = Get<LevelEntry>(level); return adds.Where(a => l != null && a.Edit == l.Number).ToList(); }
        public uint UserEditCount(CharLevel* level) => (uint)EditsAt(level).Count;
        public void DeleteUserEdit(CharLevel* level, uint index) { var e = EditsAt(level); if (index < e.Count) adds.Remove(e[(int)index]); }
        #endregion

        #region beast companion
        Elem Companion()
        {
            M_D20Choice c = IterateCharChoices(null, StockTypeCompanion());
            return c == null ? null : c.El.Elem;
        }
        // The companion element's score plus the character's "BEAST.<ability>" adds.
        public int BeastAbilityScore(RulesEngineCommon.Companion.BeastAbilityScores score)
        {
            Elem c = Companion();
            return c == null ? 0 : Number(c[score.ToString()]) + GetCharStat("BEAST." + score);
        }
        int BeastMod(string ability)
        {
            int i = Array.FindIndex(Abilities, a => NoCase.Equals(a, ability));
            return i < 0 ? 0 : AbilityMod(BeastAbilityScore((RulesEngineCommon.Companion.BeastAbilityScores)Enum.Parse(typeof(RulesEngineCommon.Companion.BeastAbilityScores), Abilities[i])));
        }
        public uint BeastAttackBonus()
        {
            Elem c = Companion();
            return c == null ? 0 : (uint)(StockStatHalfLevel() + BeastMod(c["Ability Score"]) + GetCharStat("BEAST.Attack Rolls"));
        }
        public string BeastDamage() { Elem c = Companion(); return c == null ? "" : c["Damage"]; }
        public uint BeastHitPoints()
        {
            Elem c = Companion();
            if (c == null) return 0;
            int hp = Number(c["Hit Points at 1st Level"]) + Number(c["Hit Points per Level"]) * Math.Max(0, Level() - 1)
                + BeastAbilityScore(RulesEngineCommon.Companion.BeastAbilityScores.Constitution) + GetCharStat("BEAST.Hit Points");
            return (uint)Math.Max(0, hp);
        }
        // The first whole number in a field ("+1 Fortitude" gives 1), 0 when there is none.
        static int Number(string s) { Match m = Regex.Match(s ?? "", @"[+-]?\d+"); return m.Success ? int.Parse(m.Value, Inv) : 0; }
        #endregion

        #region choices and character elements
        public M_D20Choice IterateCharChoices(M_D20Choice prev) => NextChoice(prev, null);
        public M_D20Choice IterateCharChoices(M_D20Choice prev, D20Type* type) => type != null && Get<TypeEntry>(type) == null ? null : NextChoice(prev, Get<TypeEntry>(type));
        M_D20Choice NextChoice(M_D20Choice prev, TypeEntry type)
        {
            CharEl c = Next(charEls, prev != null, prev?.El, x => x.Choice != null && (type == null || NoCase.Equals(x.Choice, type.Name)));
            return c == null ? null : c.Handle ?? (c.Handle = new M_D20Choice(this, c));
        }
        // A choice is legal when nothing is chosen, or an element of its type whose "Level" the character has reached.
        internal bool IsLegal(CharEl c) => c.Elem == null || (IsType(c.Elem, c.Choice) && Number(c.Elem["Level"]) <= Level());
        internal bool RemoveChoice(CharEl c) { if (!charEls.Contains(c)) return false; Drop(c); return true; }
        internal void Unchoose(CharEl c) { foreach (CharEl k in charEls.Where(k => k.Parent == c).ToList()) Drop(k); c.Elem = null; }
        void Drop(CharEl c) { charEls.Remove(c); foreach (CharEl k in charEls.Where(k => k.Parent == c).ToList()) Drop(k); }

        public CharElement* IterateCharElements(CharElement* prev, D20Type* type)
        {
            IntPtr t = (IntPtr)type;
            return (CharElement*)Hand(Next(charEls, prev, c => OfType(c.Elem, t)));
        }
        public CharElement* FindCharElement(string name, D20Type* type)
        {
            IntPtr t = (IntPtr)type;
            return (CharElement*)Hand(charEls.Find(c => OfType(c.Elem, t) && (c.Elem.Id == name || NoCase.Equals(c.Elem.Name, name))));
        }
        public CharElement* CharElementParent(CharElement* elem) { CharEl c = Get<CharEl>(elem); return c == null ? null : (CharElement*)Hand(c.Parent); }
        public RulesElement* CharToRulesElement(CharElement* elem) { CharEl c = Get<CharEl>(elem); return c == null ? null : (RulesElement*)Hand(c.Elem); }
        public bool IsSpellbook(CharElement* elem) { CharEl c = Get<CharEl>(elem); return c != null && c.Spellbook; }
        #endregion

        #region rules elements
        public RulesElement* FindRulesElement(string id) { Elem e; return id != null && byId.TryGetValue(id, out e) ? (RulesElement*)Hand(e) : null; }
        // By id or by name, of the given type (null: any type).
        public RulesElement* FindRulesElement(string name, D20Type* type)
        {
            IntPtr t = (IntPtr)type;
            return (RulesElement*)Hand(elems.Find(e => OfType(e, t) && (e.Id == name || NoCase.Equals(e.Name, name))));
        }
        public RulesElement* IterateRulesElements(RulesElement* prev, D20Type* type) { IntPtr t = (IntPtr)type; return (RulesElement*)Hand(Next(elems, prev, e => OfType(e, t))); }
        public bool HasRulesElement(RulesElement* elem)
        {
            Elem e = Get<Elem>(elem);
            return e != null && (charEls.Any(c => c.Elem == e) || loot.Any(l => l.Count > 0 && (l.Base == e || l.Ench == e)));
        }
        Elem E(RulesElement* elem) => Get<Elem>(elem);
        public D20Type* RulesElement_type(RulesElement* elem) => E(elem) == null ? null : (D20Type*)Hand(E(elem).Type);
        public string RulesElementName(RulesElement* elem) => E(elem)?.Name ?? "";
        public string RulesElementName(CharElement* elem) => Get<CharEl>(elem)?.Elem?.Name ?? "";
        public string RulesElementID(RulesElement* elem) => E(elem)?.Id ?? "";
        public string RulesElementField(RulesElement* elem, string field) => E(elem)?[field] ?? "";
        public string RulesElementCategory(RulesElement* elem) => E(elem)?.Category ?? "";
        public bool RulesElementCustom(RulesElement* elem) => E(elem)?.Custom ?? false;
        public string RulesElementDescription(RulesElement* elem) => E(elem)?.Description ?? "";
        public string RulesElementFlavorText(RulesElement* elem) => E(elem)?.Flavor ?? "";
        public string RulesElementSource(RulesElement* elem) => E(elem)?.Source ?? "";
        public int RulesElementEncounterUses(RulesElement* elem) => E(elem)?.Uses ?? 0;
        public int RulesElementSpecificCount(RulesElement* elem) => E(elem)?.Specifics.Count ?? 0;
        Field Specific(RulesElement* elem, int i) { Elem e = E(elem); return e != null && i >= 0 && i < e.Specifics.Count ? e.Specifics[i] : null; }
        public string RulesElementSpecificField(RulesElement* elem, int index) => Specific(elem, index)?.Name ?? "";
        public bool RulesElementSpecificIsHidden(RulesElement* elem, int index) => Specific(elem, index)?.Hidden ?? false;
        public string RulesElementSpecificValue(RulesElement* elem, int index) => Specific(elem, index)?.Value ?? "";
        // The name of the added field after prevField (null: the first); null at the end.
        public string IterateAddedFields(RulesElement* elem, string prevField)
        {
            Elem e = E(elem);
            if (e == null) return null;
            int i = prevField == null ? 0 : e.Added.FindIndex(f => f.Name == prevField) + 1;
            return (prevField != null && i == 0) || i >= e.Added.Count ? null : e.Added[i].Name;
        }
        // Augmented versions: version 0 is the power itself, then the powers its "_Augments" field lists.
        List<Elem> Versions(Elem e)
        {
            var v = new List<Elem>();
            if (e == null) return v;
            v.Add(e);
            foreach (string id in e["_Augments"].Split(',')) { Elem a; if (byId.TryGetValue(id.Trim(), out a)) v.Add(a); }
            return v;
        }
        public bool IsAugmentablePower(RulesElement* elem) => Versions(E(elem)).Count > 1;
        public uint CharPowerAugmentCount(RulesElement* elem) => (uint)Versions(E(elem)).Count;
        public RulesElement* CharAugmentPowerVersion(RulesElement* elem, uint version) { var v = Versions(E(elem)); return version < v.Count ? (RulesElement*)Hand(v[(int)version]) : null; }
        public bool IsImplement(RulesElement* elem) => Implement(E(elem));
        static bool Implement(Elem e) => e != null && (NoCase.Equals(e["Implement"], "true") || NoCase.Equals(e["Magic Item Type"], "Implement"));
        // How many of the set's items the character owns (items name the set in their "Item Set" field).
        public int ItemSetCount(RulesElement* elem)
        {
            Elem s = E(elem);
            return s == null ? 0 : loot.Count(l => l.Count > 0 && new[] { l.Base, l.Ench }.Any(i => i != null && (i["Item Set"] == s.Id || NoCase.Equals(i["Item Set"], s.Name))));
        }
        #endregion

        #region loot
        internal Loot LootOf(CharLoot* p) => Get<Loot>(p);
        // Loot is found again by its base and enchantment ids and its place among loot with the same ids.
        internal int LootIndex(Loot l) => loot.Where(x => x.Base == l.Base && x.Ench == l.Ench).ToList().IndexOf(l);
        internal CharLoot* FindLoot(string baseId, string enchId, int index)
            => (CharLoot*)Hand(loot.Where(x => x.Base.Id == baseId && (x.Ench?.Id ?? "") == (enchId ?? "")).Skip(index).FirstOrDefault());

        public CharLoot* IterateCharLoot(CharLoot* prev) => (CharLoot*)Hand(Next(loot, prev, null));
        // Weapons and implements: the loot that powers are used with.
        public CharLoot* IterateWeapons(CharLoot* prev) => (CharLoot*)Hand(Next(loot, prev, IsWeaponLoot));
        bool IsWeaponLoot(Loot l) => IsType(l.Base, "Weapon") || Implement(l.Base) || Implement(l.Ench);
        public CharLoot* FindWeapon(AlviVik.XAMLUtilities.CharLootID id) => id == null ? null : id.Find(this);
        public RulesElement* CharLootBase(CharLoot* loot) => (RulesElement*)Hand(LootOf(loot)?.Base);
        public RulesElement* CharLootEnchant(CharLoot* loot) => (RulesElement*)Hand(LootOf(loot)?.Ench);
        public int CharLootCount(CharLoot* loot) => LootOf(loot)?.Count ?? 0;
        public int CharLootEquip(CharLoot* loot) => LootOf(loot)?.Equip ?? 0;
        // "Gleaming Weapon +1" on a longsword gives "Gleaming Longsword +1"; other enchantments follow in brackets.
        public string CharLootName(CharLoot* loot)
        {
            Loot l = LootOf(loot);
            if (l == null) return "";
            if (l.Ench == null) return l.Base.Name;
            var generic = new Regex(@"\b(Weapon|Armor|Implement)\b");
            return generic.IsMatch(l.Ench.Name) ? generic.Replace(l.Ench.Name, l.Base.Name, 1) : l.Base.Name + " (" + l.Ench.Name + ")";
        }
        public string CharLootNote(CharLoot* loot) => LootOf(loot)?.Note ?? "";
        public bool CharLootShowPowerCard(CharLoot* loot) => LootOf(loot)?.Card ?? false;
        public void SetCharLootShowPowerCard(CharLoot* loot, bool show) { Loot l = LootOf(loot); if (l != null) l.Card = show; }
        #endregion

        #region stock types
        public D20Type* StockTypeArmor() => (D20Type*)Hand(Type("Armor"));
        public D20Type* StockTypeBackground() => (D20Type*)Hand(Type("Background"));
        public D20Type* StockTypeClass() => (D20Type*)Hand(Type("Class"));
        public D20Type* StockTypeClassFeature() => (D20Type*)Hand(Type("Class Feature"));
        public D20Type* StockTypeCompanion() => (D20Type*)Hand(Type("Companion"));
        public D20Type* StockTypeFamiliar() => (D20Type*)Hand(Type("Familiar"));
        public D20Type* StockTypeFeat() => (D20Type*)Hand(Type("Feat"));
        public D20Type* StockTypeRacialTrait() => (D20Type*)Hand(Type("Racial Trait"));
        public D20Type* StockTypeItemSet() => (D20Type*)Hand(Type("Item Set"));
        public D20Type* StockTypeLanguage() => (D20Type*)Hand(Type("Language"));
        public D20Type* StockTypeMagicItem() => (D20Type*)Hand(Type("Magic Item"));
        public D20Type* StockTypePower() => (D20Type*)Hand(Type("Power"));
        public D20Type* StockTypeRace() => (D20Type*)Hand(Type("Race"));
        public D20Type* StockTypeRitual() => (D20Type*)Hand(Type("Ritual"));
        public D20Type* StockTypeSkill() => (D20Type*)Hand(Type("Skill"));
        public D20Type* StockTypeVision() => (D20Type*)Hand(Type("Vision"));
        public D20Type* StockTypeWeapon() => (D20Type*)Hand(Type("Weapon"));
        #endregion
    }

    // A choice the character made (or left open): the element it picked, if any.
    public unsafe class M_D20Choice
    {
        readonly D20Workspace owner;
        internal readonly CharEl El;
        internal M_D20Choice(D20Workspace ws, CharEl el) { owner = ws; El = el; }
        public RulesElement* ChosenElement() => (RulesElement*)owner.Hand(El.Elem);
        public bool IsUserEdit(D20Workspace ws) => El.Edit;
        public bool IsLegalChoice(D20Workspace ws) => (ws ?? owner).IsLegal(El);
        // Removes the choice and what it granted; false when it was already gone.
        public bool Remove(D20Workspace ws) => (ws ?? owner).RemoveChoice(El);
        // Chooses again from nothing: the pick and what it granted are dropped.
        public void Choose(D20Workspace ws) => (ws ?? owner).Unchoose(El);
    }

    public class CharacterNote
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string Section { get; set; }
    }
    public class JournalEntry
    {
        public string Title { get; set; }
        public string Text { get; set; }
    }
    public class AdventureLogEntry : JournalEntry
    {
        public string Date { get; set; }
        public int Experience { get; set; }
        public string Treasure { get; set; }
    }
}
