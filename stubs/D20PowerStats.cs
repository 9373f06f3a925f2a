// Stand-in for the rules engine's power and weapon figures (D20RulesEngine.D20PowerStats and the
// D20Workspace members that pair powers with weapons). Computed from the loaded character: its
// stats and ability scores, the weapon's fields ("Damage", "Proficiency Bonus", "Weapon Category",
// "Range"), the enchantment's "Enhancement" and the power's "Attack", "Hit", "Attack Type" and
// "Keywords" fields. Not the real engine's rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AlviVik.XAMLUtilities;

namespace D20RulesEngine
{
    public unsafe class D20PowerStats
    {
        public int attack;
        public string damage = "";
        public string defense = "";
        public string conditions = "";
        public string healing = "";
        public string dmg_components = "";
        public string hit_components = "";
        public string healing_components = "";
        public RulesElement* power;
        // The parts of the attack bonus and of the flat damage bonus, by name.
        internal readonly List<KeyValuePair<string, int>> Att = new List<KeyValuePair<string, int>>(), Dmg = new List<KeyValuePair<string, int>>();

        public uint AttBonusCount() => (uint)Att.Count;
        public string AttBonusName(uint i) => i < Att.Count ? Att[(int)i].Key : "";
        public int AttBonus(uint i) => i < Att.Count ? Att[(int)i].Value : 0;
        public uint DmgBonusCount() => (uint)Dmg.Count;
        public string DmgBonusName(uint i) => i < Dmg.Count ? Dmg[(int)i].Key : "";
        public int DmgBonus(uint i) => i < Dmg.Count ? Dmg[(int)i].Value : 0;
    }

    public unsafe partial class D20Workspace
    {
        static bool Word(string text, string word) => Regex.IsMatch(text ?? "", @"\b" + word + @"\b", RegexOptions.IgnoreCase);
        static KeyValuePair<string, int> Part(string name, int value) => new KeyValuePair<string, int>(name, value);
        static string AttackLine(Elem p) => p["Attack"] != "" ? p["Attack"] : p["Primary Attack"];
        static bool IsAttack(Elem p) => IsType(p, "Power") && AttackLine(p) != "";
        static bool WeaponPower(Elem p) => Word(p["Keywords"], "Weapon") || p["Hit"].Contains("[W]");
        static bool RangedWeapon(Loot w) => w.Base["Weapon Category"].IndexOf("Ranged", StringComparison.OrdinalIgnoreCase) >= 0;
        static bool Thrown(Loot w) => IsType(w.Base, "Weapon") && !RangedWeapon(w) && w.Base["Range"] != "";
        int Mod(string ability) => AbilityMod(GetCharStat(ability));

        // How the power is used with this weapon (null: no weapon): "Melee", "Ranged", "" for close and
        // area attacks, or null when it cannot be used so.
        string Mode(Loot w, Elem p, uint flags)
        {
            string at = p["Attack Type"];
            bool pm = Word(at, "Melee"), pr = Word(at, "Ranged"), wp = WeaponPower(p);
            if (!pm && !pr) return "";
            bool m = pm && (w == null || !wp || !RangedWeapon(w));
            bool r = pr && (w == null ? !wp : !wp || RangedWeapon(w) || Thrown(w));
            if (r && (!m || (flags & PREFER_RANGE) != 0)) return "Ranged";
            return m ? "Melee" : null;
        }
        // Weapon powers need a weapon, implement powers an implement, and the attack type must fit the weapon.
        bool ValidCombo(Loot w, Elem p)
        {
            if (w == null || !IsAttack(p)) return false;
            bool fits = WeaponPower(p) ? IsType(w.Base, "Weapon") : Word(p["Keywords"], "Implement") && (Implement(w.Base) || Implement(w.Ench));
            return fits && Mode(w, p, 0) != null;
        }
        IEnumerable<Elem> CharPowers() => charEls.Where(c => IsType(c.Elem, "Power")).Select(c => c.Elem);
        // The character's basic attack for the weapon (null: unarmed), melee or ranged as the flags ask, else
        // as the weapon is. With a preference and no basic attack of that way, there is none; without one,
        // any basic attack that fits the weapon.
        Elem DefaultPowerFor(Loot w, uint flags)
        {
            bool prefer = (flags & (PREFER_MELEE | PREFER_RANGE)) != 0;
            bool range = (flags & PREFER_RANGE) != 0 || (!prefer && w != null && RangedWeapon(w));
            Elem first = null;
            foreach (Elem p in CharPowers())
            {
                if (p.Name.IndexOf("Basic Attack", StringComparison.Ordinal) < 0 || !(w == null ? IsAttack(p) && Mode(null, p, flags) != null : ValidCombo(w, p))) continue;
                if (Word(p["Attack Type"], range ? "Ranged" : "Melee")) return p;
                if (first == null && !prefer) first = p;
            }
            return first;
        }
        // The first equipped weapon the power can use, else the first carried one.
        Loot DefaultWeaponFor(Elem p)
        {
            Loot first = null;
            foreach (Loot l in loot)
            {
                if (l.Count < 1 || !IsWeaponLoot(l) || !ValidCombo(l, p)) continue;
                if (l.Equip > 0) return l;
                if (first == null) first = l;
            }
            return first;
        }

        public bool IsDualWeapon(CharLoot* weapon) { Loot w = LootOf(weapon); return w != null && Thrown(w); }
        public bool IsDualPower(RulesElement* power) { Elem p = E(power); return p != null && Word(p["Attack Type"], "Melee") && Word(p["Attack Type"], "Ranged"); }
        public bool IsValidPowerCombo(CharLoot* weapon, RulesElement* power) => ValidCombo(LootOf(weapon), E(power));
        public RulesElement* DefaultPower(CharLoot* weapon) => DefaultPower(weapon, 0);
        public RulesElement* DefaultPower(CharLoot* weapon, uint flags) => (RulesElement*)Hand(DefaultPowerFor(LootOf(weapon), flags));
        public CharLoot* DefaultWeapon(RulesElement* power) { Elem p = E(power); return p == null ? null : (CharLoot*)Hand(DefaultWeaponFor(p)); }
        public D20PowerStats PowerStats(CharLoot* weapon, RulesElement* power) => PowerStats(weapon, power, 0);

        // The figures of an attack power used with a weapon. A null power means the weapon's basic attack;
        // a null weapon means the power's default weapon, or no weapon with UNARMED. Null when there is no
        // attack to figure.
        public D20PowerStats PowerStats(CharLoot* weapon, RulesElement* power, uint flags)
        {
            Loot w = LootOf(weapon);
            Elem p = E(power) ?? DefaultPowerFor(w, flags);
            if (!IsAttack(p)) return null;
            if (w == null && (flags & UNARMED) == 0) w = DefaultWeaponFor(p);
            string mode = Mode(w, p, flags);
            if ((w != null && !ValidCombo(w, p)) || mode == null) return null;
            bool wp = WeaponPower(p);
            var s = new D20PowerStats { power = (RulesElement*)Hand(p) };
            var cond = new List<string>();
            string atk = AttackLine(p);
            Match vs = Regex.Match(atk, @"vs\.?\s+(\w+)");
            s.defense = vs.Success ? vs.Groups[1].Value : "";
            s.Att.Add(Part("HALF-LEVEL", StockStatHalfLevel()));
            string ability = Abilities.FirstOrDefault(a => atk.Contains(a));
            if (ability != null) s.Att.Add(Part("abilmod (" + ability + ")", Mod(ability)));
            if (w != null && wp) s.Att.Add(Part("Proficiency", Number(w.Base["Proficiency Bonus"])));
            int enh = w == null ? 0 : Number(w.Ench != null ? w.Ench["Enhancement"] : w.Base["Enhancement"]);
            if (enh != 0) s.Att.Add(Part("Enhancement", enh));
            StatParts(s.Att, cond, "Attack Rolls", mode);
            s.attack = s.Att.Sum(a => a.Value);
            s.hit_components = string.Join("\n", s.Att.Select(a => a.Key + ": " + GeneralHelpers.BonusFormat(a.Value)));

            // Damage: the dice and ability modifiers named in the Hit line before its first "damage".
            string hit = p["Hit"];
            int end = hit.IndexOf("damage", StringComparison.OrdinalIgnoreCase);
            string expr = end < 0 ? "" : hit.Substring(0, end), dice = Dice(expr, w);
            if (dice != "")
            {
                foreach (Match m in Regex.Matches(expr, @"(" + string.Join("|", Abilities) + @") modifier"))
                    s.Dmg.Add(Part("abilmod (" + m.Groups[1].Value + ")", Mod(m.Groups[1].Value)));
                if (enh != 0) s.Dmg.Add(Part("Enhancement", enh));
                StatParts(s.Dmg, cond, "Damage Rolls", mode);
                int sum = s.Dmg.Sum(d => d.Value);
                s.damage = dice + (sum == 0 ? "" : GeneralHelpers.BonusFormat(sum));
                s.dmg_components = string.Join("\n", new[] { "Dice: " + dice }.Concat(s.Dmg.Select(d => d.Key + ": " + GeneralHelpers.BonusFormat(d.Value))));
            }
            s.conditions = string.Join("\n", cond);

            // Healing: powers that spend or act as a healing surge heal the surge value.
            if (p.Specifics.Any(f => f.Value.IndexOf("healing surge", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                int hp = GetCharStat("Hit Points"), bonus = GetCharStat("Healing Surge Value");
                s.healing = "Healing: " + (hp / 4 + bonus) + " hit points";
                s.healing_components = "Surge value (a quarter of " + hp + " hit points): " + hp / 4 + (bonus == 0 ? "" : "\nHealing Surge Value: " + GeneralHelpers.BonusFormat(bonus));
            }
            return s;
        }

        // The adds of "<stat>" and "<mode> <stat>": those that apply become parts named by bonus type,
        // conditional ones become condition lines.
        void StatParts(List<KeyValuePair<string, int>> parts, List<string> cond, string stat, string mode)
        {
            foreach (string st in mode == "" ? new[] { stat } : new[] { stat, mode + " " + stat })
                foreach (Add a in AddsFor(st))
                {
                    if (Applies(a)) parts.Add(Part(a.Type != "" ? a.Type : "Untyped", Eval(a.Value, 0)));
                    else if (a.Condition != "" && SourcePresent(a))
                        cond.Add(GeneralHelpers.BonusFormat(Eval(a.Value, 0)) + (a.Type != "" ? " " + a.Type.ToLowerInvariant() + " bonus" : "") + " to " + st.ToLowerInvariant() + " " + a.Condition);
                }
        }

        // "2[W]" with a 1d8 weapon gives "2d8" (an unarmed strike is 1d4); otherwise the first "XdY".
        static string Dice(string expr, Loot w)
        {
            Match m = Regex.Match(expr, @"(\d+)\[W\]");
            if (!m.Success) return Regex.Match(expr, @"\d+d\d+").Value;
            Match d = Regex.Match(w != null && IsType(w.Base, "Weapon") ? w.Base["Damage"] : "1d4", @"(\d+)d(\d+)");
            return d.Success ? int.Parse(m.Groups[1].Value, Inv) * int.Parse(d.Groups[1].Value, Inv) + "d" + d.Groups[2].Value : "";
        }
    }
}
