/*
 * Builds the special "Play Data" summary card for the character sheet. The constructor takes the
 * character object from the parent's data context, then calls Update. Update reads each value from
 * the workspace, turns it into display text and stores it in a string property that raises a
 * change notification. UpdatePowerCard runs only after all of them are set. Every value is
 * recomputed on each Update, so the fields hold nothing that the workspace cannot rebuild.
 */
using System;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public class CharSummaryCard : PowerCard
    {
        /// <summary>
        /// Display fields start empty, so bindings show blank text until the first Update fills
        /// them.
        /// </summary>
        protected string _charName = string.Empty;

        protected string _playerName = string.Empty;

        protected string _race = string.Empty;

        protected string _class = string.Empty;

        protected string _hitPoints = string.Empty;

        protected string _ac = string.Empty;

        protected string _speed = string.Empty;

        protected string _initBonus = string.Empty;

        protected string _fort = string.Empty;

        protected string _reflex = string.Empty;

        protected string _will = string.Empty;

        protected string _perception = string.Empty;

        protected string _insight = string.Empty;

        /// <summary>
        /// The character object from the parent's data context; only the constructor assigns it.
        /// </summary>
        protected D20Char _charInfo;

        /// <summary>
        /// The clone is rebuilt from the parent, so it reads the same workspace afresh instead of
        /// copying these fields.
        /// </summary>
        public override PowerCard Clone()
        {
            return new CharSummaryCard(_parent);
        }

        public unsafe CharSummaryCard(CharacterSheetDisplay parent)
            : base(parent, string.Empty)
        {
            // The null argument is ignored; GetInternalId returns a fixed id.
            InternalId = GetInternalId(null);
            IsSpecialCard = true;
            // The cast requires the parent's DataContext to be a CharacterBuilderData; any other
            // type throws InvalidCastException. CharInfo is set before Update runs.
            CharInfo = ((CharacterBuilderData)parent.DataContext).CharacterInfo;
            Update();
        }

        protected override unsafe string GetInternalId(params D20RulesEngine.RulesElement*[] rulesElemArray)
        {
            return "CharSummaryCard";
        }

        /// <summary>
        /// The setter is private, so only this class can replace the character object; each set
        /// raises CharInfo's change notification.
        /// </summary>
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

        /// <summary>
        /// Each setter below stores the value and raises a notification under the property's own
        /// name, with no equality check. A binding therefore refreshes whenever Update writes, even
        /// when the value is unchanged.
        /// </summary>
        public string CharName
        {
            get
            {
                return _charName;
            }
            set
            {
                _charName = value;
                OnPropertyChanged("CharName");
            }
        }

        public string PlayerName
        {
            get
            {
                return _playerName;
            }
            set
            {
                _playerName = value;
                OnPropertyChanged("PlayerName");
            }
        }

        public string Race
        {
            get
            {
                return _race;
            }
            set
            {
                _race = value;
                OnPropertyChanged("Race");
            }
        }

        public string Class
        {
            get
            {
                return _class;
            }
            set
            {
                _class = value;
                OnPropertyChanged("Class");
            }
        }

        public string HitPoints
        {
            get
            {
                return _hitPoints;
            }
            set
            {
                _hitPoints = value;
                OnPropertyChanged("HitPoints");
            }
        }

        public string AC
        {
            get
            {
                return _ac;
            }
            set
            {
                _ac = value;
                OnPropertyChanged("AC");
            }
        }

        public string Speed
        {
            get
            {
                return _speed;
            }
            set
            {
                _speed = value;
                OnPropertyChanged("Speed");
            }
        }

        public string InitBonus
        {
            get
            {
                return _initBonus;
            }
            set
            {
                _initBonus = value;
                OnPropertyChanged("InitBonus");
            }
        }

        public string Fort
        {
            get
            {
                return _fort;
            }
            set
            {
                _fort = value;
                OnPropertyChanged("Fort");
            }
        }

        public string Reflex
        {
            get
            {
                return _reflex;
            }
            set
            {
                _reflex = value;
                OnPropertyChanged("Reflex");
            }
        }

        public string Will
        {
            get
            {
                return _will;
            }
            set
            {
                _will = value;
                OnPropertyChanged("Will");
            }
        }

        public string Perception
        {
            get
            {
                return _perception;
            }
            set
            {
                _perception = value;
                OnPropertyChanged("Perception");
            }
        }

        public string Insight
        {
            get
            {
                return _insight;
            }
            set
            {
                _insight = value;
                OnPropertyChanged("Insight");
            }
        }

        /// <summary>
        /// Empty override: this card ignores the book flag and takes its data only from Update.
        /// </summary>
        public override void UpdateData(bool book)
        {
        }

        public override unsafe void Update()
        {
            base.Update();
            BorderColor = "Purple";
            LinerColor = "#ff99ff";
            // Upper-cased at run time, giving "PLAY DATA".
            PowerType = "Play Data".ToUpper();
            // Cleared because this card's body comes from the properties below rather than from
            // rules text.
            PowerDetails = null;
            CharName = _workspace.GetTextString("Name");
            PlayerName = _workspace.GetTextString("Player");
            // Race and class come from the workspace's stock types and are turned into names by
            // the inherited GetStockTypeString.
            Race = GetStockTypeString(_workspace.StockTypeRace());
            Class = GetStockTypeString(_workspace.StockTypeClass());
            Level = _workspace.Level().ToString();
            // Numeric stats are shown with plain ToString, so a value of 5 appears as "5".
            HitPoints = _workspace.GetCharStat("Hit Points").ToString();
            AC = _workspace.GetCharStat("AC").ToString();
            Speed = _workspace.GetCharStat("Speed").ToString();
            // Initiative alone goes through BonusFormat; every other stat here is shown as a plain
            // number.
            InitBonus = GeneralHelpers.BonusFormat(_workspace.GetCharStat("Initiative"));
            Fort = _workspace.GetCharStat("Fortitude Defense").ToString();
            Reflex = _workspace.GetCharStat("Reflex Defense").ToString();
            Will = _workspace.GetCharStat("Will Defense").ToString();
            Perception = _workspace.GetCharStat("Passive Perception").ToString();
            Insight = _workspace.GetCharStat("Passive Insight").ToString();
            // Runs after every property is set, so the shared card refresh sees the new values.
            UpdatePowerCard();
        }
    }
}
