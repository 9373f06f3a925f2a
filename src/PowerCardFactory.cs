/*
 * Builds power cards for a character sheet, either from saved layout XML or from rules-engine
 * elements and loot. GenerateFromXElement dispatches on the element name. Rule-based cards resolve
 * a rules element ID, item and weapon cards rebuild a loot ID and find the loot, and any other
 * name goes to the named special cards; a non-null card then applies the saved layout itself.
 * Rules elements of the item-set type become item-set info cards, and other powers are sorted by
 * power type and usage into basic or utility cards. Loot becomes a normal or magic, item or weapon
 * card.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Printing;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Xml.Serialization;
using System.Xml.Linq;

using D20RulesEngine;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public static class PowerCardFactory
    {
        /// <summary>
        /// Positions matter: GenerateBlankCard reads entries 3 and 7, so inserting or reordering
        /// entries changes which blank cards it makes.
        /// </summary>
        public static List<String> PowerTypes = new List<String> { "At-Will", "Encounter", "Daily", "Utility", "Weapon", "Item", "Magic Weapon", "Magic Item", "Item Set" };
        /// <summary>
        /// These types share the PowerCardBasic class when blank cards are made.
        /// </summary>
        public static List<String> PowerTypesBasic = new List<String> { "At-Will", "Encounter", "Daily" };

        public static PowerCard GenerateFromXElement(CharacterSheetDisplay parent, XElement xe)
        {
            PowerCard pc = null;

            switch (xe.Name.ToString())
            {
                case "PowerCardBasic":
                case "PowerCardUtility":
                    // Basic and utility cards are both re-resolved from the rule ID, so the card
                    // class is chosen again from current rules data rather than from the XML name.
                    pc = GenerateFromRulesElementID(parent, xe.Element("RuleID").Value.ToString());
                    break;
                case "PowerCardNormalItem":
                case "PowerCardNormalWeapon":
                case "PowerCardMagicItem":
                case "PowerCardMagicWeapon":

                    XElement xeCharLootID = xe.Element("CharLootID");
                    // The four item card kinds store a CharLootID subtree, and the card class is
                    // chosen again from whatever loot that ID finds now.
                    CharLootID lootID = CharLootID.FromXML(xeCharLootID.CreateReader());
                    pc = GenerateFromCharLootId(parent, lootID);

                    break;
                case "PowerCardItemSetInfo":
                    pc = GenerateFromRulesElementID(parent, xe.Element("RuleID").Value.ToString());
                    break;
                default: // This covers cards like "Aloecius", and any other one-offs.
                    pc = GenerateSpecialCard(parent, xe.Name.ToString());
                    break;
            }

            // ALL PowerCards should end up set here.  It will delegate automatically.
            if (null != pc) pc.SetLayoutXml(xe);
            // The card may be null when the ID, loot or name resolves to nothing; in that case no
            // layout is applied.
            return pc;
        }

       /*
        *  PowerCard "Generators"
        *  These are just functions to automate the extremely repetitive loops through all the powers to generate PowerCards for each power
        *  that match the desired parameters.            
        */
        public static unsafe PowerCard GenerateFromRulesElementID(CharacterSheetDisplay parent, string ruleID)
        {
            // Is this comming from an item power that must be taken into account?
            RulesElement* elem = parent.Workspace.FindRulesElement(ruleID);
            if (null == elem) return null;

            // Item sets are recognised by rules type before any power fields are read.
            if (parent.Workspace.RulesElement_type(elem) == parent.Workspace.StockTypeItemSet())
                return GenerateFromRulesElementSet(parent, elem);
            else
                return GenerateFromRulesElementPower(parent, elem);
        }

        public static unsafe PowerCard GenerateFromRulesElementSet(CharacterSheetDisplay parent, RulesElement* elem)
        {
            return new PowerCardItemSetInfo(parent, elem);
        }

        public static unsafe PowerCard GenerateFromCharElementPower(CharacterSheetDisplay parent, CharElement* power)
        {
            // If the conversion yields null, GenerateFromRulesElementPower returns no card.
            return GenerateFromRulesElementPower(parent, parent.Workspace.CharToRulesElement(power));
        }

        public static unsafe PowerCard GenerateFromRulesElementPower(CharacterSheetDisplay parent, RulesElement* power)
        {
            if (null == power) return null;

            // A Power Type of "Utility" is kept as Utility; otherwise Power Usage is used. "Daily
            // (Special)" becomes Daily and an empty usage becomes Utility. Every usage other than
            // Utility gives a PowerCardBasic with that usage as its type.
            string powType = parent.Workspace.RulesElementField(power, "Power Type");

            if (powType != "Utility")
                powType = parent.Workspace.RulesElementField(power, "Power Usage");

            if (powType == "Encounter (Special)") powType = "Encounter";
            else if (powType == "Daily (Special)") powType = "Daily";
            else if (String.Empty == powType) powType = "Utility";

            if (powType != "Utility")
                return new PowerCardBasic(parent, power, powType, false);
            else
                return new PowerCardUtility(parent, power, powType, false);
        }

        // It is the responsibility of the caller to know that this is a displayable power type
        public static unsafe PowerCard GenerateFromAlternateRulesElement(CharacterSheetDisplay parent, RulesElement* power)
        {
            // The classification matches GenerateFromRulesElementPower, but there is no null check
            // and the final flag is true.
            string powType = parent.Workspace.RulesElementField(power, "Power Type");
            if (powType != "Utility") powType = parent.Workspace.RulesElementField(power, "Power Usage");
            if (powType == "Encounter (Special)") powType = "Encounter";
            if (powType == "Daily (Special)") powType = "Daily";
            if (String.Empty == powType) powType = "Utility";

            if (powType != "Utility")
                return new PowerCardBasic(parent, power, powType, true);
            else
                return new PowerCardUtility(parent, power, powType, true);
        }

        public static unsafe PowerCard GenerateFromCharLootId(CharacterSheetDisplay parent, CharLootID lootId)
        {
            if (null == lootId) return null;
            
            // All four item card kinds look up their loot through FindWeapon, and a null result
            // gives no card.
            CharLoot* lootWeap = parent.Workspace.FindWeapon(lootId);
            return GenerateFromCharLoot(parent, lootWeap);
        }

        public static unsafe PowerCard GenerateFromCharLoot(CharacterSheetDisplay parent, CharLoot* loot)
        {
            if (null == loot) return null;

            D20Workspace workspace = parent.Workspace;
            // Loot the character holds fewer than one of gets no card.
            if (workspace.CharLootCount(loot) < 1) return null;

            CharLootID lootId = new CharLootID(workspace, loot);
            RulesElement* baseItem = workspace.CharLootBase(loot);
            RulesElement* enchItem = workspace.CharLootEnchant(loot);
           
            // This is just a simple item
            if (null == enchItem && workspace.RulesElement_type(baseItem) != workspace.StockTypeMagicItem())
            {
                if (workspace.RulesElement_type(baseItem) != workspace.StockTypeWeapon())
                    return new PowerCardNormalItem(parent, lootId, "Item");
                else
                    return new PowerCardNormalWeapon(parent, lootId, "Weapon");
            }
            else
            {
                bool isWeaponOrImplement = false;

                // Test for implement or weapon
                D20Type* type = workspace.RulesElement_type(baseItem);
                // Enchanted items and magic-item bases become magic weapon cards when the base is
                // a weapon or an implement. For example, an enchanted implement gets a
                // PowerCardMagicWeapon.
                if (type == workspace.StockTypeWeapon() || workspace.IsImplement(baseItem)) isWeaponOrImplement = true;

                if (!isWeaponOrImplement)
                    return new PowerCardMagicItem(parent, lootId, "Magic Item");
                else
                    return new PowerCardMagicWeapon(parent, lootId, "Magic Weapon");
            }
        }

        public static PowerCard GenerateFromPowerName(CharacterSheetDisplay parent, string powName)
        {
            return null;
        }

        public static PowerCard GenerateFromItemName(CharacterSheetDisplay parent, string itemName)
        {
            return null;
        }

        /// <summary>
        /// Names must match exactly, with case, and an unknown name returns null. "Aloecius" gets a
        /// magic-item card with no loot ID.
        /// </summary>
        public static PowerCard GenerateSpecialCard(CharacterSheetDisplay parent, string cardName)
        {
            if ("CharSummaryCard" == cardName)
                return new CharSummaryCard(parent);

            else if ("SkillsCard" == cardName)
                return new SkillsCard(parent);

            else if ("ActionPointCard" == cardName)
                return new ActionPointCard(parent);

            else if ("SecondWindCard" == cardName)
                return new SecondWindCard(parent);

            else if ("Aloecius" == cardName)
                return new PowerCardMagicItem(parent, null, "Magic Item");

            return null;
        }

        /// <summary>
        /// Blank cards are built with a null rules element or loot ID.
        /// </summary>
        public static unsafe PowerCard GenerateBlankCard(CharacterSheetDisplay parent, string cardType)
        {
            // The three basic types share PowerCardBasic, and the type string is passed through.
            // PowerTypes[3] is "Utility" and PowerTypes[7] is "Magic Item". Any other unmatched
            // type returns null.
            if (PowerTypesBasic.Contains(cardType))
                return new PowerCardBasic(parent, null, cardType, false);
            else if (PowerTypes[3] == cardType)
                return new PowerCardUtility(parent, null, cardType, false);
            else if (PowerTypes[7] == cardType)
                return new PowerCardMagicItem(parent, null, cardType);
            
            return null;
        }
    }
}
