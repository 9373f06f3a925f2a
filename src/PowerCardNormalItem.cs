/*
 * Card for a non-magic item, built like a magic item card. Show does nothing unless the parent
 * sheet's ShowNormalItemCards is set, and the constructor repeats the base's Update.
 */
using System;
using System.Windows;
using RulesEngineCommon;
using D20RulesEngine;
using AlviVik.XAMLUtilities;
using CharTracker.Properties;

namespace CharTracker
{
    public class PowerCardNormalItem : PowerCardMagicItem
    {
        public override PowerCard Clone()
        {
            return new PowerCardNormalItem(_parent, _lootId, Type);
        }

        public override void Show()
        {
            if (_parent.ShowNormalItemCards)
            {
                base.Show();
            }
        }

        public PowerCardNormalItem(CharacterSheetDisplay parent, CharLootID lootId, string type)
            : base(parent, lootId, type)
        {
            Update();
        }
    }
}
