/*
 * Magic weapon card that behaves exactly like a magic item card. It adds only its own Clone and a
 * constructor that runs Update again after the base constructor's call.
 */
using System;
using AlviVik.XAMLUtilities;
using System.Windows;
using RulesEngineCommon;
using D20RulesEngine;
using CharTracker.Properties;

namespace CharTracker
{
    public class PowerCardMagicWeapon : PowerCardMagicItem
    {
        public override PowerCard Clone()
        {
            return new PowerCardMagicWeapon(_parent, _lootId, Type);
        }

        public PowerCardMagicWeapon(CharacterSheetDisplay parent, CharLootID lootId, string type)
            : base(parent, lootId, type)
        {
            Update();
        }
    }
}
