/*
 * Lists the character's loot for one panel category, other equipment or rituals, inside a
 * resizable panel. The constructor folds each landscape panel type onto its base type and picks a
 * default height. UpdatePanel then rebuilds the list from the workspace. It sorts each loot entry
 * into a category and keeps only the entries whose category matches the base type.
 */
using System.Xml.Serialization;
using RulesEngineCommon;
using D20RulesEngine;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
  public class PanelModelLootList : PanelDataModelResizable
  {
    
    private ObservableList<PanelItemModelLoot> _lootList;
    [OwnedList]
    public ObservableList<PanelItemModelLoot> LootList
    {
      get { return _lootList; }
      set
      {
        UpdatePropertyValue("LootList", ref _lootList, value);
      }
    }

    /// <summary>
    /// The category that loot must fall into to be listed here. Landscape variants map to their
    /// base type, so both orientations show the same items.
    /// </summary>
    private PanelTypes baseType;
    private bool isLandscape = false;

    public PanelModelLootList(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type, double height)
      : base(builder, panel, type)
    {
      LootList = new ObservableList<PanelItemModelLoot>();
      baseType = _type;
      if( PanelTypes.OTHER_EQUIPMENT_LANDSCAPE == _type )
      {
        baseType = PanelTypes.OTHER_EQUIPMENT;
        isLandscape = true;
      }
      if( PanelTypes.RITUALS_LANDSCAPE == _type )
      {
        baseType = PanelTypes.RITUALS;
        isLandscape = true;
      }
      // A negative height means no size was supplied, so the default is 187 for landscape and 221
      // otherwise.
      Height = height < 0 ? isLandscape ? 187.0 : 221.0 : height;
      UpdatePanel();
    }

    public override void UpdatePanel()
    {
      unsafe
      {
        D20Workspace ws = Builder.Workspace;
        LootList.Clear();
        CharLoot* ptr = null;
        RulesElement* elem_base = null;
        RulesElement* elem_ench = null;

        // Passing null starts the iteration, and each call returns the entry after the one given
        // until it returns null.
        while (null != (ptr = ws.IterateCharLoot(ptr)))
        {
          elem_base = ws.CharLootBase(ptr);
          elem_ench = ws.CharLootEnchant(ptr);
          PanelTypes panel_type = PanelTypes.OTHER_EQUIPMENT;
          // These tests run first, so any magic item, any enchanted entry and any non-magic
          // implement goes to the magic items panel and never appears in this list, even if it is
          // also a ritual.
          if (ws.RulesElement_type(elem_base) == ws.StockTypeMagicItem()
            || null != elem_ench
            || BasicUtils.IsNonMagicImplement(ws, elem_base)
            )
          {
            panel_type = PanelTypes.MAGIC_ITEMS_PANEL;
          }
          else if( ws.RulesElement_type( elem_base ) == ws.StockTypeRitual() )
          {
            panel_type = PanelTypes.RITUALS;
          }
          if (panel_type == baseType )
          {
            string name = ws.CharLootName(ptr);
            string eq = ws.CharLootEquip(ptr) > 0 ? " (E)" : string.Empty;
            string countstr = ws.RulesElementField(elem_base, "Count");
            // A positive "Count" field multiplies the loot count. For example, Count "20" with 2
            // owned gives 40. A missing or non-positive field uses the loot count alone.
            int countEachElem = countstr != null ? NumberHelpers.TryParseInt(countstr) : 0;
            int count = countEachElem > 0 ? (ws.CharLootCount(ptr) * countEachElem) : (ws.CharLootCount(ptr));
            if (count >= 1)
            {
              // A count of 1 adds no suffix. Three equipped items display as "Name (3) (E)".
              string disp = 1 != count ? (" (" + count.ToString() + ")") : string.Empty;
              LootList.Add(new PanelItemModelLoot(name + disp + eq));
            }
          }
        }
      }
    }
  }

  public class PanelItemModelLoot : RulesEnginePropertyWrapperBase, IOwnedObject
  {
    private string _name;
    public string Name
    {
      get { return _name; }
      set { UpdatePropertyValue("Name", ref _name, value); }
    }

    public PanelItemModelLoot(string name)
    {
      Name = name;
    }
  }
}
