using System.Collections.Generic;
using System.Windows.Controls;

namespace CharTracker
{
	#region Interfaces
	///<summary>
	///Signal our interest in providing context menus for 'TextBlock' labels in 'PanelInformation'.  We'll be asked
	///to provide that context menu when it's time to build it.
	///</summary>
	public interface IProvideContextMenuItems
	{
		/// <summary>
		/// Implementations supply the menu items for the label whose context menu is being built.
		/// </summary>
		List<MenuItem> ProvideContextMenuItems();
	}
	#endregion //Interfaces
}
