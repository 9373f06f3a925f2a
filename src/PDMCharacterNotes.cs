/*
 * Shows the workspace's character notes in a resizable panel, keeping only the notes whose Section
 * equals this panel's name. Each note is wrapped in a view object that can render itself as a
 * wrapped text block with a bold name. UpdatePanel refills an observable collection, and the panel
 * exposes a filtered collection view over that collection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

using System.Windows;
using System.Windows.Data;
using System.Printing;
using System.Windows.Documents;
using System.Windows.Controls;

using D20RulesEngine;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public class CharacterNoteView
    {
        private CharacterNote _note;
        public CharacterNote Note
        {
            get { return _note; }
        }

        /// <summary>
        /// A new TextBlock is built on every read, so each caller gets its own element; a WPF
        /// element can have only one parent.
        /// </summary>
        public TextBlock AsTextBlock
        {
            get
            {
                return new TextBlock()
                {
                    TextWrapping = TextWrapping.Wrap, 
                    FontSize = 9, 
                    LineHeight = 18, 
                    Inlines =
                    {
                        new Bold(new Run(Note.Name)),
                        new Run(" - "),
                        new Run(Note.Text)
                    }
                };
            }
        }

        public CharacterNoteView(CharacterNote note)
        {
            _note = note;
        }
    }

    public class PanelModelCharacterNotes : PanelDataModelResizable
    {
        private ICollectionView _lcv;
        public ICollectionView Notes { get { return _lcv; } }

        private string _section;

        /// <summary>
        /// This is the collection view's filter. It hides items that are not note views and notes
        /// from any other section.
        /// </summary>
        public bool FilterBySection(object i)
        {
            CharacterNoteView note = i as CharacterNoteView;

            if (note == null 
                || note.Note.Section != _section) return false;

            return true;
        }

        private ObservableCollection<CharacterNoteView> viewnotes = new ObservableCollection<CharacterNoteView>();

        public override void UpdatePanel()
        {
            // The same collection is cleared and refilled rather than replaced, so the view
            // created in the constructor keeps tracking current data.
            viewnotes.Clear();
            foreach (CharacterNote n in Builder.Workspace.characterNotes)
	        {
		        viewnotes.Add(new CharacterNoteView(n));
	        }        
        }

        public PanelModelCharacterNotes(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type, double height)
            : base(builder, panel, type)
        {
            // Notes load before the view exists. Filtering starts only when Filter is assigned
            // below, and by then _section holds the panel name.
            UpdatePanel();

            _section = PanelFactory.GetPanelName(type);

            _lcv = new ListCollectionView(viewnotes);
            _lcv.Filter = FilterBySection;

            // Any negative height selects the default of 306.
            Height = (height < 0) ? 306 : height;
        }
    }
}
