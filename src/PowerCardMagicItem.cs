/*
 * Defines item cards and two special utility cards. PowerCardMagicItem fills itself from its loot
 * id through the shared item refresh. When the loot id is null, it shows a fixed placeholder card
 * and saves its layout under that card's id. PowerCardItemSetInfo keeps an ItemSet built from the
 * workspace and its rules element. SecondWindCard computes healing from the character's stats.
 * Both utility cards drop the Customize and Reset commands, and their virtual Update also runs
 * once from the utility base constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AlviVik.XAMLUtilities;
using System.Windows;
using RulesEngineCommon;
using CharTracker.Properties;
using D20RulesEngine;

namespace CharTracker
{
    public class PowerCardMagicItem : PowerCardItem
    {
        public override PowerCard Clone()
        {
            return new PowerCardMagicItem(_parent, _lootId, Type);
        }

        public PowerCardMagicItem(CharacterSheetDisplay parent, CharLootID lootId, string type)
            : base(parent, lootId, type)
        {
            Update();
        }

        /// <summary>
        /// Adds the loot id as a child of the base layout element. XElement.Parse throws if
        /// ToXMLString returns text that is not well-formed XML. The card with no loot is saved
        /// under its id ("Aloecius"), the name that the factory's special cards read back.
        /// </summary>
        public override XElement GetLayoutXml()
        {
            // The base element carries the shared card layout; only the loot is added here.
            XElement card = base.GetLayoutXml();
            if (null == _lootId)
            {
                // Relies on Update having set InternalId, which the constructor ensures.
                card.Name = InternalId;
                return card;
            }
            XElement lootEl = XElement.Parse(_lootId.ToXMLString());
            card.Add(lootEl);
            return card;
        }

        public override void Update()
        {
            base.Update();
            if (null == _lootId)
            {
                // GetLayoutXml uses this id as the element name for the card with no loot.
                InternalId = "Aloecius";
                PowerName = "Aloecius' Instant Cash Card";
                PowerType = "MAGIC CARD";
                BorderColor = "DarkOrange";
                LinerColor = "#ffe3cc";
                Keywords = "Aloecius, Bling, Incantation, Gold, Money";
                Action = "Major";
                ArmorBonus = "";
                Enhancement = "Gain Unlimited Gold";
                Critical = "+13d20 Gold Damage";
                this.Properties = "Trigger: You add the ability to print Power Cards.\n";
                PropertiesFontSize = 10.0;
                PropertiesHeight = 68.0;
                PowerDetails = BuildDetails("Power (Lifetime): Gain unlimited gold until the end of time. This ability may only be used once, out of combat, as a Major Action. If used, you must retire from the game forever and work for 'the spellcasters' for the rest of your life adding other useful features that cause this effect for others.");
                PowerDetailsHeight = (97.0);
                MagicItemType = "Aloecius' Bling";
                Quantity = 1;
                ItemSlot = "Coinpurse";
                Weight = 0;
                Level = "36";
                Price = "40 hrs";
                Page = "D&DI";
            }
            else
            {
                // Items with a loot id take all their display values from the shared item refresh.
                UpdatePowerCardItem();
            }
        }
    }

    public class PowerCardItemSetInfo : PowerCardUtility
    {
        public override unsafe PowerCard Clone()
        {
            return new PowerCardItemSetInfo(_parent, _rulesElem);
        }
        /// <summary>
        /// Passes the type "Item Set" and a false spellbook flag to the utility base.
        /// </summary>
        public unsafe PowerCardItemSetInfo(CharacterSheetDisplay parent, RulesElement* elem)
            : base(parent, elem, "Item Set", false)
        {
            // The base constructor has already run the virtual Update, which built an ItemSet.
            // Clearing it here makes the Update below build a fresh one.
            SetInfo = null;
            ValidCommands.Remove(Customize);
            ValidCommands.Remove(Reset);
            Update();
        }

        /// <summary>
        /// Null until the first Update; after that, Update refreshes the same object instead of
        /// replacing it.
        /// </summary>
        public ItemSet SetInfo { get; set; }

        public override unsafe void Update()
        {
            // The utility base runs first; this card's colours and type then override what it set.
            base.Update();
            BorderColor = "DarkOrange";
            LinerColor = "#ffe3cc";
            PowerType = "ITEM SET";
            if (null == SetInfo)
            {
                SetInfo = new ItemSet(_parent.Workspace, _rulesElem);
            }
            else
            {
                SetInfo.Update();
            }
        }
    }

    public class SecondWindCard : PowerCardUtility
    {
        public override PowerCard Clone()
        {
            return new SecondWindCard(_parent);
        }

        protected string _surgeValue = string.Empty;
        protected string _surgesPerDay = string.Empty;

        /// <summary>
        /// Passes a null rules element, so the utility base leaves every usage box clear, and
        /// Update then checks Encounter.
        /// </summary>
        public unsafe SecondWindCard(CharacterSheetDisplay parent)
            : base(parent, null, string.Empty, false)
        {
            InternalId = "SecondWindCard";
            IsSpecialCard = true;
            ValidCommands.Remove(Customize);
            ValidCommands.Remove(Reset);
            Update();
        }

        public string SurgeValue
        {
            get
            {
                return _surgeValue;
            }
            set
            {
                _surgeValue = value;
                OnPropertyChanged("SurgeValue");
            }
        }

        public string SurgesPerDay
        {
            get
            {
                return _surgesPerDay;
            }
            set
            {
                _surgesPerDay = value;
                OnPropertyChanged("SurgesPerDay");
            }
        }

        public override void UpdateData(bool book)
        {
        }
        public override unsafe void Update()
        {
            base.Update();
            var race = BasicUtils.GetFirstOfStockType(_workspace, _workspace.StockTypeRace());
            CheckedEncounter = true;
            BorderColor = "Navy";
            LinerColor = "#ddbbbb";
            PowerType = "Utility Power".ToUpper();
            PowerName = "Second Wind";
            Page = "PH";
            // The race is compared by exact name; only "Dwarf" makes the action Minor and adds the
            // note below.
            Action = ("Dwarf" == race) ? "Minor" : "Standard";
            Range = "Personal";
            int hps = _workspace.GetCharStat("Hit Points");
            // Uses integer division: 27 hit points and a surge value stat of 2 give 6 + 2 = 8.
            // SurgeValue must be set before the details text that quotes it.
            SurgeValue = ((hps / 4) + _workspace.GetCharStat("Healing Surge Value")).ToString();
            SurgesPerDay = _workspace.GetCharStat("Healing Surges").ToString();
            PowerDetails = BuildDetails("Effect: You spend a healing surge and regain " + SurgeValue + " hit points. You gain a +2 bonus to all defenses until the start of your next turn.\n\n");
            // Other races get null, which clears any earlier note.
            AdditionalEffects = ("Dwarf" == race) ? BuildDetails("Second wind is a minor action for dwarves.") : null;
        }
    }
}
