/*
 * Keeps the model for a combo workspace panel. It holds a WeaponWorkspaceHolder, built from saved
 * selection strings and the panel type, and a flat list of the items selected under the holder's
 * headers. UpdatePanel marks the panel customized whenever any saved selection exists, rebuilds
 * the holder, then walks each header's children to collect the selected items. Serialization
 * writes the holder's selected combos only for a customized panel, and an empty string otherwise.
 */
using System.Collections.Generic;
using System.Windows;

using D20RulesEngine;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public class PanelModelComboWorkspace : PanelDataModelBase
    {
        /// <summary>
        /// Property-update data for ComboHolder. Its getter and setter go through this object
        /// rather than the base UpdatePropertyValue that the other properties use.
        /// </summary>
        public static PropertyUpdatePropertyData ComboHolderProperty = PropertyUpdateData.GetPropertyUpdateData(typeof(PanelModelComboWorkspace), "ComboHolder");

        private ObservableList<WorkspaceSelectionItem> _selectedItems;
        private WeaponWorkspaceHolder _ComboHolder;
        private List<string> _selectionList;

        public ObservableList<WorkspaceSelectionItem > SelectedItems { get { return _selectedItems; } set { UpdatePropertyValue("SelectedItems", ref _selectedItems, value); } }
        [OwnedObject()]
        public WeaponWorkspaceHolder ComboHolder { get { return ComboHolderProperty.GetPropertyValue<WeaponWorkspaceHolder>(this, ref _ComboHolder); } set { ComboHolderProperty.UpdatePropertyValue(this, ref _ComboHolder, value); } }

        public List<string> SelectionList { get { return _selectionList; } protected set { _selectionList = value; } }        

        public PanelModelComboWorkspace(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type, List<string> selections) : base (builder, panel, type)
        {
            SelectedItems = new ObservableList<WorkspaceSelectionItem>();
            SelectionList = selections;     
            UpdatePanel();
        }

        public override void UpdatePanel()
        {   
            // This line only ever sets the flag to true. An empty SelectionList leaves
            // IsCustomized at whatever value it already had.
            if(SelectionList.Count > 0)
                IsCustomized = true;

            // The panel type is passed to the holder along with the selections, so the holder can
            // depend on which panel it serves.
            ComboHolder = new WeaponWorkspaceHolder(_parent.ParentDisplay, SelectionList, _type);

            SelectedItems.Clear();

            // Selections are nested two levels deep: headers, then their children. Only children
            // with Selected set are collected; headers themselves are not added.
            foreach (WorkspaceSelectionHeader wsh in ComboHolder.GetWorkspaceWeapons)
            {
                foreach (WorkspaceSelectionItem wsi in wsh.Children)
                {
                    if (wsi.Selected)
                    {
                        SelectedItems.Add(wsi);
                    }
                }
            }
        }

        public bool IsCustomized { get; set; }


        protected override string SerializeSpecific()
        {
            // An uncustomized panel serializes as an empty string even if its holder has items
            // selected.
            if (IsCustomized)
                return ComboHolder.GetSelectedCombos();
            else
                return string.Empty;
        }
    }
}
