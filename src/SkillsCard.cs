/*
 * Special "Play Data" card for skills that keeps the character object from the parent's data
 * context. Unlike the other special cards, its constructor does not call Update. Its purple
 * colours and type are applied only when Update is called later.
 */
using System.Windows;
using CharTracker.Properties;
using AlviVik.XAMLUtilities;
using RulesEngineCommon;

namespace CharTracker
{
    public class SkillsCard : PowerCard
    {
        protected D20Char _charInfo;

        public unsafe SkillsCard(CharacterSheetDisplay parent)
            : base(parent, string.Empty, false)
        {
            // The cast requires DataContext to be a CharacterBuilderData.
            CharInfo = ((CharacterBuilderData)parent.DataContext).CharacterInfo;
            IsSpecialCard = true;
            InternalId = GetInternalId(null);
        }

        public D20Char CharInfo
        {
            get
            {
                return _charInfo;
            }
            private set
            {
                _charInfo = value;
                OnPropertyChanged("CharInfo");
            }
        }

        public override PowerCard Clone()
        {
            return new SkillsCard(_parent);
        }

        protected override unsafe string GetInternalId(params D20RulesEngine.RulesElement*[] rulesElemArray)
        {
            return "SkillsCard";
        }

        public override void UpdateData(bool book)
        {
        }
        public override void Update()
        {
            base.Update();
            BorderColor = "Purple";
            LinerColor = "#ff99ff";
            PowerType = "PLAY DATA";
        }
    }
}
