using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using D20RulesEngine;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    /// <summary>
    /// Holds the notes for a mobile panel model.
    /// </summary>
    public class NoteHolder
    {
        #region Member Variables
        /// <summary>
        /// The parent mobile panel.
        /// </summary>
        public PanelDataModelBase Panel;

        /// <summary>
        /// The recommended height, in number of notes.
        /// </summary>
        public double RecommendedHeight;

        /// <summary>
        /// This shared empty string marks both "no parent" and an empty note.
        /// </summary>
        static public string em = string.Empty;

        /// <summary>
        /// Maps user notes to their keys.
        /// </summary>
        public Dictionary<string, string> Notes = new Dictionary<string, string>();

        /// <summary>
        /// Maps the default notes to their keys.
        /// </summary>
        public Dictionary<string, string> Defaults = new Dictionary<string, string>();

        /// <summary>
        /// Each note key maps to Solo, Parent or Child.
        /// </summary>
        private Dictionary<string, NoteRelation> _relationType = new Dictionary<string, NoteRelation>();
        /// <summary>
        /// Each child key maps to its parent's key.
        /// </summary>
        private Dictionary<string, string> _relationKeys = new Dictionary<string, string>();

        /// <summary>
        /// The parent display.
        /// </summary>
        private CharacterSheetDisplay _parent;

        /// <summary>
        /// The parent Workspace.
        /// </summary>
        private D20Workspace _ws;

        /// <summary>
        /// The type of feature (feat, spell, etc.)
        /// </summary>
        unsafe private D20Type* _type = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        unsafe public NoteHolder(CharacterSheetDisplay parent, PanelDataModelBase panel, D20Type* type)
        {
            // With no parent display, _ws stays null and Initialize leaves every dictionary empty.
            _parent = parent;
            if (parent != null)
            {
                _ws = parent.Workspace;
            }
   
            Panel = panel;
            _type = type;

            Initialize();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a D20Workspace Key.
        /// </summary>
        /// <param name="elem">A rules element.</param>
        unsafe static public string NoteKey(D20Workspace ws, RulesElement* elem)
        {
            // A null element gives an empty key.
            if (elem != null)
            {
                return ws.RulesElementID(elem);
            }
            return string.Empty;
        }

        /// <summary>
        /// Return the name of a D20Workspace element from its key.
        /// <param name="ws">The workspace.</param>
        /// <param name="key">The key of the element.</param>
        /// </summary>
        unsafe static public string NameFromKey(D20Workspace ws, string key)
        {
            // A key that is not found gives an empty name.
            RulesElement* elem = ws.FindRulesElement(key, null);
            if (elem != null)
            {
                return ws.RulesElementName(elem);
            }
            return string.Empty;
        }
        /// <summary>
        /// Gets the short description of the element. Returns false if the character already has the class feature named by the element.
        /// </summary>
        unsafe private bool GetShortDescription(D20Workspace ws, RulesElement* elem, out string desc)
        {
            // "Short Description" is the fallback. Text before '@' in _CS_ShortDescription
            // replaces it when non-empty. Text after '@' names a class feature: "Text@X" skips the
            // element when the character has X, and a bare "@" always skips it.
            desc = ws.RulesElementField(elem, "Short Description");
            string customDesc = ws.RulesElementField(elem, "_CS_ShortDescription");
            int index = customDesc.IndexOf("@");
            if (index != -1)
            {
                string clsFeature = customDesc.Substring(index + 1);
                if (string.IsNullOrEmpty(clsFeature) || ws.FindCharElement(clsFeature, ws.StockTypeClassFeature()) != null)
                {
                    return false;
                }
                customDesc = customDesc.Substring(0, index);
            }
            if (!string.IsNullOrEmpty(customDesc))
                desc = customDesc;
            return true;
        }
        /// <summary>
        /// Pulls the data from the workspace to get all the defaults and user notes.
        /// </summary>
        unsafe public void Initialize()
        {
            // Both the workspace and the type are required; without them the existing notes stay
            // as they are.
            if (_ws == null || _type == null)
                return;
            // Everything is cleared so repeated calls rebuild from the workspace instead of adding
            // duplicate keys.
            Notes.Clear();
            Defaults.Clear();
            _relationKeys.Clear();
            _relationType.Clear();
            CharElement* currCharElement = null;
            string currName = em;
            CharElement* currParent = null;
            string parentKey = em;
            RulesElement* currRulesElement = null;
                while ((currCharElement = _ws.IterateCharElements(currCharElement, _type)) != null)
            {
                currRulesElement = _ws.CharToRulesElement(currCharElement);
                string defaultNote;
                // Only pull non-internal feats
                if (string.IsNullOrEmpty(_ws.RulesElementField(currRulesElement, "InternalOnly")) && GetShortDescription(_ws, currRulesElement, out defaultNote))
                {
                    string key = NoteKey(_ws, currRulesElement);
                    currParent = _ws.CharElementParent(currCharElement);
                    currName = _ws.RulesElementName(currCharElement);

                    parentKey = currParent == null ? em : NoteKey(_ws, _ws.CharToRulesElement(currParent));
                    // A note becomes a child only when its parent's note was already collected
                    // earlier in the iteration. Otherwise it is Solo, and the parent's entry is
                    // upgraded in place.
                    if (em != parentKey && Notes.ContainsKey(parentKey))
                    {
                        // Children are shown one level deep, so a grandchild goes under the
                        // top-level note.
                        if (_relationType[parentKey] == NoteRelation.Child)
                            parentKey = _relationKeys[parentKey];
                        // Keys must be unique per character, because Dictionary.Add throws on a
                        // repeated key.
                        _relationKeys.Add(key, parentKey);
                        _relationType.Add(key, NoteRelation.Child);
                        _relationType[parentKey] = NoteRelation.Parent;
                    }
                    else
                    {
                        _relationType.Add(key, NoteRelation.Solo);
                    }

                    // Pull the notes from the workspace
                    Defaults.Add(key, defaultNote);
                    // The stored note is looked up by key first, then by element name, then falls
                    // back to the default. "EMPTY_STRING" marks a note the user cleared on
                    // purpose.
                    string note = _ws.GetTextString("USER_NOTE_" + key);
                    if (string.IsNullOrEmpty(note))
                        note = _ws.GetTextString("USER_NOTE_" + currName);
                    if (string.IsNullOrEmpty(note))
                        note = defaultNote;
                    if ("EMPTY_STRING" == note)
                        note = em;
                    Notes.Add(key, note);
               }
            }
        }

        /// <summary>
        /// Save the current notes to the workspace.
        /// </summary>
        public void SaveNotes()
        {
            foreach (string key in Notes.Keys)
            {
                string name = "USER_NOTE_" + key;
                // An empty note is saved as "EMPTY_STRING" so that on load it is not mistaken for
                // an unset note that falls back to the default. A note equal to the default is
                // stored as unset, so a reverted note loads the default again. A note is written
                // only when it differs from the stored value.
                string currentNote = (em == Notes[key]) ? "EMPTY_STRING" : Notes[key];
                // Only keep the note if it deviates from the defaults
                if (currentNote == Defaults[key])
                    currentNote = em;
                if (_ws.GetTextString(name) != currentNote)
                {
                    _ws.SetTextString(name, currentNote);
                }
            }
        }

        /// <summary>
        /// Reverts a note to the default by name.
        /// </summary>
        /// <param name="keyName">The name of the note.</param>
        public void RevertNoteToDefault(string keyName)
        {
            if (Notes.ContainsKey(keyName))
            {
                // This only changes memory; SaveNotes must run for the workspace to change.
                Notes[keyName] = Defaults[keyName];
            }
        }

        /// <summary>
        /// Reverts ALL notes to their default values.
        /// </summary>
        public void RevertAllNotesToDefault()
        {
            foreach (string key in Notes.Keys.ToList())
            {
                RevertNoteToDefault(key);
            }
        }

        /// <summary>
        /// Builds a textblock from the strings in Notes.
        /// </summary>
        public TextBlock CreateTextBlock(bool reinitialize)
        {
            // Reinitializing reloads from the workspace and discards unsaved edits in Notes.
            if (reinitialize)
                Initialize();

            TextBlock text = new TextBlock();
            text.FontSize = 9;
            text.LineHeight = 17;
            text.Padding = new Thickness(2, 2.5, 2, 0.0);
            // Have to use Spans instead of Runs for NoteRelation
            List<Inline> spans = new List<Inline>();
            foreach (var key in Notes.Keys)
            {
                // Children are skipped at the top level and written indented by six spaces
                // directly under their parent.
                if (_relationType[key] != NoteRelation.Child)
                {
                    spans.Add(NoteFromKey(string.Empty, key));
                    if (_relationType[key] == NoteRelation.Parent)
                    {
                        foreach (var childKey in _relationKeys.Keys)
                        {
                            if (_relationKeys[childKey] == key)
                            {
                                spans.Add(NoteFromKey(new string(' ', 6), childKey));
                            }
                        }
                    }
                }
            }

            // The factory makes a new LineBreak for each gap, since one WPF inline cannot sit in
            // two places.
            text.Inlines.AddRange(ListHelpers.Alternate<Inline>(spans, () => { return new LineBreak(); }));
            return text;
        }

        Span NoteFromKey(string indent, string key)
        {
            Span span = new Span(new Run(indent + NameFromKey(_ws, key)) { FontWeight = FontWeights.Bold });
            // The name is bold, and " - note" follows only when the note is non-empty, so a
            // cleared note shows the name alone.
            if (!Notes[key].IsEmpty())
            {
                span.Inlines.Add(string.Format(" - {0}", Notes[key]));
            }

            return span;
        }


        #endregion

    }
}
