/*
 * Keeps the model for the Basic Attacks panel. It holds a weapon holder built from a list of
 * selection strings, plus the holder's weapon selections that are marked selected. The constructor
 * stores the strings and calls UpdatePanel, which rebuilds the holder and refills SelectedWeapons.
 * SetSelections copies the holder's current choices back into SelectionList. Serialization writes
 * those choices only when they differ from the holder's default.
 */
using System.Collections.Generic;
using System.Windows;

using D20RulesEngine;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public class PanelModelBasicAttack : PanelDataModelBase
    {
        /// <summary>
        /// Holds the same WeaponSelection objects as the current holder, limited to those with
        /// Selected set. Every UpdatePanel clears and refills it.
        /// </summary>
        private ObservableList<WeaponSelection> _selectedWeapons;
        private BasicAttackHolder _weaponHolder;

        [OwnedList()]
        public ObservableList<WeaponSelection> SelectedWeapons { get { return _selectedWeapons; } set { UpdatePropertyValue("SelectedWeapons", ref _selectedWeapons, value); } }

        public BasicAttackHolder WeaponHolder { get { return _weaponHolder; } protected set { _weaponHolder = value; } }

        private List<string> _selectionList;
        public List<string> SelectionList { get { return _selectionList; } protected set { _selectionList = value; } }

        public PanelModelBasicAttack(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type, List<string> selections) : base (builder, panel, type)
        {
            SelectedWeapons = new ObservableList<WeaponSelection>();            
            SelectionList = selections;
            UpdatePanel();
        }

        public override void UpdatePanel()
        {
            // A new holder is built from SelectionList on every update, so choices made in the old
            // holder are lost unless SetSelections has copied them into SelectionList first.
            WeaponHolder = new BasicAttackHolder(_parent.ParentDisplay, SelectionList);
            // The panel is what marks this holder as the Basic Attacks panel's, not a card's.
            WeaponHolder.basic_attack_panel = _panel;

            // Clearing keeps the same list instance instead of assigning a new one.
            SelectedWeapons.Clear();

            foreach (WeaponSelection selection in WeaponHolder.GetBasicAttackWeapons)
            {
                if(selection.Selected)
                    SelectedWeapons.Add(selection);
            }
        }

        public void SetSelections()
        {
            // The list read here is what the next UpdatePanel uses to build its holder.
            SelectionList = WeaponHolder.GetSelectedWeaponsList();
        }

        protected override string SerializeSpecific()
        {
            // When the holder reports its default basic attacks, an empty string is written, so
            // only a changed selection is stored.
            if (!WeaponHolder.IsDefaultBasicAttacks())
                return WeaponHolder.GetSelectedWeaponsString();
            else
                return "";
        }
    }
}
