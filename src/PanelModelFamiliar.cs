/*
 * Lists the stat block of every familiar choice the character has and rebuilds the list on each
 * UpdatePanel. The constructor creates the list before the first update, because UpdatePanel
 * clears it in place.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;

using D20RulesEngine;

using AlviVik.XAMLUtilities;

using RulesEngineCommon.Companion;
using RulesEngineCommon;

using System.Windows.Threading;

namespace CharTracker
{
    public class PanelModelFamiliar : PanelDataModelBase
    {
        private ObservableList<FamiliarBlock> _familiarList;
        public ObservableList<FamiliarBlock> FamiliarList
        {
            get { return _familiarList; }
            set { UpdatePropertyValue("FamiliarList", ref _familiarList, value); }
        }

        public PanelModelFamiliar(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base(builder, panel, type)
        {
            FamiliarList = new ObservableList<FamiliarBlock>();
            UpdatePanel();
        }

        public override void UpdatePanel()
        {
            D20Workspace workspace = Builder.Workspace;
            unsafe
            {
                M_D20Choice choice = null;
                FamiliarList.Clear();

                // Each call passes the previous choice to get the next one. Null starts the walk,
                // and a null result ends it.
                while (null != (choice = workspace.IterateCharChoices(choice, workspace.StockTypeFamiliar())))
                {
                    Familiar fam = new Familiar(workspace, choice, (dCompSelected)null);
                    FamiliarList.Add(fam.StatBlock);
                }
            }
        }
    }
}
