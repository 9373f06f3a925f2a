/*
 * Shows a free-text note panel whose text comes from the workspace string "NOTE_" plus the panel's
 * name. When no note is stored and the panel is the character background, it builds default text
 * from the character's background elements. Visibility is Hidden whenever text is shown and
 * Visible when the note is left empty.
 */
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using AlviVik.XAMLUtilities;
using RulesEngineCommon;
using D20RulesEngine;

namespace CharTracker
{
  public class PanelModelNotes : PanelDataModelResizable
  {
    public PanelModelNotes(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type, double height)
      : base(builder, panel, type)
    {
      // A negative height means no size was supplied, so the default is 233 for the session
      // landscape panel and 110 otherwise.
      Height = height < 0 ? ( _type == PanelTypes.NOTES_SESSION_LANDSCAPE ? 233.0 : 110.0) : height;
      UpdatePanel();
    }

    private string _note;
    public string Note
    {
      get { return _note; }
      set { UpdatePropertyValue("Note", ref _note, value); }
    }

    private System.Windows.Visibility _visibility;
    public System.Windows.Visibility Visibility
    {
      get { return _visibility; }
      set { UpdatePropertyValue("Visibility", ref _visibility, value); }
    }

    unsafe public override void UpdatePanel()
    {
      D20Workspace ws = Builder.Workspace;
      string panelName = PanelFactory.GetPanelName(_type);
      string note = ws.GetTextString("NOTE_" + panelName);
      // A stored note always takes priority over generated text.
      if (string.IsNullOrEmpty(note))
      {
        if ("Character Background" == panelName)
        {
          // add a merge of all of our background elements.
          StringBuilder mainSB = new StringBuilder();
          StringBuilder catSB = new StringBuilder();
          bool oneAdded = false;
          CharElement* ptr = null;
          while (null != (ptr = ws.IterateCharElements(ptr, ws.StockTypeBackground())))
          {
            RulesElement* relem = ws.CharToRulesElement(ptr);
            if (null != relem)
            {
              string shortDesc = ws.RulesElementField(relem, "Short Description");
              string desc = ws.RulesElementField(relem, "Common Knowledge");
              string category = ws.RulesElementCategory(relem);
              // Categorised entries show a name plus a short description, which falls back to
              // "Common Knowledge". They are collected separately and added after all
              // uncategorised entries. Uncategorised entries also include "Benefit". For example,
              // an element "A" with short description "x" and benefit "b" adds "A\nx\nb\n\n".
              if (!string.IsNullOrEmpty(category))
              {
                // category items get placed at the end.
                catSB.Append(ws.RulesElementName(relem));
                catSB.Append("\n");
                catSB.Append(string.IsNullOrEmpty(shortDesc) ? desc : shortDesc);
                catSB.Append("\n\n");
                oneAdded = true;
              }
              else
              {
                mainSB.Append(ws.RulesElementName(relem));
                mainSB.Append("\n");
                mainSB.Append(string.IsNullOrEmpty(shortDesc) ? desc : shortDesc);
                mainSB.Append("\n");
                string benefit = ws.RulesElementField(relem, "Benefit");
                if (!string.IsNullOrEmpty(benefit))
                {
                  mainSB.Append(benefit);
                  mainSB.Append("\n");
                }
                mainSB.Append("\n");
                oneAdded = true;
              }
            }
          }
          // The generated text is only assigned to Note and not stored in the workspace, so it is
          // rebuilt on every update until a note is saved.
          if (oneAdded)
          {
            mainSB.Append(catSB.ToString());
            Note = mainSB.ToString();
            Visibility = System.Windows.Visibility.Hidden;
          }
          else
          {
            Note = string.Empty;
            Visibility = System.Windows.Visibility.Visible;
          }
        }
        else
        {
          Note = string.Empty;
          Visibility = System.Windows.Visibility.Visible;
        }
      }
      else
      {
        Note = note;
        Visibility = System.Windows.Visibility.Hidden;
      }
    }
  }
}
