/*
 * Lays out the character's magic items in a grid of slot rows and holds a set of usage check boxes
 * kept as workspace text strings. UpdatePanel reloads the check boxes and the milestone count,
 * then collects the qualifying loot and builds at least 25 rows: four weapon rows, nine named
 * body-slot rows, then blank rows. It fills those rows in passes. The first pass places equipped
 * weapon-type entries, the second places any remaining weapon-type entries, the third places one
 * item per body slot, and the last places the leftovers. Each row is a PanelItemModelMagicItem,
 * whose SetItemData formats the display text and reads the row's own usage flag, stored under
 * "USAGE_" plus the item name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using RulesEngineCommon;
using D20RulesEngine;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
  public class PanelModelMagicItemList : PanelDataModelBase
  {
    private ObservableList<PanelItemModelMagicItem> _magicItemList;
    [OwnedList]
    public ObservableList<PanelItemModelMagicItem> MagicItemList
    {
      get { return _magicItemList; }
      set
      {
        UpdatePropertyValue("MagicItemList", ref _magicItemList, value);
      }
    }


    /// <summary>
    /// Each usage flag is tied to the workspace key named in its attribute. UpdateCheckBoxes
    /// reloads every flag with the same literal keys, so renaming a key means changing it in both
    /// places.
    /// </summary>
    private bool _heroicUse1 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Heroic Use Box 1")]
    public bool HeroicUse1
    {
      get { return _heroicUse1; }
      set { UpdatePropertyValue("HeroicUse1", ref _heroicUse1, value); }
    }

    private bool _paragonUse1 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Paragon Use Box 1")]
    public bool ParagonUse1
    {
      get { return _paragonUse1; }
      set { UpdatePropertyValue("ParagonUse1", ref _paragonUse1, value); }
    }

    private bool _paragonUse2 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Paragon Use Box 2")]
    public bool ParagonUse2
    {
      get { return _paragonUse2; }
      set { UpdatePropertyValue("ParagonUse2", ref _paragonUse2, value); }
    }

    private bool _epicUse1 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Epic Use Box 1")]
    public bool EpicUse1
    {
      get { return _epicUse1; }
      set { UpdatePropertyValue("EpicUse1", ref _epicUse1, value); }
    }

    private bool _epicUse2 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Epic Use Box 2")]
    public bool EpicUse2
    {
      get { return _epicUse2; }
      set { UpdatePropertyValue("EpicUse2", ref _epicUse2, value); }
    }

    private bool _epicUse3 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Epic Use Box 3")]
    public bool EpicUse3
    {
      get { return _epicUse3; }
      set { UpdatePropertyValue("EpicUse3", ref _epicUse3, value); }
    }

    private bool _heroicMilestoneUse1 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Heroic Milestone Box 1")]
    public bool HeroicMilestoneUse1
    {
      get { return _heroicMilestoneUse1; }
      set { UpdatePropertyValue("HeroicMilestoneUse1", ref _heroicMilestoneUse1, value); }
    }

    private bool _heroicMilestoneUse2 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Heroic Milestone Box 2")]
    public bool HeroicMilestoneUse2
    {
      get { return _heroicMilestoneUse2; }
      set { UpdatePropertyValue("HeroicMilestoneUse2", ref _heroicMilestoneUse2, value); }
    }

    private bool _heroicMilestoneUse3 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Heroic Milestone Box 3")]
    public bool HeroicMilestoneUse3
    {
      get { return _heroicMilestoneUse3; }
      set { UpdatePropertyValue("HeroicMilestoneUse3", ref _heroicMilestoneUse3, value); }
    }

    private bool _heroicMilestoneUse4 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Heroic Milestone Box 4")]
    public bool HeroicMilestoneUse4
    {
      get { return _heroicMilestoneUse4; }
      set { UpdatePropertyValue("HeroicMilestoneUse4", ref _heroicMilestoneUse4, value); }
    }

    private bool _paragonMilestoneUse1 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Paragon Milestone Box 1")]
    public bool ParagonMilestoneUse1
    {
      get { return _paragonMilestoneUse1; }
      set { UpdatePropertyValue("ParagonMilestoneUse1", ref _paragonMilestoneUse1, value); }
    }

    private bool _paragonMilestoneUse2 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Paragon Milestone Box 2")]
    public bool ParagonMilestoneUse2
    {
      get { return _paragonMilestoneUse2; }
      set { UpdatePropertyValue("ParagonMilestoneUse2", ref _paragonMilestoneUse2, value); }
    }

    private bool _paragonMilestoneUse3 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Paragon Milestone Box 3")]
    public bool ParagonMilestoneUse3
    {
      get { return _paragonMilestoneUse3; }
      set { UpdatePropertyValue("ParagonMilestoneUse3", ref _paragonMilestoneUse3, value); }
    }

    private bool _paragonMilestoneUse4 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Paragon Milestone Box 4")]
    public bool ParagonMilestoneUse4
    {
      get { return _paragonMilestoneUse4; }
      set { UpdatePropertyValue("ParagonMilestoneUse4", ref _paragonMilestoneUse4, value); }
    }

    private bool _epicMilestoneUse1 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Epic Milestone Box 1")]
    public bool EpicMilestoneUse1
    {
      get { return _epicMilestoneUse1; }
      set { UpdatePropertyValue("EpicMilestoneUse1", ref _epicMilestoneUse1, value); }
    }

    private bool _epicMilestoneUse2 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Epic Milestone Box 2")]
    public bool EpicMilestoneUse2
    {
      get { return _epicMilestoneUse2; }
      set { UpdatePropertyValue("EpicMilestoneUse2", ref _epicMilestoneUse2, value); }
    }

    private bool _epicMilestoneUse3 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Epic Milestone Box 3")]
    public bool EpicMilestoneUse3
    {
      get { return _epicMilestoneUse3; }
      set { UpdatePropertyValue("EpicMilestoneUse3", ref _epicMilestoneUse3, value); }
    }

    private bool _epicMilestoneUse4 = false;
    [TextStringPropertyStorage(Name = "USAGE_Magic Item Epic Milestone Box 4")]
    public bool EpicMilestoneUse4
    {
      get { return _epicMilestoneUse4; }
      set { UpdatePropertyValue("EpicMilestoneUse4", ref _epicMilestoneUse4, value); }
    }

    /// <summary>
    /// The milestone count, parsed from the workspace string "CUR_Milestones" on every update.
    /// </summary>
    private int _milestones;
    public int Milestones
    {
      get { return _milestones; }
      set { UpdatePropertyValue("Milestones", ref _milestones, value); }
    }

    public PanelModelMagicItemList(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
      : base(builder, panel, type)
    {
      MagicItemList = new ObservableList<PanelItemModelMagicItem>();
      UpdatePanel();
    }

    /// <summary>
    /// Rereads every usage flag from the workspace. Assigning through the properties raises change
    /// notifications, so bound check boxes follow the stored values.
    /// </summary>
    private void UpdateCheckBoxes(D20Workspace ws)
    {
      HeroicUse1 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Heroic Use Box 1");
      ParagonUse1 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Paragon Use Box 1");
      ParagonUse2 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Paragon Use Box 2");
      EpicUse1 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Epic Use Box 1");
      EpicUse2 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Epic Use Box 2");
      EpicUse3 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Epic Use Box 3");
      HeroicMilestoneUse1 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Heroic Milestone Box 1");
      HeroicMilestoneUse2 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Heroic Milestone Box 2");
      HeroicMilestoneUse3 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Heroic Milestone Box 3");
      HeroicMilestoneUse4 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Heroic Milestone Box 4");
      ParagonMilestoneUse1 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Paragon Milestone Box 1");
      ParagonMilestoneUse2 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Paragon Milestone Box 2");
      ParagonMilestoneUse3 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Paragon Milestone Box 3");
      ParagonMilestoneUse4 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Paragon Milestone Box 4");
      EpicMilestoneUse1 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Epic Milestone Box 1");
      EpicMilestoneUse2 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Epic Milestone Box 2");
      EpicMilestoneUse3 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Epic Milestone Box 3");
      EpicMilestoneUse4 = BasicUtils.GetWorkspaceStringAsBool(ws, "USAGE_Magic Item Epic Milestone Box 4");
    }

    public override void UpdatePanel()
    {
      unsafe
      {
        D20Workspace ws = Builder.Workspace;
        UpdateCheckBoxes(ws);
        MagicItemList.Clear();
        // The minimum number of rows. It is raised below only if it is smaller than the 4 weapon
        // rows plus the slot rows (13), so it stays 25.
        int limit = 25;
        Milestones = NumberHelpers.TryParseInt32Invariant(ws.GetTextString("CUR_Milestones"));

        // get everything
        List<CharLootHolder> loots_all = new List<CharLootHolder>();
        List<CharLootHolder> loots_done = new List<CharLootHolder>();
        CharLootHolder curLoot = null;
        {
          CharLoot* ptr = null;
          RulesElement* elem_base = null;
          RulesElement* elem_ench = null;

          while (null != (ptr = ws.IterateCharLoot(ptr)))
          {
            // Entries with a count below 1 are dropped before classification, so they never take a
            // row.
            if (ws.CharLootCount(ptr) >= 1)
            {
              elem_base = ws.CharLootBase(ptr);
              elem_ench = ws.CharLootEnchant(ptr);
              // Magic-item-typed or enchanted entries are kept, flagged as weapon-like only when
              // they are magic implements. Non-magic implements are kept and always flagged, so
              // they compete for the weapon rows.
              if (ws.RulesElement_type(elem_base) == ws.StockTypeMagicItem()
                || null != elem_ench
                )
              {
                loots_all.Add(new CharLootHolder(ptr, elem_base, elem_ench, BasicUtils.IsMagicImplement(ws, elem_base)));
              }
              else if (BasicUtils.IsNonMagicImplement(ws, elem_base))
              {
                loots_all.Add(new CharLootHolder(ptr, elem_base, elem_ench, true));
              }
            }
          }
        }
        // display 4 weapon slots always
        string[] approved_slots = { "Armor", "Arms", "Feet", "Hands", "Head", "Neck", "Ring", "Ring", "Waist" };
        // approved_slots supplies the row labels. equal_slots, at the same index, supplies the
        // "Item Slot" value that an item must match. The two differ only at index 0, where the
        // ARMOR row takes "Body" items. The repeated "Ring" entry gives two ring rows, each
        // holding one item.
        string[] equal_slots = { "Body", "Arms", "Feet", "Hands", "Head", "Neck", "Ring", "Ring", "Waist" };
        // With nine slots, 4 + 9 = 13, which is less than 25, so limit stays 25.
        limit = limit < (approved_slots.Length + 4) ? (approved_slots.Length + 4) : limit;
        // Rows 0-3 are labelled WEAPON, rows 4-12 take the uppercased slot names, and rows 13-24
        // are blank.
        for (int i = 0; i < limit; i++)
        {
          string slot;
          if (i < 4)
          {
            slot = "WEAPON";
          }
          else if (i < 4 + approved_slots.Length)
          {
            slot = approved_slots[i - 4].ToUpper();
          }
          else
          {
            slot = string.Empty;
          }
          MagicItemList.Add(new PanelItemModelMagicItem(slot));
        }
        // add equipped items
        // equipped items trump equippable items
        int nextRow = 0;
        int lootIndex = 0;
        // In this pass an entry qualifies when it is equipped and is either flagged weapon-like or
        // is an enchanted weapon. The index advances only when nothing was removed, because Remove
        // shifts the next entry into the current index.
        while (lootIndex < loots_all.Count)
        {
          bool erased = false;
          curLoot = loots_all[lootIndex];
          if (ws.CharLootEquip(curLoot.loot) > 0 )
          {
            if (ws.RulesElement_type(curLoot.elem) == ws.StockTypeWeapon() || curLoot.isWeapon)
            {
              if (null != curLoot.ench || curLoot.isWeapon)
              {
                MagicItemList[nextRow++].SetItemData(ws, curLoot);
                loots_done.Add(curLoot);
                loots_all.Remove(curLoot);
                erased = true;
                // Once nextRow passes 3, all four weapon rows are full.
                if (nextRow > 3)
                {
                  // Leaves the pass once all four weapon rows are used, so later entries wait for
                  // the following passes.
                  break;
                }
              }
            }
          }
          if (!erased)
          {
            lootIndex++;
          }
        }
        // go through for things that only take weapon slots.
        lootIndex = 0;
        // This pass applies the same weapon test without checking whether the entry is equipped,
        // and it stops once all four weapon rows are filled.
        while (nextRow < 4 && lootIndex < loots_all.Count)
        {
          bool erased = false;
          curLoot = loots_all[lootIndex];
          if (ws.RulesElement_type(curLoot.elem) == ws.StockTypeWeapon() || curLoot.isWeapon)
          {
            if (null != loots_all[lootIndex].ench || curLoot.isWeapon)
            {
              MagicItemList[nextRow++].SetItemData(ws, curLoot);
              loots_done.Add(curLoot);
              loots_all.Remove(curLoot);
              erased = true;
              if (nextRow > 3)
              {
                break;
              }
            }
          }
          if (!erased)
          {
            lootIndex++;
          }
        }
        // need to add at least four slots for weapons.
        if (nextRow < 4)
        {
          // Body slots always start at row 4, even when fewer than four weapons were placed, so
          // their labels line up with the rows built above.
          nextRow = 4;
        }
        // go through slots in order.
        for (int slotIndex = 0; slotIndex < approved_slots.Length; slotIndex++)
        {
          string slot = approved_slots[slotIndex];
          {
            bool added_equipped = false;
            CharLootHolder firstOfSlot = null;
            for (int i = 0; i < loots_all.Count; i++)
            {
              curLoot = loots_all[i];
              string item_slot = ws.RulesElementField(curLoot.elem, "Item Slot");
              // The comparison is exact, so items whose "Item Slot" is empty or is not in
              // equal_slots are left for the leftover pass.
              if (item_slot == equal_slots[slotIndex])
              {
                // we prefer an equipped item in this slot
                if (ws.CharLootEquip(curLoot.loot) > 0)
                {
                  MagicItemList[nextRow++].SetItemData(ws, curLoot);
                  loots_done.Add(curLoot);
                  // Removing from loots_all inside the for loop is safe here only because a break
                  // follows immediately.
                  loots_all.Remove(curLoot);
                  added_equipped = true;
                  break;
                }
                else if (null == firstOfSlot)
                {
                  // we'll add this to the list if we can't find equipped of this slot
                  firstOfSlot = curLoot;
                }
              }
            }
            if (!added_equipped)
            {
              // we couldn't find an equipped item of this slot. add un-equipped.
              if (null != firstOfSlot)
              {
                MagicItemList[nextRow].SetItemData(ws, firstOfSlot);
                loots_done.Add(firstOfSlot);
                loots_all.Remove(firstOfSlot);
              }
              nextRow++;
            }
          }
        }
        // shove the rest into remaining slots.
        while (loots_all.Count > 0)
        {
          curLoot = loots_all[0];
          MagicItemList[nextRow++].SetItemData(ws, curLoot);
          if (nextRow >= limit)
          {
            MagicItemList.Add(new PanelItemModelMagicItem(string.Empty));
          }
          loots_done.Add(curLoot);
          loots_all.Remove(curLoot);
        }
        // make sure the limit is at least 25
        if (nextRow < limit)
        {
          // Whatever was used, at least 25 rows are kept.
          nextRow = limit;
        }
        // remove empty space as needed
        while (MagicItemList.Count > nextRow)
        {
          MagicItemList.RemoveAt(MagicItemList.Count - 1);
        }
      }
    }
  }

  /// <summary>
  /// One row of the magic item grid. A row built with only a slot label stays empty until
  /// SetItemData gives it an item.
  /// </summary>
  public class PanelItemModelMagicItem : NotifyPropertyChangedBase, IOwnedObject
  {
    public object Owner { get; set; }

    unsafe private CharLoot* _charLoot;
    unsafe public CharLoot* CharLoot
    {
      get { return _charLoot; }
      protected set { _charLoot = value; }
    }

    /// <summary>
    /// The loot name, which also forms the usage key "USAGE_" + ItemName.
    /// </summary>
    private string _itemName;
    public string ItemName
    {
      get { return _itemName; }
      protected set { _itemName = value; }
    }

    private string _slotName;
    public string SlotName
    {
      get { return _slotName; }
      set { UpdatePropertyValue("SlotName", ref _slotName, value); }
    }

    private string _displayName;
    public string DisplayName
    {
      get { return _displayName; }
      set { UpdatePropertyValue("DisplayName", ref _displayName, value); }
    }

    private bool _isUsed;
    public bool IsUsed
    {
      get { return _isUsed; }
      set
      {
        // Writes the value as lowercase "true" or "false" before raising the change. Workspace and
        // ItemName must already be set, as SetItemData ensures, so this setter should not be used
        // on an empty row.
        Workspace.SetTextString("USAGE_" + ItemName, Convert.ToString(value).ToLower());
        UpdatePropertyValue("IsUsed", ref _isUsed, value);
      }
    }

    public PanelItemModelMagicItem(string slot)
    {
      SlotName = slot;
    }
    public PanelItemModelMagicItem(string slot, D20Workspace ws, CharLootHolder curLoot)
    {
      SlotName = slot;
      SetItemData(ws, curLoot);
    }
    public D20Workspace Workspace { get; set; }
    /// <summary>
    /// Formats the row from one loot entry and loads its usage flag. The slot name is appended for
    /// weapon-like entries, and for items in blank rows whose slot is known. For example, a ring
    /// placed in a blank row displays as "Name (Ring)", then the count text, then " (E)" if
    /// equipped.
    /// </summary>
    unsafe public void SetItemData(D20Workspace ws, CharLootHolder curLoot)
    {
      Workspace = ws;
      string name = ws.CharLootName(curLoot.loot);
      string item_slot = ws.RulesElementField(curLoot.elem, "Item Slot");
      string eq;
      if (ws.CharLootEquip(curLoot.loot) > 0 )
      {
        eq = " (E)";
      }
      else
      {
        eq = string.Empty;
      }
      string slot_suffix = curLoot.isWeapon
        || (string.IsNullOrEmpty(SlotName) && !string.IsNullOrEmpty(item_slot )) ? (" (" + item_slot + ")") : string.Empty;
      string display = name + slot_suffix + curLoot.GetCountStr(ws) + eq;
      string usename = "USAGE_" + name;

      // ItemName and Workspace must be set before IsUsed, because its setter writes the flag back
      // under the usage key.
      ItemName = name;
      DisplayName = display;
      IsUsed = BasicUtils.GetWorkspaceStringAsBool(ws, usename);
    }
  }
}
