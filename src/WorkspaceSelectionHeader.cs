/*
 * Header node for the workspace selection tree, holding a name, an expanded flag and a collection
 * of child items.
 */
using System.Collections.ObjectModel;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public class WorkspaceSelectionHeader : NotifyPropertyChangedBase
    {
        private string _itemName;

        private bool _isExpanded;

        public string ItemName
        {
            get { return _itemName; }
            // Unlike IsExpanded, ItemName raises no change notification.
            protected set { _itemName = value; }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { this.UpdatePropertyValue("IsExpanded", ref _isExpanded, value); }
        }

        public ObservableCollection<WorkspaceSelectionItem> Children { get; set; }

        public WorkspaceSelectionHeader(string n)
        {
            ItemName = n;
            // Headers start expanded, with an empty child list.
            IsExpanded = true;
            Children = new ObservableCollection<WorkspaceSelectionItem>();
        }
    }
}
