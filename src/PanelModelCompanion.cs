/*
 * Fills a companion stat panel from the rules workspace and exposes each stat as a string property
 * set through UpdatePropertyValue. UpdatePanel first checks that a specific class feature exists
 * and that the character has it, then takes the chosen element of the first companion choice. If
 * either is missing, or the sheet is blank, every field is blanked. Otherwise defenses and speed
 * come from a BeastBlock, and ability scores, hit points, attack and damage come from the
 * workspace's beast queries. Size, basic attack, power and trained skills are read from fields of
 * the companion element. The constructor runs UpdatePanel once, so the properties start populated.
 */
using System;


using D20RulesEngine;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

using RulesEngineCommon.Companion;

namespace CharTracker
{
    public class PanelModelCompanion : PanelDataModelBase
    {
        private string _name;
        private string _str;
        private string _con;
        private string _dex;
        private string _int;
        private string _wis;
        private string _cha;
        private string _size;
        private string _speed;
        private string _secondarySpeed;
        private string _vision;
        private string _armorClass;
        private string _fort;
        private string _reflex;
        private string _will;

        private string _hitPoints;
        private string _surges;
        private string _attack;
        private string _damage;

        private string _basicAttack;
        private string _power;
        /// <summary>
        /// This is collapsed only when the companion element has no Power text.
        /// </summary>
        private System.Windows.Visibility _powerVisible;

        private string _skills;

        /// <summary>
        /// Each setter passes its own name as a string, so renaming a property needs that string
        /// changed too.
        /// </summary>
        public string Name { get { return _name; } set { UpdatePropertyValue("Name", ref _name, value); } }
        public string Str { get { return _str; } set { UpdatePropertyValue("Str", ref _str, value); } }
        public string Con { get { return _con; } set { UpdatePropertyValue("Con", ref _con, value); } }
        public string Dex { get { return _dex; } set { UpdatePropertyValue("Dex", ref _dex, value); } }
        public string Int { get { return _int; } set { UpdatePropertyValue("Int", ref _int, value); } }
        public string Wis { get { return _wis; } set { UpdatePropertyValue("Wis", ref _wis, value); } }
        public string Cha { get { return _cha; } set { UpdatePropertyValue("Cha", ref _cha, value); } }

        public string Size { get { return _size; } set { UpdatePropertyValue("Size", ref _size, value); } }
        public string Speed { get { return _speed; } set { UpdatePropertyValue("Speed", ref _speed, value); } }
        public string SecondarySpeed { get { return _secondarySpeed; } set { UpdatePropertyValue("SecondarySpeed", ref _secondarySpeed, value); } }
        public string Vision { get { return _vision; } set { UpdatePropertyValue("Vision", ref _vision, value); } }
        public string ArmorClass { get { return _armorClass; } set { UpdatePropertyValue("ArmorClass", ref _armorClass, value); } }
        public string Fort { get { return _fort; } set { UpdatePropertyValue("Fort", ref _fort, value); } }
        public string Reflex { get { return _reflex; } set { UpdatePropertyValue("Reflex", ref _reflex, value); } }
        public string Will { get { return _will; } set { UpdatePropertyValue("Will", ref _will, value); } }

        public string HitPoints { get { return _hitPoints; } set { UpdatePropertyValue("HitPoints", ref _hitPoints, value); } }
        public string Surges { get { return _surges; } set { UpdatePropertyValue("Surges", ref _surges, value); } }
        public string Attack { get { return _attack; } set { UpdatePropertyValue("Attack", ref _attack, value); } }
        public string Damage { get { return _damage; } set { UpdatePropertyValue("Damage", ref _damage, value); } }

        public string BasicAttack { get { return _basicAttack; } set { UpdatePropertyValue("BasicAttack", ref _basicAttack, value); } }
        public string Power { get { return _power; } set { UpdatePropertyValue("Power", ref _power, value); } }
        public System.Windows.Visibility PowerVisible { get { return _powerVisible; } set { UpdatePropertyValue("PowerVisible", ref _powerVisible, value); } }

        public string Skills { get { return _skills; } set { UpdatePropertyValue("Skills", ref _skills, value); } }

        /// <summary>
        /// These are text-string keys read through GetTextString for the companion's name and
        /// appearance.
        /// </summary>
        private const string COMPANION_NAME_TS = "_COMPANION_NAME";
        private const string COMPANION_APPEARANCE_TS = "_COMPANION_APPEARANCE";

        public PanelModelCompanion(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base(builder, panel, type)
        {
            UpdatePanel();
        }

        public override void UpdatePanel()
        {
            D20Workspace workspace = Builder.Workspace;

            unsafe
            {
                RulesElement* compElement = null;

                // If the feature is missing from the rules data, the null check short-circuits and
                // HasRulesElement is never called.
                RulesElement* feature = workspace.FindRulesElement("ID_FMP_CLASS_FEATURE_1030");
                bool hasCompanionPower = (null != feature) && workspace.HasRulesElement(feature);

                if (hasCompanionPower)
                {
                    // Passing null as the previous choice returns the first companion choice, and
                    // only that one is used.
                    M_D20Choice choice = workspace.IterateCharChoices(null, workspace.StockTypeCompanion());
                    if (null != choice) compElement = choice.ChosenElement();
                }

                // A feature with no companion choice, or a choice with nothing chosen, counts as
                // having no companion.
                if (null == compElement) hasCompanionPower = false;

                // A blank sheet is blanked even when a companion exists.
                if (_parent.ParentDisplay.IsBlankSheet || !hasCompanionPower)
                {
                    // blank everything
                    Name = String.Empty;
                    Str = String.Empty;
                    Con = String.Empty;
                    Dex = String.Empty;
                    Int = String.Empty;
                    Wis = String.Empty;
                    Cha = String.Empty;
                    Size = String.Empty;
                    Speed = String.Empty;
                    Vision = String.Empty;
                    ArmorClass = String.Empty;
                    Fort = String.Empty;
                    Reflex = String.Empty;
                    Will = String.Empty;
                    HitPoints = String.Empty;
                    Surges = String.Empty;
                    Attack = String.Empty;
                    Damage = String.Empty;
                    BasicAttack = String.Empty;
                    Power = String.Empty;
                    // PowerVisible stays Visible here, unlike the empty-Power case below.
                    PowerVisible = System.Windows.Visibility.Visible;
                    Skills = String.Empty;

                    return;
                }

                // Now we know we do have a companion to write
                BeastBlock compBlock = new BeastBlock(workspace, compElement);

                // Defenses and speed are taken as strings from the BeastBlock, while the other
                // stats are read directly from the workspace.
                ArmorClass = compBlock.ArmorClass;
                Fort = compBlock.FortitudeDefense;
                Reflex = compBlock.ReflexDefense;
                Will = compBlock.WillDefense;
                Speed = compBlock.Speed;

                // Hit points are cast to int, and the surge value below is derived from this
                // number.
                int hp = (int)workspace.BeastHitPoints();
                string companionName = workspace.GetTextString(COMPANION_NAME_TS);
                string appearance = workspace.GetTextString(COMPANION_APPEARANCE_TS);

                // With a custom name "Rex" and appearance "grey wolf" at level 5 this gives "Rex -
                // Level 5 grey wolf". Without a custom name the element's name replaces "Rex -",
                // and an empty appearance leaves a trailing space, e.g. "Wolf Level 5 ".
                Name = (string.IsNullOrEmpty(companionName) ? workspace.RulesElementName(compElement) : companionName + " -") 
                    + " Level " + workspace.Level().ToString() + " " +
                    (string.IsNullOrEmpty(appearance) ? String.Empty : appearance);
                Str = workspace.BeastAbilityScore(BeastAbilityScores.Strength).ToString();
                Con = workspace.BeastAbilityScore(BeastAbilityScores.Constitution).ToString();
                Dex = workspace.BeastAbilityScore(BeastAbilityScores.Dexterity).ToString();
                Int = workspace.BeastAbilityScore(BeastAbilityScores.Intelligence).ToString();
                Wis = workspace.BeastAbilityScore(BeastAbilityScores.Wisdom).ToString();
                Cha = workspace.BeastAbilityScore(BeastAbilityScores.Charisma).ToString();

                Size = workspace.RulesElementField(compElement, "Size");
                // Vision is fixed text and is not read from the element.
                Vision = "Low-light";
                HitPoints = hp.ToString();
                // This uses integer division, e.g. 27 hp gives 6. The surges-per-day text after it
                // is fixed, not computed.
                int surges = hp / 4;
                Surges = surges.ToString() + " (2 surges per day)";
                // Attack and Damage must be set before BasicAttack, which reuses both.
                Attack = GeneralHelpers.BonusFormat((int)workspace.BeastAttackBonus());
                Damage = workspace.BeastDamage();

                // For example, element fields Attack "Bite" and Ability Score "Strength" with
                // damage "1d8" give "Bite; X vs. AC; 1d8 + Strength modifier damage.", where X is
                // the formatted attack bonus.
                BasicAttack = workspace.RulesElementField(compElement, "Attack") + "; "
                    + Attack + " vs. AC; "
                    + Damage + " + " + workspace.RulesElementField(compElement, "Ability Score") + " modifier damage.";

                string compPower = workspace.RulesElementField(compElement, "Power");
                // Empty or missing Power text collapses the power area instead of leaving it
                // visible and blank.
                if (string.IsNullOrEmpty(compPower))
                {
                    Power = String.Empty;
                    PowerVisible = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    Power = compPower;
                    PowerVisible = System.Windows.Visibility.Visible;
                }

                string skillString = workspace.RulesElementField(compElement, "Trained Skills");
                // Trained Skills is split on commas, and each entry is trimmed and looked up as a
                // skill-type rules element.
                string []skillsArr = skillString.Split(new char[] { ',' });
                string concatSkills = String.Empty;

                for (int i = 0; i < skillsArr.Length; i++)
                {
                    RulesElement *skillElement = workspace.FindRulesElement(skillsArr[i].Trim(), workspace.StockTypeSkill());
                    if (null != skillElement) // Only add skills we actually found.
                    {
                        if (concatSkills.Length > 0) concatSkills += ", "; // Don't add the comma for the first.
                        // The output uses the found element's name, not the list text.
                        concatSkills += workspace.RulesElementName(skillElement);
                    }
                }

                // Unmatched entries are dropped, so if none match, Skills is empty.
                Skills = concatSkills;
            }
        }
    }
}
