/*
 * Shows one character as a WPF sheet made of PageLayout pages placed in PageGrid, with a list of
 * power cards dealt onto power-card pages; both are built from the D20Workspace that holds the
 * character. The layout and display flags go into a separator-delimited string and the cards into
 * XML, and SaveLayoutData stores both as workspace text strings unless layoutSaveDisable is set
 * while a layout is being rebuilt. The constructor runs SetupLayout, which uses a configured
 * default layout, the saved layout or a built-in portrait layout, then rebuilds the card list and
 * updates the pages. After that, most toggles change a flag or a card's visibility, re-deal or
 * re-place the pages, and save. Tagged text boxes and check boxes write current-play values and
 * stat edits into the workspace and push them to the builder through UpdateWorkspace, while mouse
 * handlers resize text panels and pan or zoom portrait images.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using D20RulesEngine;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public partial class CharacterSheetDisplay : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        #region Constants, delegates and events

        /// <summary>
        /// Four journal entries fill one journal page. UpdateJournalPages divides the filtered
        /// entry count by this and rounds up, so 9 entries need 3 pages, and page i shows entries
        /// i*4 through i*4+3.
        /// </summary>
        private const int JournalEntriesPerPage = 4;

        /// <summary>
        /// The four separators nest in the string SerializeLayout writes: '&amp;' between pages,
        /// '|' between general settings and between a page's columns, '/' between page properties
        /// and between panel names in one column, and '=' between a key and its value, as in
        /// "ZoomLevel=100|PersonalizedData=True&amp;BaseStyle=CustomPortrait/LayoutStyle=Portrait|PanelA/PanelB|PanelC".
        /// </summary>
        public const char separatorPage = '&';
        public const char separatorColumn = '|';
        public const char separatorPanel = '/';
        public const char separatorProp = '=';

        /// <summary>
        /// Backs DisplayName so the sheet title can be bound. UpdateDisplayName fills it from the
        /// workspace "Name" text, and CharacterInfo name changes rerun that.
        /// </summary>
        public static readonly DependencyProperty DisplayNameProperty =
            DependencyProperty.Register("DisplayName", typeof(string), typeof(CharacterSheetDisplay),
            new UIPropertyMetadata(null));

        /// <summary>
        /// Raised through OnPropertyChanged; in this class only MobilePanelColumnsResizable reports
        /// changes this way.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Member Variables - General Data

        /// <summary>
        /// Supplies the Builder that PanelFactory uses when AddNewPanel creates panels, and is also
        /// the DataContext.
        /// </summary>
        private CharacterBuilderData _charBuilderData;
        /// <summary>
        /// Holds all character data the sheet reads and writes: page content, card sources, the
        /// stored layout and card strings, and every CUR_ and USAGE_ value.
        /// </summary>
        private D20Workspace _workspace;
        /// <summary>
        /// Parent window used for menu states, the overflow query, number parsing, window-wide
        /// mouse events during drags, and pushing changes to the builder.
        /// </summary>
        private CharTrackerWindow _parent;

        // Local (non-serialized) variables
        private bool _mobilePanelsLocked = true;
        /// <summary>
        /// Always set to the inverse of the lock by the MobilePanelsLocked setter, never on its own
        /// in this class.
        /// </summary>
        private bool _mobilePanelColumnsResizable;
        /// <summary>
        /// Zoom percentage, kept within 25..400 by SetZoomLevel. Each PageLayout receives it when
        /// constructed, so DeserializeLayout must set it before rebuilding pages.
        /// </summary>
        private int _zoomLevel = 100;
        /// <summary>
        /// Set by edits and rests, cleared when SetupLayout finishes; it is only read through
        /// IsDirty.
        /// </summary>
        private bool _isDirty;

        // Serialized Variables
        private List<PageLayout> _pageLayouts = new List<PageLayout>();
        /// <summary>
        /// Vertical stacks pages in grid rows, Horizontal in grid columns; PlacePages reads it
        /// through CurrentOrientationStyle.
        /// </summary>
        private CharacterSheet.OrientationStyle _currentOrientation = CharacterSheet.OrientationStyle.Vertical;
        /// <summary>
        /// Layout style for pages added later. A Landscape value makes PlacePanel's overflow pages
        /// CustomLandscape, any other value CustomPortrait.
        /// </summary>
        private CharacterSheet.LayoutStyle _newPageLayoutAffinity = CharacterSheet.LayoutStyle.Portrait;
        /// <summary>
        /// Layout style used when UpdatePowerCardPages creates card pages. TogglePowerCardLayout
        /// flips it and throws away the existing card pages so they are recreated in the new style.
        /// </summary>
        private CharacterSheet.LayoutStyle _newPowerLayoutAffinity = CharacterSheet.LayoutStyle.Portrait;
        /// <summary>
        /// These display flags are written by SerializeLayout and read by DeserializeLayout; a flag
        /// whose key is missing from a stored string keeps the value it already had.
        /// </summary>
        private bool _showJournalPages;
        private bool _showNotesPage;
        private bool _showPowerCardPages = true;
        private bool _showBasicAttackPowerCards;
        private bool _showBlankPowerCardPage;
        /// <summary>
        /// Read by the cards when they render; toggling it only re-deals and redraws the card
        /// pages.
        /// </summary>
        protected bool _personalizedData = true;   // Only used by Power Cards (but involves whole thing)
        /// <summary>
        /// Governs the four special cards (character summary, skills, action point, second wind).
        /// They stay in the card list when hidden and only change visibility.
        /// </summary>
        protected bool _showOptionalCards = true;
        /// <summary>
        /// While off, normal item and weapon cards are hidden even when the workspace says to show
        /// that loot's card.
        /// </summary>
        protected bool _showNormalItemCards;
        /// <summary>
        /// Applied to item set cards each time UpdatePowerCardList runs, so it overrides any other
        /// visibility those cards had.
        /// </summary>
        protected bool _showItemSetInfoCards = true;
        protected bool _showAllWeaponsForCards;
        protected bool _showPageNumbers = true;
        protected bool _showFlavorText;
        protected bool _replacesAdditionalEffects = true;
        #endregion

        #region Member Variables - Weapons and Power Cards
        /// <summary>
        /// Refreshed by Update(true) and emptied by Reset; ToggleAllWeaponsForCards updates the
        /// basic attack holders that own a power card.
        /// </summary>
        public List<WeaponWorkspaceHolder> WeaponWorkspaceList = new List<WeaponWorkspaceHolder>();
        /// <summary>
        /// Each holder is updated on Update(true); ToggleAllWeaponsForCards updates only the
        /// holders that have a PowerCard.
        /// </summary>
        public List<BasicAttackHolder> BasicAttackList = new List<BasicAttackHolder>();
        /// <summary>
        /// Each note holder is reinitialized on Update(true) and the list is emptied by Reset.
        /// </summary>
        public List<NoteHolder> NoteList = new List<NoteHolder>();

        /// <summary>
        /// Ordered card list. After a fresh build the four special cards come first and the rest
        /// follow grouped by PowerCardFactory.PowerTypes order; UpdatePowerCardPages deals its
        /// visible cards onto pages in this exact order.
        /// </summary>
        private List<PowerCard> PowerCardList = new List<PowerCard>();
        /// <summary>
        /// Model whose customization or note popup is open, or null. Opening a customization popup
        /// while one is open closes the old one first, which saves its selections.
        /// </summary>
        public PanelDataModelBase curCustModel;
        /// <summary>
        /// Power card whose basic attack selection is open; HandleCustomizeClose saves it, updates
        /// it and clears it.
        /// </summary>
        public PowerCardPower curPowerCard;
        /// <summary>
        /// Becomes true once CreatePowerCardList has built the list. Until then SaveLayoutData
        /// leaves the stored card XML alone, so an empty, unbuilt list does not replace the cards
        /// saved in the workspace.
        /// </summary>
        private bool _isPowerCardListInitialized;
        #endregion

        #region Member Variables - Logging and Journal
        /// <summary>
        /// View over the workspace journal entries, filtered to adventure log entries. Its Count
        /// sets the number of journal pages and its change notifications run UpdateJournalPages.
        /// </summary>
        private System.Windows.Data.CollectionView _journalEntryView;
        #endregion

        #region Member Variables - Mouse and Resizing

        /// <summary>
        /// Pending stat edit: OpenUserEditPopup sets the stat name and difference; the original
        /// text and the text box are kept so Cancel can put the box back.
        /// </summary>
        private string _statToEdit = String.Empty;
        private int _statDiffVal;
        private bool _statQuickUpdate;
        private string _statOrigVal = String.Empty;
        private System.Windows.Controls.TextBox _statTextBox;
        /// <summary>
        /// Grid under the current resize, pan or zoom; the wrapped-text handlers and both portrait
        /// handler sets share it, and their mouse-up handlers clear it.
        /// </summary>
        private Grid _curMouseGrid;
        /// <summary>
        /// Drag start in parent-window coordinates, so movement is measured even after the pointer
        /// leaves the grid.
        /// </summary>
        private Point _startDragPoint = new Point();
        /// <summary>
        /// Grid height when a wrapped-text resize began; the new height is computed from it, not
        /// from the last move.
        /// </summary>
        private double _origSize;
        /// <summary>
        /// Portrait pan margin at the start of the drag; PortraitTranslate subtracts the movement
        /// from it.
        /// </summary>
        private Thickness _oldMargin = new Thickness(0d);
        /// <summary>
        /// View and image sizes captured by Portrait_Rescale or Portrait_MouseDown and used by
        /// PortraitTranslate to clamp panning; CSPortraitTranslate refreshes the view size itself.
        /// </summary>
        private Point _curViewSize = new Point();
        private Point _curImageSize = new Point();
        /// <summary>
        /// While true, SaveLayoutData returns at once. Reset, DeserializeLayout and
        /// UpdateJournalPages set it around rebuilds so half-built layouts are not written to the
        /// workspace.
        /// </summary>
        public bool layoutSaveDisable = false;
        /// <summary>
        /// CSPortrait taken from the grid on mouse-down or resize; CSPortraitTranslate pans this
        /// one.
        /// </summary>
        private CSPortrait portrait;
        /// <summary>
        /// Zoom bounds and step for the CSPortrait path; CSPortraitSize recomputes all three from
        /// the image and view size before each wheel step.
        /// </summary>
        private double lowerScale = 1;
        private double upperScale = 5;
        private double ScaleIncrement = 0.1;

        #endregion
        #region Constructors
        /// <summary>
        /// This constructor sets up the 'default' layout. It assumes that the layout will be set up later through
        /// a deserialization process of some sort.
        /// </summary>
        public CharacterSheetDisplay(CharTrackerWindow parent, CharacterBuilderData characterData, bool isBlank){
            // The DataContext is set before InitializeComponent, so bindings in the markup see the
            // character data as soon as they are created; OnLoaded also reads it back from here.
            DataContext = characterData;
            CharBuilderData = characterData; 
            // The workspace must be set before the journal view and SetupLayout below, which both
            // read it.
            Workspace = characterData.Workspace;

            _parent = parent;
            // Starts false so SetupLayout's built-in path treats the sheet as a normal one unless
            // isBlank switches it.
            IsBlankSheet = false;

            // Creates the markup parts, such as PageGrid and the popups, which SetupLayout and
            // PlacePages fill.
            InitializeComponent();

            // A blank sheet hides the optional cards and wants the blank card page. Both flags are
            // set before SetupLayout, so the card list built inside it already uses them.
            if (isBlank){
                IsBlankSheet = true;
                _showOptionalCards = false;
                _showBlankPowerCardPage = true;
            }

            // CreateEvents
            _journalEntryView = new System.Windows.Data.ListCollectionView(_workspace.journalEntries);
            // Only adventure log entries count toward journal pages; other journal entries are
            // filtered out.
            _journalEntryView.Filter = o => o is AdventureLogEntry;
            ((INotifyCollectionChanged)_journalEntryView).CollectionChanged += new NotifyCollectionChangedEventHandler(journalEntries_CollectionChanged);

            // If we're *not* deserializing, then the serialization function will do the following three lines.
            // But if we are deserializing then we want to proceed with layout set up people would be expecting.
            SetupLayout();
            // Refreshing the view raises a reset notification, which runs UpdateJournalPages and
            // builds the journal pages once the other pages exist.
            _journalEntryView.Refresh();

            // Loaded and Unloaded attach and detach the CharacterInfo handler, so the title
            // follows name changes only while the sheet is loaded.
            AddHandler(UnloadedEvent, new RoutedEventHandler(OnUnloaded));
            AddHandler(LoadedEvent, new RoutedEventHandler(OnLoaded));
        }

        /// <summary>
        /// Since out of no where lifetime management was done for us in the past, we now have to 
        /// explcitly do it oursleves. Because D20CharObject is unique, in that it extends 
        /// NotifyPropertyChanged itself (unlike everything else that's done this way), we have
        /// to hold onto it for a while, and thus register for events as we're loaded since having
        /// us being bound automatically does it... it's how we were tracking ourselves to that point.        /// </summary>
        private void OnLoaded(object sender, EventArgs e) {
            // CharacterInfo may be null, and then no handler is attached.
            var characterInfo = ((CharacterBuilderData) DataContext).CharacterInfo;
            if (characterInfo != null) {
                characterInfo.PropertyChanged += CharacterInfo_PropertyChanged;
            }
        }

        /// <summary>
        /// Removes the handler added in OnLoaded, so the character info holds no reference to a
        /// sheet that has been unloaded.
        /// </summary>
        private void OnUnloaded(object sender, EventArgs e) {
            var characterInfo = ((CharacterBuilderData) DataContext).CharacterInfo;
            if (characterInfo != null) {
                characterInfo.PropertyChanged -= CharacterInfo_PropertyChanged;
            }
        }

        private void CharacterInfo_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e){
            // Matches "Name" ignoring case; every other property change is ignored.
            if(String.Equals(e.PropertyName, "Name", StringComparison.InvariantCultureIgnoreCase)){
                UpdateDisplayName();
            }
        }

        #endregion

        #region Properties and Custom Events
        /// <summary>
        /// Raises PropertyChanged only when there are subscribers.
        /// </summary>
        protected void OnPropertyChanged(string name) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }

        #region Data Routing
        /// <summary>
        /// Only the constructor sets this; the setter is protected.
        /// </summary>
        public CharacterBuilderData CharBuilderData {
            get { return _charBuilderData; }
            protected set { _charBuilderData = value; }
        }

        public D20Workspace Workspace {
            get { return _workspace; }
            set { _workspace = value; }
        }

        public CharTrackerWindow ParentWindow {
            get { return _parent; }
        }

        /// <summary>
        /// Thin wrapper over DisplayNameProperty so bindings and code share one value.
        /// </summary>
        public string DisplayName {
            get { return (string)GetValue(DisplayNameProperty); }
            set { SetValue(DisplayNameProperty, value); }
        }
        #endregion
        /// <summary>
        /// Locking and column resizing are kept opposite: setting true makes columns not resizable
        /// and raises that property change.
        /// </summary>
        public bool MobilePanelsLocked {
            get { return _mobilePanelsLocked; }
            set { 
                _mobilePanelsLocked = value;
                MobilePanelColumnsResizable = !value;
            }
        }

        public bool MobilePanelColumnsResizable {
            get { return _mobilePanelColumnsResizable; }
            set {
                _mobilePanelColumnsResizable = value;
                OnPropertyChanged("MobilePanelColumnsResizable");
            }
        }

        /// <summary>
        /// True after MakeDirty until MakeClean; SetupLayout cleans it at the end.
        /// </summary>
        public bool IsDirty {
            get { return _isDirty; }
        }

        public void MakeDirty() {
            _isDirty = true;
        }

        public void MakeClean() {
            _isDirty = false;
        }

        /// <summary>
        /// This is the new "list" of Pages for this CharacterSheet, and is all that we should 
        /// now require (as opposed to the 8 distinct Canvases that we grew out of)
        /// </summary>
        public List<PageLayout> PageLayouts {
            // The list order is the display order; PlacePages numbers and places only the pages
            // that are displayed.
            get { return _pageLayouts; }
            set { _pageLayouts = value; }
        }

        /// <summary>
        /// Changed only by ChangeOrientation and DeserializeLayout.
        /// </summary>
        public CharacterSheet.OrientationStyle CurrentOrientationStyle {
            get { return _currentOrientation; }
        }

        public CharacterSheet.LayoutStyle NewPageLayoutAffinity {
            get { return _newPageLayoutAffinity; }
        }

        public CharacterSheet.LayoutStyle NewPowerLayoutAffinity {
            get { return _newPowerLayoutAffinity; }
        }

        /// <summary>
        /// Since JournalsPages are never empty (always have to have 4 entries), we track the state of
        /// the Journal pages via this boolean, and not based on whether they are empty or not (like
        /// the PowerCaurd Pages, which do track better to state based on number of cards).
        /// </summary>
        public bool ShowJournalPages {
            get { return _showJournalPages; }
            
        }

        /// <summary>
        /// Matching pages are collected first, since removing from the list inside its own foreach
        /// would throw. Pages are redrawn only when at least one was removed.
        /// </summary>
        private void RemoveNotesPages() {
            var deleteCandidates = new Stack<PageLayout>();
            foreach (var pl in PageLayouts ){
                if (CharacterSheet.PageStyle.Notes == pl.BaseStyle) {
                    deleteCandidates.Push(pl);
                }
            }
            if(deleteCandidates.Count > 0){
                foreach (PageLayout _pl in deleteCandidates) {
                    _pageLayouts.Remove(_pl);
                }
                PlacePages();
            }
        }

        private void AddNotesPage() {
            // Going through AddPage places the Notes page in front of the first power card page,
            // or at the end when there is none, and redraws.
            AddPage(CharacterSheet.PageStyle.Notes, _newPageLayoutAffinity, true);
        }

        /// <summary>
        /// Setting true adds a Notes page only if none exists, so repeated true values never
        /// duplicate it; false removes every Notes page. Both paths then save, unless saves are
        /// suppressed.
        /// </summary>
        public bool ShowNotesPage {
            get { return _showNotesPage; }
            set {
                _showNotesPage = value;
                if (_showNotesPage) {
                    var needsPage = true;
                    foreach (var pl in PageLayouts) {
                        if (CharacterSheet.PageStyle.Notes == pl.BaseStyle) {
                            needsPage = false;
                            break;
                        }
                    }
                    if (needsPage) {
                        AddNotesPage();
                    }
                }
                else {
                    RemoveNotesPages();
                }
                // A no-op while layoutSaveDisable is set, as during Reset and DeserializeLayout.
                SaveLayoutData();
            }
        }

        public bool ShowPowerCardPages {
            get { return _showPowerCardPages; }
        }

        public bool ShowBasicAttackPowerCards {
            get { return _showBasicAttackPowerCards; }
        }

        public bool ShowBlankPowerCardPage {
            get { return _showBlankPowerCardPage; }
        }

        /// <summary>
        /// Note that while we'll track this here (and save the preference), the place that actually changes
        /// is in the STANDARD ELEMENT, which means it'll carry across ANY sheet you're viewing. There 
        /// is no other way to get Power Card data (i.e. it's forced to be Personalized), which means that
        /// you can't have a completely blank Power Card. If you mix and match unpersonalied Card with
        /// personalized Cards, you'll 'fork' the attack data, which is not good etc.
        /// </summary>
        public bool PersonalizedData {
            get { return _personalizedData; }
        }

        public bool ShowOptionalCards {
            get { return _showOptionalCards; }
        }

        public bool ShowNormalItemCards {
            get { return _showNormalItemCards; }
        }

        public bool ShowItemSetInfoCards {
            get { return _showItemSetInfoCards; }
        }

        public bool ShowAllWeaponsForCards {
            get { return _showAllWeaponsForCards; }
        }

        public bool ShowPageNumbers {
            get { return _showPageNumbers; }
        }

        public bool ShowFlavorText {
            get { return _showFlavorText; }
        }

        public bool ReplacesAdditionalEffects {
            get { return _replacesAdditionalEffects; }
        }

        /// <summary>
        /// Set true by the constructor for blank sheets; SetupLayout's built-in path uses it to
        /// turn on the blank card page and hide optional cards.
        /// </summary>
        public bool IsBlankSheet { get; set; }

        #endregion

        #region Public Utility Functions and (Some Related Handlers)

        /// <summary>
        /// This function solves the frustration part of Page Layouts for use within a single character (than across 
        /// multiple builders) and is quite different from the the Constructor's SetupLayout method.
        /// </summary>
        public void Reset() {
            // Saves are suppressed while the lists are emptied and the layout rebuilt, so no
            // intermediate layout is written.
            layoutSaveDisable = true;

            // The holder and card lists are emptied before SetupLayout so they are filled again
            // from the workspace.
            WeaponWorkspaceList.Clear();
            BasicAttackList.Clear();
            NoteList.Clear();
            PowerCardList.Clear();
            SetupLayout();

            layoutSaveDisable = false;
        }

        /// <summary>
        /// A non-empty DefaultLayout setting wins when the user chose to override file layouts or
        /// when the character has no saved layout. Otherwise the saved layout is used. With
        /// neither, the built-in portrait layout and the default flags apply, a blank sheet keeping
        /// its blank card page and no optional cards.
        /// </summary>
        private void SetupLayout() {
            //Populate what we can before we deserialize
            bool userOverrideSave =
                CharTracker.Properties.Settings.Default.OverrideFileLayout;
            // OverrideFileLayout and DefaultLayout come from the application settings; a
            // DefaultLayout equal to String.Empty counts as no default.
            bool useDefaultLayaut =
                CharTracker.Properties.Settings.Default.DefaultLayout != String.Empty;
            // "LAYOUT_DATA" is the workspace text that SaveLayoutData writes with SerializeLayout.
            bool saveLayoutExists =
                _workspace.GetTextString("LAYOUT_DATA") != String.Empty;

            // should we be OVERRIDING what's in the file? Maybe.
            if ((useDefaultLayaut && (userOverrideSave || !saveLayoutExists))) {
                // Example: with a default set and OverrideFileLayout off, a character with a saved
                // layout keeps its own, and one without a saved layout gets the default.
                DeserializeLayout(CharTracker.Properties.Settings.Default.DefaultLayout);
                PlacePages();
            }
            else if (saveLayoutExists) {
                DeserializeLayout(_workspace.GetTextString("LAYOUT_DATA"));
                PlacePages();
            }
            else {
                // If we don't do this, then the display layout is ignored until it is deserialized
                InitializePageLayouts();

                // reset default values... some now are not persisted/serialized
                MobilePanelsLocked = true;

                // Through the setter this removes any Notes page and saves.
                ShowNotesPage = false;
                // The remaining flags are set straight into their fields, after
                // InitializePageLayouts has already built the pages and cards with the earlier
                // values.
                _showJournalPages = false;
                _showPowerCardPages = true;
                _showBasicAttackPowerCards = false;
                _showBlankPowerCardPage = IsBlankSheet;
                _personalizedData = true;
                _showOptionalCards = !IsBlankSheet;
                _showAllWeaponsForCards = false;
                _showPageNumbers = true;
                _showFlavorText = false;
                _replacesAdditionalEffects = true;
            }

            // The parent's menus are refreshed to show the flags just set.
            _parent.UpdateMenuStates();
            // A freshly set up layout counts as having no unsaved changes.
            MakeClean();
        }

        #region Layout Functions

        /// <summary>
        /// Builds two portrait pages, the card list and any companion or familiar panel.
        /// </summary>
        private void InitializePageLayouts() {
            ResetLayout(CharacterSheet.LayoutStyle.Portrait);
        }


        /// <summary>
        /// Only the arrangement of pages changes; their contents stay.
        /// </summary>
        public void ChangeOrientation(CharacterSheet.OrientationStyle newOrientation) {
            _currentOrientation = newOrientation;
            PlacePages();
            SaveLayoutData();
        }

        public PageLayout AddPage(CharacterSheet.PageStyle style, CharacterSheet.LayoutStyle layout, bool redraw, bool blank){
            // -1 means the new page is appended at the end.
            var positionAt = -1;

            // HACK ALERT
            // Because ShowNotesPage is our toggle, and we're trying to be secure with regards to overall
            // visibility, we need to kinda force our way into the right position. The problem is that
            // the Notes page may not exist (and that's OK) but if it DOES, then we want to make 
            // sure that it's after the last non-Power, non-Journal Page, but always before the
            // Power Card Pages.
            if (CharacterSheet.PageStyle.Journals != style) {
                // A power card page goes in front of the first Notes page; any other non-journal
                // page goes in front of the first power card page; journal pages, and pages with
                // no such page in the list, are appended. Example: with [PortraitPage1,
                // PortraitPage2, PowerCards], a Notes page is inserted at index 2.
                var target = CharacterSheet.PageStyle.PowerCards == style ? CharacterSheet.PageStyle.Notes : CharacterSheet.PageStyle.PowerCards;
                for (var i = 0; i < _pageLayouts.Count; i ++){
                    if(target == _pageLayouts[i].BaseStyle){
                        positionAt = i;
                        break;
                    }
                }
            }

            // The new page takes the current zoom level.
            var newPageLayout = new PageLayout(style, layout, _zoomLevel, this);
            // Blank pages are skipped when cards are dealt and do not count toward card capacity.
            newPageLayout.IsBlankPage = blank;
            // Card pages follow the Show Power Cards toggle from the moment they are created.
            if (CharacterSheet.PageStyle.PowerCards == style) newPageLayout.IsDisplayed = _showPowerCardPages;

            if(positionAt < 0){
                _pageLayouts.Add(newPageLayout);
            }else{
                _pageLayouts.Insert(positionAt, newPageLayout);
            }
            // With redraw false the caller places pages itself; UpdatePowerCardPages and
            // UpdateJournalPages do that once after adding several pages.
            if (redraw) {
                newPageLayout.Update();
                PlacePages();
            }

            // Saves even without redraw; suppressed while layoutSaveDisable is set.
            SaveLayoutData();
            return newPageLayout;
        }
        /// <summary>
        /// Same as the four-argument form with blank false.
        /// </summary>
        public PageLayout AddPage(CharacterSheet.PageStyle style, CharacterSheet.LayoutStyle layout, bool redraw) {
            return AddPage(style, layout, redraw, false);
        }

        /// <summary>
        /// Removes every page other than power card and journal pages when it has no panels in any
        /// column. A page whose Columns is null or empty counts as empty. Returns how many pages
        /// were removed.
        /// </summary>
        public int RemoveEmptyPages() {
            // Counts the pages removed; the total is the size of the candidate stack.
            var removedInt = 0;
            // Candidates are collected first, because removing from _pageLayouts inside its
            // foreach would throw.
            var removeablePageLayouts = new Stack<PageLayout>();

            foreach (var _pl in _pageLayouts){
                if(CharacterSheet.PageStyle.PowerCards != _pl.BaseStyle && CharacterSheet.PageStyle.Journals != _pl.BaseStyle){
                    //remove if page isn't completely empty
                    var contentCount = 0;
                    if(_pl.Columns != null && _pl.Columns.Count > 0){
                        foreach (StackPanel _sp in _pl.Columns) {
                            contentCount += _sp.Children.Count;
                        }
                    }
                    if(contentCount == 0){
                        removeablePageLayouts.Push(_pl);
                    }
                }
            }
            removedInt = removeablePageLayouts.Count;
            foreach (PageLayout _pl in removeablePageLayouts) {
                _pageLayouts.Remove(_pl);
            }
            // Redraw and save run even when no page was removed.
            PlacePages();
            SaveLayoutData();
            return removedInt;
        }

        public void RemovePage(int pageIdx) {
            // An index out of range is ignored, with no redraw and no save.
            if(pageIdx < 0 || pageIdx >= _pageLayouts.Count) {
                return;
            }

            _pageLayouts.RemoveAt(pageIdx);
            PlacePages();
            SaveLayoutData();
        }

        /// <summary>
        /// Rebuilds PageGrid from the page list on every call, so it can run after any add, remove
        /// or toggle.
        /// </summary>
        public void PlacePages() {
            // Every displayed page is stamped with the current player name.
            var playerName = _workspace.GetTextString("Player");
            PageGrid.Children.Clear();
            // Only the first three column and row definitions are kept; the pairs added for later
            // pages by the previous call are removed so they can be added again.
            while (PageGrid.ColumnDefinitions.Count > 3){
                PageGrid.ColumnDefinitions.RemoveAt(PageGrid.ColumnDefinitions.Count - 1);
            }
            while (PageGrid.RowDefinitions.Count > 3) {
                PageGrid.RowDefinitions.RemoveAt(PageGrid.RowDefinitions.Count - 1);
            }
            // Counts displayed pages only, so a hidden page takes neither a grid slot nor a page
            // number.
            int i = 0;
            foreach(var pageLayout in _pageLayouts){
                if(pageLayout.IsDisplayed){
                    // Example: with a hidden page between two displayed ones, the second displayed
                    // page still reads "Page 2".
                    pageLayout.PageNumber.Text = "Page " + (i + 1);
                    pageLayout.PlayerName.Text = playerName;
                    // The first displayed page goes to column 1, row 1, inside the three kept
                    // definitions.
                    if(i < 1){
                        Grid.SetColumn(pageLayout, 1);
                        Grid.SetRow(pageLayout, 1);
                        Panel.SetZIndex(pageLayout, 1);
                        PageGrid.Children.Add(pageLayout);
                    }else{
                        var gridLengthConverter = new GridLengthConverter();
                        ColumnDefinition colDef = null;
                        RowDefinition rowDef = null;

                        // Each later page adds a star-sized track and a 20-unit gap, then sits in
                        // the star track at i*2+1. Example: horizontal with i=1 adds columns 3 and
                        // 4 and uses 3; i=2 adds 5 and 6 and uses 5.
                        if(CharacterSheet.OrientationStyle.Horizontal == CurrentOrientationStyle){
                            colDef = new ColumnDefinition();
                            colDef.Width = (GridLength)gridLengthConverter.ConvertFromString("*");
                            PageGrid.ColumnDefinitions.Add(colDef);
                            colDef = new ColumnDefinition();
                            colDef.Width = (GridLength)gridLengthConverter.ConvertFromString("20");
                            PageGrid.ColumnDefinitions.Add(colDef);

                            Grid.SetColumn(pageLayout, i * 2 + 1);
                            Grid.SetRow(pageLayout, 1);
                            Panel.SetZIndex(pageLayout, 1);
                            PageGrid.Children.Add(pageLayout);
                        }else if(CharacterSheet.OrientationStyle.Vertical == CurrentOrientationStyle){
                            // Vertical layout adds the same pair as rows, so i=1 uses row 3 and
                            // i=2 uses row 5.
                            rowDef = new RowDefinition();
                            rowDef.Height = (GridLength)gridLengthConverter.ConvertFromString("*");
                            PageGrid.RowDefinitions.Add(rowDef);
                            rowDef = new RowDefinition();
                            rowDef.Height = (GridLength)gridLengthConverter.ConvertFromString("20");
                            PageGrid.RowDefinitions.Add(rowDef);

                            Grid.SetColumn(pageLayout, 1);
                            Grid.SetRow(pageLayout, i * 2 + 1);
                            Panel.SetZIndex(pageLayout, 1);
                            PageGrid.Children.Add(pageLayout);
                        }
                    }
                    i++;
                }
            }
        }
        #endregion
        #endregion

        #region Panel Placement
        /// <summary>
        /// Finds the column of a displayed page where a panel should go: the first empty column
        /// found wins, otherwise the column with the smallest total height. Column 0 of each page
        /// is never a target.
        /// </summary>
        public PanelPlacementInfo GetPanelPlacement(){
            var panelInfo = new PanelPlacementInfo();
            StackPanel smallestPanel = null;

            foreach (var pageLayout in _pageLayouts) {
                // Hidden pages and pages without columns take no part, including in allPagesZero.
                if (!pageLayout.IsDisplayed || pageLayout.Columns == null || pageLayout.Columns.Count < 1) continue;
                // And-ed with each examined page having zero ActualHeight, so any laid-out page
                // clears it; PlacePanel treats a set flag as overflow.
                panelInfo.allPagesZero = panelInfo.allPagesZero && 0 == pageLayout.ActualHeight;
                // Column 0's height is added to the total of each candidate column on the same
                // page.
                var runningTally = pageLayout.Columns[0].ActualHeight;
                for (var j = 1; j < pageLayout.Columns.Count; j++) {
                    var sp = pageLayout.Columns[j];
                    // An empty column is taken at once: its page and column are recorded, its
                    // total is column 0's height alone, and the outer loop stops after this page.
                    if (sp.Children.Count < 1) {
                        panelInfo.pageToAddTo = pageLayout;
                        panelInfo.spToAddTo = sp;
                        panelInfo.curShortLen = runningTally;
                        break;
                    }
                    // A column's height is the sum of its children's ActualHeight.
                    var curLen = sp.Children.Cast<FrameworkElement>().Aggregate(0.0, (current, child) => current + child.ActualHeight);

                    // Otherwise the lowest total seen so far is kept. Example: column 0 at 300
                    // with columns holding 200 and 150 gives totals 500 and 450, so 450 wins if it
                    // beats the previous best.
                    if (!(curLen + runningTally < panelInfo.curShortLen)) continue;
                    panelInfo.pageToAddTo = pageLayout;
                    smallestPanel = sp;
                    panelInfo.curShortLen = curLen + runningTally;
                }
                if (panelInfo.spToAddTo != null) {
                    break;
                }
            }

            // Without an empty column, the shortest column found is used.
            if (panelInfo.spToAddTo == null && smallestPanel != null) {
                panelInfo.spToAddTo = smallestPanel;
            }

            // Null when no displayed page has any column past the first.
            if (panelInfo.spToAddTo == null) {
                return null;
            }
            return panelInfo;
        }

        public void AddNewPanel(PanelTypes type){
            AddNewPanel(type, true);
        }

        /// <summary>
        /// Given the type supplied, we create a new panel preloaded with any default data we need to/can
        /// and place it intelligently onto the page. Note that the 'information' is stored in the optional
        /// Info param, so each type can have whatever they need, stored in the parameter(s) it needs.
        /// </summary>
        public void AddNewPanel(PanelTypes type, bool promptUser){
            // With no place to put it, no panel is created.
            var panelInfo = GetPanelPlacement();
            if(panelInfo == null) return;

            // The panel is created for the chosen page; no extra info is passed.
            var panel = PanelFactory.CreatePanelUsingPanelType(_charBuilderData.Builder, panelInfo.pageToAddTo, type, null);
            PlacePanel(panel, panelInfo, promptUser, true);

        }

        /// <summary>
        /// Re-places an existing panel without asking and without a new-panel flag. The panel must
        /// not still be a child elsewhere, since adding an element that already has a parent panel
        /// throws.
        /// </summary>
        public void MovePanel(MobilePanel panel){
            var panelInfo = GetPanelPlacement();
            if (panelInfo == null) return;
            PlacePanel(panel, panelInfo, false, false);
        }

        public void PlacePanel(MobilePanel panel, PanelPlacementInfo ppi, bool promptUser, bool isNew){
            if (ppi == null) return;
            // Updated first so its content is current when it is measured.
            panel.Update();
            ppi.spToAddTo.Children.Add(panel);
            // Forces layout now, so panel.ActualHeight below is the real measured height rather
            // than zero.
            ppi.spToAddTo.UpdateLayout();

            // The panel was added and laid out first so that its real ActualHeight can be measured
            // here. If the panel overflows the content area, it is moved to column 1 of a new
            // empty page, as Add Page makes one. This happens without asking when promptUser is
            // false, or after the user agrees.
            if (ppi.allPagesZero || ppi.curShortLen + panel.ActualHeight > ppi.pageToAddTo.ContentGrid.ActualHeight){
                // Example: a best column total of 600 plus a 250-high panel is 850, more than an
                // 800-high content area, so the user is asked; Cancel leaves the panel where it
                // was added.
                if (!promptUser || _parent.ShowQuery("Place Panel Warning", "The new panel you've added does not fit cleanly into the existing pages. Click Okay to have a new page added and place the new panel on it or Cancel to prevent creating a new page but add the new panel to existing pages.")){
                    var page = _newPageLayoutAffinity == CharacterSheet.LayoutStyle.Landscape
                                   ? CharacterSheet.PageStyle.CustomLandscape
                                   : CharacterSheet.PageStyle.CustomPortrait;
                    // AddPage redraws and saves the new page; it is then updated so its columns
                    // are ready to take the panel.
                    var newPageLayout = AddPage(page, _newPageLayoutAffinity, true);
                    newPageLayout.Update();
                    panel.ParentPage = newPageLayout;
                    // The panel leaves its first column before joining the new page, since an
                    // element can have only one parent.
                    ppi.spToAddTo.Children.Remove(panel);
                    newPageLayout.Columns[1].Children.Add(panel);
                    panel.Update();
                }
            }
            SaveLayoutData();
        }
        #endregion
        #region Add/Remove Panels
        public void DebugLine(string msg) {
        }

        /// <summary>
        /// With resetLists, holders are refreshed and the card list is reconciled with the
        /// workspace before the pages are redrawn; without it only the pages and title are redrawn.
        /// </summary>
        public void Update(bool resetLists){
            if (resetLists) {
                foreach (BasicAttackHolder a in BasicAttackList) {
                    a.Update();
                }
                foreach (WeaponWorkspaceHolder wsHolder in WeaponWorkspaceList) {
                    wsHolder.Update();
                }
                foreach (var _nh in NoteList){
                    _nh.Initialize();
                }

                UpdatePowerCardList();
            }

            // Order: character pages, then card pages (which may add or remove card pages), then
            // journal pages, then the title.
            UpdateCharSheetPages();
            UpdatePowerCardPages();
            UpdateJournalPages();
            UpdateDisplayName();
        }

        /// <summary>
        /// A null or empty "Name" shows as "Unnamed Character".
        /// </summary>
        private void UpdateDisplayName() {
            var sVal = _workspace.GetTextString("Name");
            if (sVal == null || string.Empty == sVal){
                DisplayName = "Unnamed Character";
            }else{
                DisplayName = sVal;
            }

        }
        public void Update() {
            Update(true);
        }

        public void UpdateCharSheetPages() {
            var i = 1;
            foreach (var pl in _pageLayouts) {
                DebugLine("      START CharSheet PAGE ( " + i + " ) Update");
                // Power card pages are skipped here because UpdatePowerCardPages deals and updates
                // them; hidden pages are not updated.
                if (pl.IsDisplayed && CharacterSheet.PageStyle.PowerCards != pl.BaseStyle) {
                    pl.Update();
                }
                DebugLine("      END CharSheet PAGE ( " + i + " ) Update");
                i++;
            }
        }
        #endregion

        #region Add/Remove Pages
        #region Cards
        /// <summary>
        /// These lookups take workspace pointers. A card counts as present only when a card with
        /// the same internal ID is already in PowerCardList.
        /// </summary>
        private unsafe bool CharElemHasPowerCard(CharElement* charElem) {
            return !String.IsNullOrEmpty(GetCharElemPowerCardId(charElem));
        }

        private unsafe string GetCharElemPowerCardId(CharElement* charElem){
            // A null element has no ID, and so no card.
            if (charElem == null) return string.Empty;
            var ruleElem = _workspace.CharToRulesElement(charElem);
            return GetRulesElemPowerCardId(ruleElem);
        }

        private unsafe bool RulesElemHasPowerCard(RulesElement* rulesElem) {
            return !String.IsNullOrEmpty(GetRulesElemPowerCardId(rulesElem));
        }

        private unsafe string GetRulesElemPowerCardId(RulesElement* rulesElem) {
            if (rulesElem == null) return string.Empty;
            
            // Custom rules elements are keyed "_CUSTOM_" plus their name, all others by their
            // rules element ID.
            var internalId =
                _workspace.RulesElementCustom(rulesElem)
                    ? "_CUSTOM_" + _workspace.RulesElementName(rulesElem)
                    : _workspace.RulesElementID(rulesElem);

            // Returns the ID only when a card already uses it, and empty otherwise.
            foreach (var pc in PowerCardList) {
                if (pc.InternalId == internalId) {
                    return internalId;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Same key as GetRulesElemPowerCardId, but returns the card itself.
        /// </summary>
        private unsafe PowerCard GetRulesElemPowerCard(RulesElement* rulesElem) {
            if (rulesElem == null) return null;

            var internalId =
                _workspace.RulesElementCustom(rulesElem)
                    ? "_CUSTOM_" + _workspace.RulesElementName(rulesElem)
                    : _workspace.RulesElementID(rulesElem);

            foreach (var pc in PowerCardList) {
                if (pc.InternalId == internalId) {
                    return pc;
                }
            }
            return null;
        }

        private unsafe bool CharLootHasPowerCard(CharLoot* loot) {
            return !String.IsNullOrEmpty(GetCharLootPowerCardId(loot));
        }

        private unsafe string GetCharLootPowerCardId(CharLoot* loot) {
            var powerCard = GetCharLootPowerCard(loot);
            if( powerCard == null ) return string.Empty;
            return powerCard.InternalId;
        }
        private unsafe PowerCard GetCharLootPowerCard(CharLoot* loot) {
            // if there's nothing, then don't offer nuthing
            if (loot == null) return null;
            // The loot's base element decides how it is keyed.
            var charLootBase = _workspace.CharLootBase(loot);

            var internalId = String.Empty;
            if(_workspace.RulesElementCustom(charLootBase)){
                internalId = "_CUSTOM_" + _workspace.RulesElementName(charLootBase);
            }else{
                var charLootEnchant = _workspace.CharLootEnchant(loot);
                // Non-custom loot is keyed by the base element's ID followed by the enchantment's
                // ID when there is one; a null base gives an empty key. Example: base ID "A" with
                // enchantment ID "B" gives "AB".
                internalId = charLootBase == null ? String.Empty : charLootEnchant == null ? _workspace.RulesElementID(charLootBase) : (_workspace.RulesElementID(charLootBase) + _workspace.RulesElementID(charLootEnchant));
            }
            foreach (var pc in PowerCardList) {
                if (pc.InternalId == internalId) {
                    return pc;
                }
            }
            return null;
        }
        /// <summary>
        /// This function looks at the not-actually-in-workspace entity that's a part of the StandardPowerCards, and
        /// is used even sans workspace sessions.
        /// </summary>
        private bool SpecialHasPowerCard(string type) {
            // Special cards use their name, such as "SkillsCard", as their internal ID.
            return !( null == GetSpecialPowerCard(type));
        }

        private PowerCard GetSpecialPowerCard(string type) {
            foreach (var pc in PowerCardList) {
                if( pc.InternalId == type ) {
                    return pc;
                }
            } 
            return null;
        }
        #endregion

        public void ToggleJournalPages() {
            // Applied to every existing journal page; pages created later take ShowJournalPages in
            // UpdateJournalPages.
            _showJournalPages = !_showJournalPages;
            foreach (var pl in PageLayouts) {
                if (CharacterSheet.PageStyle.Journals == pl.BaseStyle) {
                    pl.IsDisplayed = ShowJournalPages;
                }
            }
            PlacePages();
            SaveLayoutData();
        }

        public void ToggleNotesPage() {
            // Goes through the ShowNotesPage setter, which adds or removes the Notes page.
            ShowNotesPage = !ShowNotesPage;
            SaveLayoutData();
        }
        public void ToggleFlavorText() {
            // Flavor text only changes how cards render, so the pages are re-dealt and redrawn
            // without rebuilding the card list.
            _showFlavorText = !_showFlavorText;
            UpdatePowerCardPages();
            SaveLayoutData();
        }
        public void HideFlavorText() {
            _showFlavorText = false;
            UpdatePowerCardPages();
            SaveLayoutData();
        }
        public void FT_ReplacesEffects() {
            // FT_ReplacesEffects and FT_InBody both turn flavor text on and differ only in
            // _replacesAdditionalEffects.
            _replacesAdditionalEffects = true;
            _showFlavorText = true;
            UpdatePowerCardPages();
            SaveLayoutData();
        }
        public void FT_InBody() {
            _replacesAdditionalEffects = false;
            _showFlavorText = true;
            UpdatePowerCardPages();
            SaveLayoutData();
        }

        #region Power Card Stuffs
        public void CreatePowerCardList(){
            // Without workspace rights nothing is built and the initialized flag stays as it was.
            if (!_workspace.HasRights()) return;

            // If there's nothing to deserialize, then we are dealing with a fresh-from-standard sheet, and 
            // we need to do a hard reset on our data (not incremental updates like we do now).
            var layoutPowerCard = _workspace.GetTextString("LAYOUT_DATAPowerCard");
            // Card XML saved by SaveLayoutData is restored first, so each card keeps the identity
            // and settings it had; malformed text throws from XElement.Parse.
            if (!String.IsNullOrEmpty(layoutPowerCard)){
                var xmlDoc = XElement.Parse(layoutPowerCard);
                // Any root other than "PowerCards" falls back to a fresh build.
                if("PowerCards" == xmlDoc.Name.ToString()){
                    PowerCardList.Clear();
                    foreach (var pcXml in xmlDoc.Elements()) {
                        // Cards the factory cannot rebuild come back null and are dropped.
                        var pc = PowerCardFactory.GenerateFromXElement(this, pcXml);
                        if(pc != null ){
                            PowerCardList.Add(pc);
                        }
                    }
                }else{
                    BuildPowerCardsFromScratch();
                }
            }else{
                BuildPowerCardsFromScratch();
            }
            // After restoring or building, the list is reconciled with the current workspace: new
            // sources get cards and cards whose source is gone are removed.
            _isPowerCardListInitialized = true;
            UpdatePowerCardList();
        }

        private unsafe void SetCardVisibility(PowerCard pc, CharLoot* loot) {
            // Loot cards start from the workspace's show flag for that loot; normal item and
            // weapon cards are hidden while ShowNormalItemCards is off, whatever that flag says.
            var visibility = _workspace.CharLootShowPowerCard(loot) ? Visibility.Visible : Visibility.Hidden;
            if (pc is PowerCardNormalItem || pc is PowerCardNormalWeapon) {
                if (!ShowNormalItemCards)
                    visibility = Visibility.Hidden;
            }
            pc.Visibility = visibility;
        }

        public void RestoreHiddenCards() {
            // Every card is shown again, basic attack and optional cards included, then the list
            // is reconciled and the pages re-dealt.
            foreach (var pc in PowerCardList) {
                pc.Show();
            }
            UpdatePowerCardList();
            UpdatePowerCardPages();

            SaveLayoutData();
        }

        public void ResetPowerCardWeapons() {
            foreach (var pc in PowerCardList) {
                // Each card goes back to its default weapons before the pages are re-dealt.
                pc.SetWeaponsToDefault();
            }
            UpdatePowerCardList();
            UpdatePowerCardPages();
            SaveLayoutData();
        }

        private void AddCard(Queue<PowerCard>[] stackCards, PowerCard pc) {
            if(null == pc) return;

            // Cards whose Type is not in PowerTypes are dropped. One queue per type index keeps
            // the build grouped in PowerTypes order and, within a type, in the order cards were
            // found.
            int order = 0;
            order = PowerCardFactory.PowerTypes.IndexOf(pc.Type);
            if(order < 0 || order > PowerCardFactory.PowerTypes.Count - 1) {
                return;
            }
			// Basic attack cards are still queued but hidden while basic attack cards are off.
			if(!_showBasicAttackPowerCards && pc.IsBasicAttack){
				pc.Visibility = Visibility.Hidden;
			}
            stackCards[order].Enqueue(pc);
        }

        private unsafe void BuildPowerCardsFromScratch() {
            // One queue per entry in PowerTypes, in the same order.
            var cardStack = new Queue<PowerCard>[PowerCardFactory.PowerTypes.Count];
            for (int i = 0; i < PowerCardFactory.PowerTypes.Count; i++) {
                cardStack[i] = new Queue<PowerCard>();
            }
            CharElement* charElem = null;
            RulesElement* rulesElem = null;
            CharLoot* charLoot = null;
            // The list is emptied here and refilled at the end, special cards first.
            PowerCardList.Clear();

            // No one else seems to follow the base -> augment paradigm when they find something like this, but if
            // it's "Augmentable" then we should use the CharPowerAugment functions, and NOT just use the Base
            // power.
            while (null != (charElem = _workspace.IterateCharElements(charElem, _workspace.StockTypePower()))) {
                // Spellbook elements are skipped here and handled by the next loop.
                if (!_workspace.IsSpellbook(charElem)) {
                    rulesElem = _workspace.CharToRulesElement(charElem);
                    if (null != rulesElem) {
                        if (_workspace.IsAugmentablePower(rulesElem)) {
                            // An augmentable power gives one card per augment version, so three
                            // versions give three cards.
                            var numVersions = _workspace.CharPowerAugmentCount(rulesElem);
                            for (uint u = 0; u < numVersions; u++) {
                                var pc = PowerCardFactory.GenerateFromRulesElementPower(this,
                                                                                        _workspace.
                                                                                            CharAugmentPowerVersion(
                                                                                                rulesElem, u));
                                AddCard(cardStack, pc);
                            }
                        }
                        else {
                            var pc = PowerCardFactory.GenerateFromRulesElementPower(this, rulesElem);
                            if (null != rulesElem) {
                                AddCard(cardStack, pc);
                            }
                        }
                    }
                }
            }
            // The first loop ends only when IterateCharElements returns null, so charElem is null
            // again and this pass starts from the first power.
            while (null != (charElem = _workspace.IterateCharElements(charElem, _workspace.StockTypePower()))) {
                if (_workspace.IsSpellbook(charElem)) {
                    rulesElem = _workspace.CharToRulesElement(charElem);
                    if (null != rulesElem) {
                        PowerCard pc = PowerCardFactory.GenerateFromAlternateRulesElement(this, rulesElem);
                        if (null != pc) {
                            AddCard(cardStack, pc);
                        }
                    }
                }
            }
            while (null != (charLoot = _workspace.IterateCharLoot(charLoot))) {
                var pc = PowerCardFactory.GenerateFromCharLoot(this, charLoot);
                if (null != pc) {
                    // Loot cards get their visibility before they are queued.
                    SetCardVisibility(pc, charLoot);
                    AddCard(cardStack, pc);
                }
            }
            // Now we need to iterate the Item Sets 
            rulesElem = null;
            // rulesElem still holds the last power's element, so it is set to null just above to
            // start the item set iteration from the beginning.
            while (null != (rulesElem = _workspace.IterateRulesElements(rulesElem, _workspace.StockTypeItemSet()))) {
                // Item sets with a count of zero get no card.
                if (0 != _workspace.ItemSetCount(rulesElem)) {
                    var pc = PowerCardFactory.GenerateFromRulesElementSet(this, rulesElem);
                    if (null != pc) {
                        pc.Visibility = _showItemSetInfoCards ? Visibility.Visible : Visibility.Hidden;
                        AddCard(cardStack, pc);
                    }
                }
            }
            // The four special cards go before every queued card and share the optional-card
            // visibility.
            var visibility = _showOptionalCards ? Visibility.Visible : Visibility.Hidden;

            PowerCardList.Add(PowerCardFactory.GenerateSpecialCard(this, "CharSummaryCard"));
            PowerCardList.Last().Visibility = visibility;

            PowerCardList.Add(PowerCardFactory.GenerateSpecialCard(this, "SkillsCard"));
            PowerCardList.Last().Visibility = visibility;

            PowerCardList.Add(PowerCardFactory.GenerateSpecialCard(this, "ActionPointCard"));
            PowerCardList.Last().Visibility = visibility;

            PowerCardList.Add(PowerCardFactory.GenerateSpecialCard(this, "SecondWindCard"));
            PowerCardList.Last().Visibility = visibility;

            // Queues are drained in type order, so the list ends grouped by PowerTypes.
            for (int i = 0; i < cardStack.Length; i++) {
                while (cardStack[i].Count > 0) {
                    PowerCardList.Add(cardStack[i].Dequeue());
                }
            }
        }

        public unsafe void UpdatePowerCardList() {
            // Without workspace rights the list is left as it is.
            if (!_workspace.HasRights()) return;

            // IDs of every card that still has a source in the workspace; cards not in it at the
            // end are removed.
            var foundCards = new List<string>();

            // ******* POWERS *********
            CharElement* charElem = null;
            RulesElement* rulesElem = null;
            CharLoot* charLoot = null;
            int order = 0;
            while (null != (charElem = _workspace.IterateCharElements(charElem, _workspace.StockTypePower()))) {
                // Since this is the ROOT of the old 'Owner specific power card' architecture, the
                // charElem is always used IF there is a card associated.
                rulesElem = _workspace.CharToRulesElement(charElem);
                // Spellbook powers are left to the second loop below.
                if ((null != rulesElem) && !_workspace.IsSpellbook(charElem)) {
                    // if it's NOT an Augmentable Power, then we don't care about any of the charElem stuff... this
                    // power will radiate out from the rules element.
                    if (_workspace.IsAugmentablePower(rulesElem)) {
                        // Each augment version is looked up by its own rules element, so each
                        // version keeps its own card.
                        var numVersions = _workspace.CharPowerAugmentCount(rulesElem);
                        for (uint u = 0; u < numVersions; u++) {
                            var augRulesElem = _workspace.CharAugmentPowerVersion(rulesElem, u);
                            // if this has a card association, then we don't need to try making new ones. Save effort.
                            var augCardId = GetRulesElemPowerCardId(augRulesElem);
                            // An existing card is reused, so its settings survive; only its ID is
                            // recorded.
                            if (!String.IsNullOrEmpty(augCardId)){
                                foundCards.Add(augCardId);
                                continue;
                            }
                            // No Card, make one.
                            var pc = PowerCardFactory.GenerateFromRulesElementPower(this, augRulesElem);
                            if(null != pc){
                                order = PowerCardFactory.PowerTypes.IndexOf(pc.Type);
                                // New cards are added only when their type index is 0 through 4;
                                // any other new card is neither added nor recorded.
                                if (order >= 0 && order <= 4){
                                    foundCards.Add(pc.InternalId);
                                    AddPowerCard(pc);
                                }
                            }
                        }
                    }
                    // If it is a Non-Augmentable power, then it's NOT a transient 'thing' - it's the absolute current
                    // rules element, and so when we first create the card, we want to make sure that we're using the
                    // rules element, and not the char element (which will get us out of sync Quick).
                    else {
                        // if this has a card association, then we don't need to try making new ones. Save effort.
                        var cardId = GetCharElemPowerCardId(charElem);
                        // Non-augmentable powers are looked up through the char element, which
                        // maps to the same rules element key.
                        if (!String.IsNullOrEmpty(cardId)){
                            foundCards.Add(cardId);
                            continue;
                        }
                        // No Card, make one.
                        var pc = PowerCardFactory.GenerateFromRulesElementPower(this, rulesElem);
                        if (null != pc) {
                            order = PowerCardFactory.PowerTypes.IndexOf(pc.Type);
                            if (order >= 0 && order <= 4) {
                                foundCards.Add(pc.InternalId);
                                AddPowerCard(pc);
                            }
                        }
                    }
                }
            }
            // As in the first loop, charElem is null after that loop ends, so this pass starts
            // from the first power.
            while (null != (charElem = _workspace.IterateCharElements(charElem, _workspace.StockTypePower()))) {
                if (_workspace.IsSpellbook(charElem)) {
                    rulesElem = _workspace.CharToRulesElement(charElem);
                    if (null != rulesElem) {
                        var cardId = GetRulesElemPowerCardId(rulesElem);
                        if (!String.IsNullOrEmpty(cardId)){
                            foundCards.Add(cardId);
                        }else{
                            var pc = PowerCardFactory.GenerateFromAlternateRulesElement(this, rulesElem);
                            if (null != pc) {
                                order = PowerCardFactory.PowerTypes.IndexOf(pc.Type);
                                if (order >= 0 && order <= 4) {
                                    foundCards.Add(pc.InternalId);
                                    AddPowerCard(pc);
                                }
                            }
                        }
                    }
                }
            }
            // The Weapon class has moved out of items, and so this loop will only pick up Magic Items - 
            // which is fine, since no other item types create cards
            while (null != (charLoot = _workspace.IterateCharLoot(charLoot))) {
                // An existing loot card is reused as it is; only a new card gets its visibility
                // from the settings, so a card the user hid stays hidden.
                var pc = GetCharLootPowerCard(charLoot);
                if (null == pc) {
                    pc = PowerCardFactory.GenerateFromCharLoot(this, charLoot);
                    if (null == pc) continue;
                    AddPowerCard(pc);
                    // Sets our NEW card to the right visibility state per the settings and workspace
                    SetCardVisibility(pc, charLoot);
                }
                foundCards.Add(pc.InternalId);
            }
            // Now we need to iterate the Item Sets.
            rulesElem = null;
            // rulesElem is set to null just above, so this iteration starts from the first item
            // set.
            while (null != (rulesElem = _workspace.IterateRulesElements(rulesElem, _workspace.StockTypeItemSet()))) {
                if (0 != _workspace.ItemSetCount(rulesElem)) {
                    var pc = GetRulesElemPowerCard(rulesElem);
                    if(null == pc){
                        pc = PowerCardFactory.GenerateFromRulesElementSet(this, rulesElem);
                        if (null == pc) continue;
                        AddPowerCard(pc);
                    }
                    // Item set card visibility is applied from the setting every time, unlike loot
                    // cards.
                    pc.Visibility = _showItemSetInfoCards ? Visibility.Visible : Visibility.Hidden;
                    foundCards.Add(pc.InternalId);
                }
            }
            // Because SpecialCards are in the Collection even if they are 'hidden' (which is different than other
            // cards which can be deleted), we need to add them in appropriately (but only if they weren't already
            // created).
            var specialNames = new[]{"CharSummaryCard", "SkillsCard", "ActionPointCard", "SecondWindCard"};
            var visibility = _showOptionalCards ? Visibility.Visible : Visibility.Hidden;
            // A missing special card is inserted at its position in the names array, keeping the
            // four at the front in this order; if only SkillsCard is missing it goes to index 1.
            for(var i = 0; i < specialNames.Length; i++){
                var existing = GetSpecialPowerCard(specialNames[i]);
                if (null != existing) continue;

                var pc = PowerCardFactory.GenerateSpecialCard(this, specialNames[i]);
                pc.Visibility = visibility;
                PowerCardList.Insert(i, pc);
            }

            // Indexes to remove are collected while enumerating and then removed from highest to
            // lowest, so earlier indexes stay valid; removing 2 and 5 removes 5 first.
            var itemsToRemove = new List<int>();
            var j = 0;
            foreach (var pc in PowerCardList) {
                // The hidden Aloecius card has no workspace entry, and is kept as well.
                if (!pc.IsSpecialCard && !foundCards.Contains(pc.InternalId) && "Aloecius" != pc.InternalId) {
                    // Special cards and the "Aloecius" card are never removed here, since they
                    // have no workspace source.
                    itemsToRemove.Add(j);
                }
                j++;
            }
            if(itemsToRemove.Count > 0) {
                itemsToRemove.Reverse();
                foreach (var ri in itemsToRemove) {
                    PowerCardList.RemoveAt(ri);
                }
            }
        }

        public void AddPowerCard(PowerCard pc){
            if (null == pc) return;

            // A type not in PowerTypes gives -1, so the card goes before the first later-typed
            // card or is appended.
            var order = PowerCardFactory.PowerTypes.IndexOf(pc.Type);
            var reordered = false;
            var insertAt = -1;

            // We should ONLY be getting normal powers here. So we start the check at 0 and 
            // go BEFORE any special or basic attack cards
            for (var i = 0; i < PowerCardList.Count; i++) {
                // Special and basic attack cards are passed over; the first other card with a
                // higher type index is the insertion point, so the new card follows every card of
                // its own or an earlier type. Example: types [0,0,1,2] and a new type 1 card give
                // index 3.
                if (PowerCardList[i].IsSpecialCard || PowerCardList[i].IsBasicAttack || PowerCardFactory.PowerTypes.IndexOf(PowerCardList[i].Type) <= order) continue;
                reordered = true;
                insertAt = i;
                break;
            }
            if(reordered && insertAt > -1 && insertAt < PowerCardList.Count){
                PowerCardList.Insert(insertAt, pc);
            }else{
                // Appended when no card of a later type exists.
                PowerCardList.Add(pc);
            }
        }

        /// <summary>
        /// Grows or shrinks the set of card pages to fit the visible cards, deals the cards onto
        /// them in list order, adds the blank page when asked for, and re-places pages only if the
        /// set changed.
        /// </summary>
        public void UpdatePowerCardPages() {
            var restructured = false;
            var confirmedCardsLength = 0;
            var pageIndex = -1;
            var hasBlankPage = false;
            // One entry per non-blank card page, built from its MaxNumCards and its page index;
            // blank pages do not count toward capacity.
            var lastPageCards = new List<IntIntHash>();
            foreach (var pl in _pageLayouts) {
                pageIndex ++;
                if (CharacterSheet.PageStyle.PowerCards == pl.BaseStyle) {
                    if(pl.IsBlankPage){
                        hasBlankPage = true;
                    }else{
                        confirmedCardsLength += pl.MaxNumCards;
                        lastPageCards.Add(new IntIntHash(pl.MaxNumCards, pageIndex));
                    }
                }
            }

            // Only visible cards need room on a page.
            var actualVisibleCards = 0;
            foreach (var pc in PowerCardList) {
                if (pc.Visibility == Visibility.Visible) {
                    actualVisibleCards ++;
                }
            }

            // Pages are added until capacity covers the visible cards, and SetCardMeasure runs
            // before MaxNumCards is read. Example: two 8-card pages and 20 visible cards add a
            // third page, for 24.
            while (confirmedCardsLength < actualVisibleCards) {
                var pl = AddPage(CharacterSheet.PageStyle.PowerCards, _newPowerLayoutAffinity, false);
                pl.SetCardMeasure();
                confirmedCardsLength += pl.MaxNumCards;
                lastPageCards.Add(new IntIntHash(pl.MaxNumCards, _pageLayouts.IndexOf(pl)));
                restructured = true;
            }
            // Trailing card pages are then dropped, last recorded first, while the capacity left
            // without that page still covers the visible cards. Example: three 8-card pages and 10
            // visible cards: 24-8=16 removes one, then 16-8=8 is too small and stops.
            while (lastPageCards.Count > 0 && confirmedCardsLength - lastPageCards.Last().i1 >= actualVisibleCards) {
                RemovePage(lastPageCards.Last().i2);
                confirmedCardsLength -= lastPageCards.Last().i1;
                lastPageCards.Remove(lastPageCards.Last());
                restructured = true;
            }
            // This should contain *EVERYTHING* we ever try to display now, so (in theory) this will
            // be the most efficient way to do this setup process
            var cardIndex = 0;
            // Cards are dealt in list order, skipping any not Visible; each page gets up to
            // MaxNumCards and the last page may get fewer.
            foreach (var pl in _pageLayouts) {
                if (CharacterSheet.PageStyle.PowerCards == pl.BaseStyle && !pl.IsBlankPage) {
                    // The page keeps the cards it was dealt last time, so they are dealt anew.
                    pl.PowerCards.Clear();
                    for (var j = 0; j < pl.MaxNumCards; j++) {
                        while (cardIndex < PowerCardList.Count && PowerCardList[cardIndex].Visibility != Visibility.Visible) {
                            cardIndex++;
                        }
                        if(cardIndex < PowerCardList.Count) {
                            pl.PowerCards.Add(PowerCardList[cardIndex++]);
                        }
                    }
                    pl.Update();
                }
            }

            // A blank page is created only when none exists, holding two blank cards each of
            // At-Will, Encounter, Daily and Utility.
            if (!hasBlankPage && _showBlankPowerCardPage) {
                // blank is true, so this page is never dealt real cards and adds nothing to
                // capacity.
                var pl = AddPage(CharacterSheet.PageStyle.PowerCards, _newPowerLayoutAffinity, false, true);
                pl.SetCardMeasure();

                pl.PowerCards.Add(PowerCardFactory.GenerateBlankCard(this, "At-Will"));
                pl.PowerCards.Add(PowerCardFactory.GenerateBlankCard(this, "At-Will"));
                pl.PowerCards.Add(PowerCardFactory.GenerateBlankCard(this, "Encounter"));
                pl.PowerCards.Add(PowerCardFactory.GenerateBlankCard(this, "Encounter"));
                pl.PowerCards.Add(PowerCardFactory.GenerateBlankCard(this, "Daily"));
                pl.PowerCards.Add(PowerCardFactory.GenerateBlankCard(this, "Daily"));
                pl.PowerCards.Add(PowerCardFactory.GenerateBlankCard(this, "Utility"));
                pl.PowerCards.Add(PowerCardFactory.GenerateBlankCard(this, "Utility"));

                pl.Update();
                restructured = true;
            }

            // Re-placed only when pages were added or removed; RemovePage has already placed pages
            // for each removal.
            if (restructured) {
                PlacePages();
            }
        }

        public void TogglePowerCardLayout() {
            _newPowerLayoutAffinity = _newPowerLayoutAffinity == CharacterSheet.LayoutStyle.Portrait
                                          ? CharacterSheet.LayoutStyle.Landscape
                                          : CharacterSheet.LayoutStyle.Portrait;

            // The index moves on only when nothing was removed, since RemoveAt shifts the next
            // page into the same index.
            for (var _i = 0; _i < _pageLayouts.Count; ) {
                if (CharacterSheet.PageStyle.PowerCards == _pageLayouts[_i].BaseStyle) {
                    _pageLayouts.RemoveAt(_i);
                    continue;
                }
                _i++;
            }
            // UpdatePowerCardPages recreates the card pages in the new layout, including the blank
            // page while it is enabled.
            UpdatePowerCardPages();
            SaveLayoutData();
        }

        public void ToggleBasicAttackPowerCards() {
            _showBasicAttackPowerCards = !_showBasicAttackPowerCards;
            // Only basic attack cards change visibility; the pages are then re-dealt.
            foreach (var pc in PowerCardList) {
                if (pc.IsBasicAttack) {
                    pc.Visibility = _showBasicAttackPowerCards ? Visibility.Visible : Visibility.Hidden;
                }
            }
            UpdatePowerCardPages();
            SaveLayoutData();
        }

        public void ShowEasterEggCard() {
            var hasEasterCard = false;
            foreach (var pc in PowerCardList) {
                // Shows the "Aloecius" card if it is already in the list, otherwise adds it in
                // type order through AddPowerCard; UpdatePowerCardList never removes it.
                if ("Aloecius" == pc.InternalId) {
                    pc.Visibility = Visibility.Visible;
                    hasEasterCard = true;
                    break;
                }
            }
            if (!hasEasterCard) {
                AddPowerCard(PowerCardFactory.GenerateSpecialCard(this, "Aloecius"));
            }
            UpdatePowerCardPages();
        }

        public void TogglePowerCardPages() {
            _showPowerCardPages = !_showPowerCardPages;
            foreach (var pl in _pageLayouts) {
                // Card pages are only shown or hidden; the cards stay dealt.
                if (CharacterSheet.PageStyle.PowerCards == pl.BaseStyle) {
                    // A blank page shows only while Show Blank Power Cards is on as well.
                    pl.IsDisplayed = _showPowerCardPages && (!pl.IsBlankPage || _showBlankPowerCardPage);
                }
            }
            PlacePages();
            SaveLayoutData();
        }

        /// <summary>
        /// With doUpdate false, only the flag changes and no page is touched. An existing blank
        /// page is only shown or hidden, and shows only while Show Power Cards is on too; when
        /// there is none, UpdatePowerCardPages creates it if the flag is now on.
        /// </summary>
        public void ToggleBlankPowerCardPage(bool doUpdate) {
            // With doUpdate false only this flag changes.
            _showBlankPowerCardPage = !_showBlankPowerCardPage;
            if (!doUpdate) return;

            var updated = false;
            foreach (var pl in _pageLayouts) {
                if (CharacterSheet.PageStyle.PowerCards == pl.BaseStyle && pl.IsBlankPage) {
                    pl.IsDisplayed = _showBlankPowerCardPage && _showPowerCardPages;
                    updated = true;
                    PlacePages();
                    break;
                }
            }
            if (!updated) {
                UpdatePowerCardPages();
            }
            SaveLayoutData();
        }
        public void ToggleBlankPowerCardPage() {
            ToggleBlankPowerCardPage(true);
        }

        /// <summary>
        /// ToggleOptionalCards - Since this is meted out by the workspace generator now, toggling this only
        /// handles making them invisible on the given pages - it doesn't remove any card (which means they'll
        /// be persisted across Samples and iteration).
        /// </summary>
        public void ToggleOptionalCards(bool doUpdate) {
            _showOptionalCards = !_showOptionalCards;
            // Only special cards change visibility; they stay in the list.
            foreach (var pc in PowerCardList) {
                if (pc.IsSpecialCard){
                    pc.Visibility = _showOptionalCards ? Visibility.Visible : Visibility.Hidden;
                }
            }
            if (doUpdate) {
                UpdatePowerCardPages();
            }
            SaveLayoutData();
        }

        public void ToggleOptionalCards() {
            ToggleOptionalCards(true);
        }

        public void ToggleNormalItemCards(bool doUpdate) {
            _showNormalItemCards = !_showNormalItemCards;
            foreach (var pc in PowerCardList) {
                // Applies to every normal item and weapon card, overriding each loot's own show
                // flag.
                if (pc is PowerCardNormalItem || pc is PowerCardNormalWeapon) {
                    pc.Visibility = _showNormalItemCards ? Visibility.Visible : Visibility.Hidden;
                }
            }
            if (doUpdate) {
                UpdatePowerCardPages();
            }
            SaveLayoutData();
        }

        public void ToggleNormalItemCards() {
            ToggleNormalItemCards(true);
        }

        public void ToggleItemSetInfoCards(bool doUpdate) {
            _showItemSetInfoCards = !_showItemSetInfoCards;
            foreach (var pc in PowerCardList) {
                // Applies to every item set card, matching what UpdatePowerCardList applies later.
                if (pc is PowerCardItemSetInfo) {
                    pc.Visibility = _showItemSetInfoCards ? Visibility.Visible : Visibility.Hidden;
                }
            }
            if (doUpdate) {
                UpdatePowerCardPages();
            }
            SaveLayoutData();
        }

        public void ToggleItemSetInfoCards() {
            ToggleItemSetInfoCards(true);
        }

        public void TogglePowerCardPersonalization() {
            // Cards read this flag when they render, so only re-dealing and redrawing is needed.
            _personalizedData = !_personalizedData;
            UpdatePowerCardPages();
            SaveLayoutData();
        }

        public void ToggleAllWeaponsForCards() {
            _showAllWeaponsForCards = !_showAllWeaponsForCards;

            // Basic attack holders that own a card are updated before the re-deal so their cards
            // use the new weapon choice.
            foreach (var bah in BasicAttackList) {
                if (null != bah.PowerCard){
                    bah.Update();
                }
            }
            UpdatePowerCardPages();
            SaveLayoutData();
        }
        #endregion

        public void ToggleShowPageNumbers() {
            SetShowPageNumbers(!_showPageNumbers);
        }

        public void SetShowPageNumbers(bool show) {
            // Applied to every existing page, then saved.
            _showPageNumbers = show;
            foreach (var pl in _pageLayouts) {
                pl.SetPageNumberVisibility(_showPageNumbers);
            }
            SaveLayoutData();
        }

        public bool ToggleButtonVisibility() {
            try {
                // FindResource throws when the key is missing; that is caught and the method
                // returns false, as it does when the resource is not a ButtonVis.
                var res = this.FindResource("ButtonVisControl") as ButtonVis;
                if (null != res) {
                    res.Visibility = Visibility.Visible == res.Visibility ? Visibility.Hidden : Visibility.Visible;
                    return true;
                }
            }
            catch { }
            return false;
        }

        public bool GetButtonVisibility() {
            try {
                var res = this.FindResource("ButtonVisControl") as ButtonVis;
                if (null != res) {
                    return Visibility.Visible == res.Visibility;
                }
            }
            catch { }
            return false;
        }

        public void SetZoomLevel(int percentZoom) {
            // Values outside 25..400 are ignored with no save, so 20 or 500 leave the zoom as it
            // was.
            if (percentZoom < 25 || percentZoom > 400) {
                return;
            }
            _zoomLevel = percentZoom;
            foreach (var pl in _pageLayouts) {
                pl.SetZoomLevel(percentZoom);
            }
            SaveLayoutData();
        }

        public int GetZoomLevel() {
            return _zoomLevel;
        }

        /// <summary>
        /// Clears all pages, including notes, journal and card pages. It then starts again with the
        /// two first pages of the chosen style, and an unknown style falls back to portrait. The
        /// Notes page is added again while ShowNotesPage is on.
        /// Companion and familiar panels are added without prompting when the character has one.
        /// </summary>
        public unsafe void ResetLayout(CharacterSheet.LayoutStyle layout){
            // Clears every page, so card and journal pages are recreated later by Update(false).
            _pageLayouts.Clear();
            // Pages added later and card pages follow the chosen layout.
            _newPageLayoutAffinity = layout;
            _newPowerLayoutAffinity = layout;
            switch (layout) {
                case CharacterSheet.LayoutStyle.Portrait:
                    _pageLayouts.Add(new PageLayout(CharacterSheet.PageStyle.PortraitPage1, layout, _zoomLevel, this));
                    _pageLayouts.Add(new PageLayout(CharacterSheet.PageStyle.PortraitPage2, layout, _zoomLevel, this));
                    break;
                case CharacterSheet.LayoutStyle.Landscape:
                    _pageLayouts.Add(new PageLayout(CharacterSheet.PageStyle.LandscapePage1, layout, _zoomLevel, this));
                    _pageLayouts.Add(new PageLayout(CharacterSheet.PageStyle.LandscapePage2, layout, _zoomLevel, this));
                    break;
                // Any other value builds portrait pages and sets both affinities back to Portrait.
                default:
                    _pageLayouts.Add(new PageLayout(CharacterSheet.PageStyle.PortraitPage1,CharacterSheet.LayoutStyle.Portrait, _zoomLevel, this));
                    _pageLayouts.Add(new PageLayout(CharacterSheet.PageStyle.PortraitPage2,CharacterSheet.LayoutStyle.Portrait, _zoomLevel, this));
                    _newPageLayoutAffinity = CharacterSheet.LayoutStyle.Portrait;
                    _newPowerLayoutAffinity = CharacterSheet.LayoutStyle.Portrait;
                    break;
            }
            // The Notes page comes back when its flag is on, as in DeserializeLayout.
            ShowNotesPage = _showNotesPage;

            // The card list is built before Update(false), so UpdatePowerCardPages has cards to
            // deal.
            CreatePowerCardList();
            Update(false);
            // Pages are placed before panels are added, because GetPanelPlacement reads the
            // displayed pages and their columns.
            PlacePages();

			// If the workspace has a companion choice, a companion panel is added without asking;
			// the familiar check below works the same way.
			M_D20Choice cCur = _workspace.IterateCharChoices(null, _workspace.StockTypeCompanion());
			if (null != cCur){
				AddNewPanel(PanelTypes.COMPANION, false);
			}
			cCur = _workspace.IterateCharChoices(null, _workspace.StockTypeFamiliar());
			if (null != cCur){
				AddNewPanel(PanelTypes.FAMILIAR, false);
			}

            // Saves the rebuilt layout unless saves are suppressed.
            SaveLayoutData();
        }

        public void ResetLayout() {
            ResetLayout(CharacterSheet.LayoutStyle.Portrait);
        }

        public string SerializeLayout() {
            string layoutStr = String.Empty;

            //General Values
            layoutStr += "MobilePanelsLocked=" + MobilePanelsLocked + separatorColumn;
            // Booleans are written as "True" or "False" and enums by name, which DeserializeLayout
            // reads back with == "True" and Enum.Parse.
            layoutStr += "CurrentOrientationStyle=" + CurrentOrientationStyle + separatorColumn;
            layoutStr += "NewPageLayoutAffinity=" + NewPageLayoutAffinity + separatorColumn;
            layoutStr += "NewPowerLayoutAffinity=" + NewPowerLayoutAffinity + separatorColumn;
            layoutStr += "ShowJournalPages=" + ShowJournalPages + separatorColumn;
            layoutStr += "ShowNotesPage=" + ShowNotesPage + separatorColumn;
            layoutStr += "ShowPowerCardPages=" + ShowPowerCardPages + separatorColumn;
            layoutStr += "ShowBasicAttackPowerCards=" + ShowBasicAttackPowerCards + separatorColumn;
            layoutStr += "ShowOptionalCards=" + ShowOptionalCards + separatorColumn;
            layoutStr += "ShowNormalItemCards=" + _showNormalItemCards + separatorColumn;
            layoutStr += "ShowItemSetInfoCards=" + _showItemSetInfoCards + separatorColumn;
            layoutStr += "ShowAllWeaponsForCards=" + ShowAllWeaponsForCards + separatorColumn;
            layoutStr += "ShowBlankPowerCardPage=" + ShowBlankPowerCardPage + separatorColumn;
            layoutStr += "ShowPageNumbers=" + ShowPageNumbers + separatorColumn;
            layoutStr += "ShowFlavorText=" + ShowFlavorText + separatorColumn;
            layoutStr += "ReplacesAdditionalEffects=" + _replacesAdditionalEffects + separatorColumn;
            layoutStr += "ZoomLevel=" + GetZoomLevel() + separatorColumn;
            // The last general value has no separator after it, so the '&' of the first page
            // follows straight on.
            layoutStr += "PersonalizedData=" + PersonalizedData;

            //PageLayouts
            foreach (PageLayout pageLayout in _pageLayouts) {
                //Ignore DnP pages, they are automatically generated
                if (CharacterSheet.PageStyle.PowerCards != pageLayout.BaseStyle &&
                    CharacterSheet.PageStyle.Notes != pageLayout.BaseStyle &&
                    CharacterSheet.PageStyle.Journals != pageLayout.BaseStyle) {
                    // Only pages other than power card, Notes and journal pages are written; those
                    // three kinds are rebuilt from flags and data.
                    layoutStr += separatorPage;
                    layoutStr += "BaseStyle=" + pageLayout.BaseStyle + separatorPanel;
                    layoutStr += "LayoutStyle=" + pageLayout.LayoutStyle;

                    if (CharacterSheet.PageStyle.PowerCards != pageLayout.BaseStyle &&
                        CharacterSheet.PageStyle.Journals != pageLayout.BaseStyle &&
                        CharacterSheet.PageStyle.Notes != pageLayout.BaseStyle) {
                        // Each column becomes a '|' followed by its panel names joined by '/'; an
                        // empty column writes nothing after its '|', so the column count is kept.
                        var curLayout = pageLayout.GetCurrentLayout();
                        for (int i = 0; i < curLayout.Length; i++) {
                            layoutStr += separatorColumn;
                            var panelString = string.Empty;
                            foreach (var panelName in curLayout[i]) {
                                // The separator goes only between names, never before the first.
                                if (string.Empty != panelString) {
                                    panelString += separatorPanel;
                                }
                                panelString += panelName;
                            }
                            layoutStr += panelString;
                        }
                    }
                }
            }
            return layoutStr;
        }

        public void DeserializeLayout(string serStr) {
            // Saves stay off until the whole layout is rebuilt, so setters and AddPage calls below
            // do not write partial layouts.
            layoutSaveDisable = true;

            _pageLayouts.Clear();
            // The first segment holds the general settings and each later segment one page.
            string[] serPages = serStr.Split(separatorPage);
            HashTable general = new HashTable();
            string[] serGeneral = serPages[0].Split(separatorColumn);
            foreach (string serGenProp in serGeneral) {
                // Parts without exactly one '=' are skipped, as is an empty part.
                string[] prop = serGenProp.Split(separatorProp);
                if (prop.Length == 2) {
                    general.Add(prop[0], prop[1]);
                }
            }

            //LayoutStyles
            if (general.Lookup("MobilePanelsLocked") != null) {
                // Only the exact text "True" counts as true; a missing key keeps the current
                // value.
                MobilePanelsLocked = general.Lookup("MobilePanelsLocked") == "True";
            }
            if (general.Lookup("CurrentOrientationStyle") != null) {
                // Enum.Parse throws on a name the enum does not have.
                _currentOrientation = (CharacterSheet.OrientationStyle)Enum.Parse(typeof(CharacterSheet.OrientationStyle), general.Lookup("CurrentOrientationStyle"));
            }
            if (general.Lookup("NewPageLayoutAffinity") != null) {
                _newPageLayoutAffinity = (CharacterSheet.LayoutStyle)Enum.Parse(typeof(CharacterSheet.LayoutStyle), general.Lookup("NewPageLayoutAffinity"));
            }
            if (general.Lookup("NewPowerLayoutAffinity") != null) {
                _newPowerLayoutAffinity = (CharacterSheet.LayoutStyle)Enum.Parse(typeof(CharacterSheet.LayoutStyle), general.Lookup("NewPowerLayoutAffinity"));
            }

            //Pages
            if (general.Lookup("ShowJournalPages") != null) {
                _showJournalPages = general.Lookup("ShowJournalPages") == "True";
            }
            if (general.Lookup("ShowPowerCardPages") != null) {
                _showPowerCardPages = general.Lookup("ShowPowerCardPages") == "True";
            }
            if (general.Lookup("ShowOptionalCards") != null) {
                _showOptionalCards = general.Lookup("ShowOptionalCards") == "True";
            }
            if (general.Lookup("ShowNormalItemCards") != null) {
                _showNormalItemCards = general.Lookup("ShowNormalItemCards") == "True";
            }
            if (general.Lookup("ShowItemSetInfoCards") != null) {
                _showItemSetInfoCards = general.Lookup("ShowItemSetInfoCards") == "True";
            }
            if (general.Lookup("ShowBasicAttackPowerCards") != null) {
                _showBasicAttackPowerCards = general.Lookup("ShowBasicAttackPowerCards") == "True";
            }
            if (general.Lookup("ShowAllWeaponsForCards") != null) {
                _showAllWeaponsForCards = general.Lookup("ShowAllWeaponsForCards") == "True";
            }
            if (general.Lookup("ShowFlavorText") != null) {
                _showFlavorText = general.Lookup("ShowFlavorText") == "True";
            }
            if (general.Lookup("ReplacesAdditionalEffects") != null) {
                _replacesAdditionalEffects = general.Lookup("ReplacesAdditionalEffects") == "True";
            }

            if (general.Lookup("ShowBlankPowerCardPage") != null ) {
                _showBlankPowerCardPage = general.Lookup("ShowBlankPowerCardPage") == "True";
            }

            if (general.Lookup("ShowPageNumbers") != null) {
                // Page numbers and zoom are set while the page list is empty, so they only set
                // fields, and their saves are suppressed. Zoom must come before the pages below,
                // since each PageLayout takes _zoomLevel when it is built.
                SetShowPageNumbers(general.Lookup("ShowPageNumbers") == "True");
            }
            if (general.Lookup("ZoomLevel") != null) {
                // SetZoomLevel ignores a parsed value outside 25..400.
                SetZoomLevel(_parent.ToInt(general.Lookup("ZoomLevel")));
            }
            if (general.Lookup("PersonalizedData") != null) {
                _personalizedData = general.Lookup("PersonalizedData") == "True";
            }

            for (int p = 1; p < serPages.Length; p++) {
                // The first '|' part holds '/'-separated page properties and the rest are columns;
                // "BaseStyle=CustomPortrait/LayoutStyle=Portrait|A/B|" gives columns [A, B] and
                // [""], since an empty column splits to one empty name.
                string[] serPage = serPages[p].Split(separatorColumn);
                HashTable props = new HashTable();
                string[] serProps = serPage[0].Split(separatorPanel);
                foreach (string serProp in serProps) {
                    string[] prop = serProp.Split(separatorProp);
                    if (prop.Length == 2) {
                        props.Add(prop[0], prop[1]);
                    }
                }
                // A missing BaseStyle or LayoutStyle uses the enum's default value.
                CharacterSheet.PageStyle pageStyle = props.Lookup("BaseStyle") == null ? default(CharacterSheet.PageStyle) : (CharacterSheet.PageStyle)Enum.Parse(typeof(CharacterSheet.PageStyle), props.Lookup("BaseStyle"));
                CharacterSheet.LayoutStyle layoutStyle = props.Lookup("LayoutStyle") == null ? default(CharacterSheet.LayoutStyle) : (CharacterSheet.LayoutStyle)Enum.Parse(typeof(CharacterSheet.LayoutStyle), props.Lookup("LayoutStyle"));
                PageLayout pageLayout = new PageLayout(pageStyle, layoutStyle, _zoomLevel, this);

                List<string>[] pageContents = new List<string>[serPage.Length - 1];
                for (int c = 1; c < serPage.Length; c++) {
                   string[] serColumn = serPage[c].Split(separatorPanel);
                    pageContents[c - 1] = serColumn.ToList();
                }

                // The panel names are handed to the page as LayoutPage.
                pageLayout.LayoutPage = pageContents;
                _pageLayouts.Add(pageLayout);
            }
            // Applied after the pages are rebuilt, because the setter adds a Notes page to the
            // list that was cleared above.
            if (general.Lookup("ShowNotesPage") != null) {
                ShowNotesPage = general.Lookup("ShowNotesPage") == "True";
            }

            // Cards are restored before Update(false), whose card and journal updates recreate
            // those pages.
            CreatePowerCardList();
            Update(false);

            layoutSaveDisable = false;
        }

        /// <summary>
        /// SaveLayoutData - This method is a little bit funky in that it does a couple of things that we didn't
        /// think we'd need to do... but apparently we do. Specifically, we're saving the layout data AND the
        /// Power Card data. This is because we could do 'live' substitutions of, say, a different Body aspect,
        /// which would completely 'borked' the one-to-one correspondence we had before. Saving and restoring
        /// the card layout from the file ensures that each Power is mapped in a stable/predictable way consitently
        /// for the rest of the session.
        /// </summary>
        public void SaveLayoutData() {
            // Suppressed during rebuilds by layoutSaveDisable.
            if (layoutSaveDisable) return;
            _workspace.SetTextString("LAYOUT_DATA", SerializeLayout());
            // Card XML is written only after the card list has been built, so stored cards are not
            // replaced by an empty list.
            if(_isPowerCardListInitialized){      // if there's no addl info from standard
                _workspace.SetTextString("LAYOUT_DATAPowerCard", SerializePowerCards());
            }
            // Pushes the new strings to the builder as a quick update.
            UpdateWorkspace(true);
        }

        private string SerializePowerCards() {
            // The root is "PowerCards", the name CreatePowerCardList checks before restoring.
            var xElem = new XElement("PowerCards");
            foreach (var pc in PowerCardList){
                xElem.Add(pc.GetLayoutXml());
            }
            return xElem.ToString();
        }

        #endregion

        #region General View
        public MobilePanel GetParentPanel(FrameworkElement fe) {
            var treeParent = fe as DependencyObject;
            FrameworkElement frameworkParent = null;
            while (treeParent != null) {
                // Needs an exact MobilePanel type, so a subclass of MobilePanel is not matched.
                if (treeParent.GetType() == typeof(MobilePanel)) {
                    return treeParent as MobilePanel;
                }
                frameworkParent = treeParent as FrameworkElement;
                // Walks logical parents through FrameworkElement.Parent and returns null when the
                // chain ends or reaches something that is not a FrameworkElement.
                treeParent = frameworkParent == null ? null : frameworkParent.Parent;
            }
            return null;
        }
        /// <summary>
        /// A short rest clears the use boxes of every power whose usage starts with "Encounter".
        /// The extra boxes for a power with two to four uses are keyed "USAGE_&lt;name&gt;2" to
        /// "USAGE_&lt;name&gt;4", the boxes the power list shows. Second wind and temporary
        /// hit points are also reset.
        /// </summary>
        public unsafe void ApplyShortRest() {
            CharElement* charPower = null;
            RulesElement* rulesPower = null;
            while (null != (charPower = _workspace.IterateCharElements(charPower, _workspace.StockTypePower()))) {
                // The power's name keys its usage boxes; name + 2 puts the number into the key,
                // giving "USAGE_<name>2".
                var name = _workspace.RulesElementName(charPower);
                rulesPower = _workspace.CharToRulesElement(charPower);
                var usage = _workspace.RulesElementField(rulesPower, "Power Usage");
                var usesAllowed = _workspace.RulesElementEncounterUses(rulesPower);
                // Any usage text that begins with "Encounter" counts, so daily and other powers
                // keep their boxes.
                if (usage.StartsWith("Encounter")) {
                    _workspace.SetTextString("USAGE_" + name, "false");
                    if (usesAllowed > 1) {
                        _workspace.SetTextString("USAGE_" + name + 2, "false");
                    }
                    if (usesAllowed > 2) {
                        _workspace.SetTextString("USAGE_" + name + 3, "false");
                    }
                    if (usesAllowed > 3) {
                        _workspace.SetTextString("USAGE_" + name + 4, "false");
                    }
                }
            }
            // Second wind is unchecked and temporary hit points cleared.
            _workspace.SetTextString("CUR_SecWind", "false");
            _workspace.SetTextString("CUR_TempHP", String.Empty);
            // The sheet is marked dirty, the change pushed as a quick update, then pages redrawn
            // without rebuilding lists.
            MakeDirty();
            UpdateWorkspace(true);
            Update(false);
        }

        public void ApplyMilestone() {
            // Milestones are read, parsed through the parent, incremented and stored back as text.
            var milestones = _parent.ToInt(_workspace.GetTextString("CUR_Milestones"));
            _workspace.SetTextString("CUR_Milestones", (++milestones).ToString());

            var apStr = _workspace.GetTextString("CUR_Action Points");
            // An empty action point value starts from the workspace base; with a base of 1 it
            // becomes "2", and a stored "3" becomes "4".
            var ap = String.IsNullOrEmpty(apStr)
                         ? _workspace.StockStatBaseActionPoints()
                         : _parent.ToInt(apStr);
            _workspace.SetTextString("CUR_Action Points", (++ap).ToString());
            MakeDirty();

            UpdateWorkspace(true);
            Update(false);
        }

        public unsafe void ApplyExtendedRest() {
            CharElement* charPower = null;
            RulesElement* rulesPower = null;

            // First clear powers
            while (null != (charPower = _workspace.IterateCharElements(charPower, _workspace.StockTypePower()))) {
                // The same name keys are used as in ApplyShortRest.
                var name = _workspace.RulesElementName(charPower);
                rulesPower = _workspace.CharToRulesElement(charPower);
                var powerType = _workspace.RulesElementField(rulesPower, "Power Type");
                var usesAllowed = _workspace.RulesElementEncounterUses(rulesPower);
                
                // if it's a utility, then we need to look at the Power Type
                if ("Utility" != powerType) {
                    // For non-utility powers the usage text replaces the type, so the test below
                    // checks whether the usage or the "Utility" type begins with Encounter, Daily
                    // or Utility.
                    powerType = _workspace.RulesElementField(rulesPower, "Power Usage");
               } 
                // Every use box of every power with uses is cleared.
                if (powerType.StartsWith("Encounter") || powerType.StartsWith("Daily") || powerType.StartsWith("Utility")) {
                    // Every use box up to the power's encounter use count is cleared, as in a
                    // short rest.
                    _workspace.SetTextString("USAGE_" + name, "false");
                    if (usesAllowed > 1) {
                        _workspace.SetTextString("USAGE_" + name + 2, "false");
                    }
                    if (usesAllowed > 2) {
                        _workspace.SetTextString("USAGE_" + name + 3, "false");
                    }
                    if (usesAllowed > 3) {
                        _workspace.SetTextString("USAGE_" + name + 4, "false");
                    }
                }
            }

            // Then reset magic items
            CharLoot* charLoot = null;
            while (null != (charLoot = _workspace.IterateCharLoot(charLoot))) {
                // Loot usage is keyed "USAGE_" plus the loot name, and only a value of "true" is
                // reset.
                var id = "USAGE_" + _workspace.CharLootName(charLoot);
                var str = _workspace.GetTextString(id);
                if (null != str && str == "true") {
                    _workspace.SetTextString(id, "false");
                }
            }
            // The fixed magic item use and milestone boxes for each tier are cleared whatever
            // their state.
            _workspace.SetTextString("USAGE_Magic Item Heroic Use Box 1", "false");
            _workspace.SetTextString("USAGE_Magic Item Paragon Use Box 1", "false");
            _workspace.SetTextString("USAGE_Magic Item Paragon Use Box 2", "false");
            _workspace.SetTextString("USAGE_Magic Item Epic Use Box 1", "false");
            _workspace.SetTextString("USAGE_Magic Item Epic Use Box 2", "false");
            _workspace.SetTextString("USAGE_Magic Item Epic Use Box 3", "false");
            _workspace.SetTextString("USAGE_Magic Item Heroic Milestone Box 1", "false");
            _workspace.SetTextString("USAGE_Magic Item Heroic Milestone Box 2", "false");
            _workspace.SetTextString("USAGE_Magic Item Heroic Milestone Box 3", "false");
            _workspace.SetTextString("USAGE_Magic Item Heroic Milestone Box 4", "false");
            _workspace.SetTextString("USAGE_Magic Item Paragon Milestone Box 1", "false");
            _workspace.SetTextString("USAGE_Magic Item Paragon Milestone Box 2", "false");
            _workspace.SetTextString("USAGE_Magic Item Paragon Milestone Box 3", "false");
            _workspace.SetTextString("USAGE_Magic Item Paragon Milestone Box 4", "false");
            _workspace.SetTextString("USAGE_Magic Item Epic Milestone Box 1", "false");
            _workspace.SetTextString("USAGE_Magic Item Epic Milestone Box 2", "false");
            _workspace.SetTextString("USAGE_Magic Item Epic Milestone Box 3", "false");
            _workspace.SetTextString("USAGE_Magic Item Epic Milestone Box 4", "false");

            // Current hit points, temporary hit points and surges are cleared, action points go
            // back to the base, milestones to zero, and second wind and death saves are unchecked.
            _workspace.SetTextString("CUR_HitPoints", String.Empty);
            _workspace.SetTextString("CUR_TempHP", String.Empty);
            _workspace.SetTextString("CUR_Surges", String.Empty);
            _workspace.SetTextString("CUR_Action Points", _workspace.StockStatBaseActionPoints().ToString());
            _workspace.SetTextString("CUR_Milestones", "0");
            _workspace.SetTextString("CUR_SecWind", "false");
            _workspace.SetTextString("CUR_DeathSave1", "false");
            _workspace.SetTextString("CUR_DeathSave2", "false");
            _workspace.SetTextString("CUR_DeathSave3", "false");
            MakeDirty();

            UpdateWorkspace(true);
            Update(false);
        }

        #region Journal
        public void journalEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Any change to the filtered journal entries rebuilds the journal pages.
            UpdateJournalPages();
        }

        private void UpdateJournalPages() {
            // The caller's save flag is kept and restored in finally.
            var wasSaveDisabled = layoutSaveDisable;
            layoutSaveDisable = true;
            try {
                var oldJournalPages = _pageLayouts.Where(pl => pl.BaseStyle == CharacterSheet.PageStyle.Journals).ToList();
                // Rounding up: 0 entries need 0 pages, 4 need 1 and 5 need 2.
                var neededJournalPageCount = (int)Math.Ceiling(_journalEntryView.Count / (float)JournalEntriesPerPage);
                var updated = false;
                // Missing pages are appended through AddPage without redraw; page i views entries
                // i*4 through i*4+3 of the filtered view and is displayed only while journal pages
                // are on.
                for (var i = oldJournalPages.Count; i < neededJournalPageCount; i++) {
                    var pl = AddPage(CharacterSheet.PageStyle.Journals, _newPageLayoutAffinity, false);
                    var entryCollectionView = new System.Windows.Data.CollectionView(
                        _journalEntryView.Cast<JournalEntry>().Skip(i * JournalEntriesPerPage).Take(JournalEntriesPerPage));
                    pl.JournalEntries = entryCollectionView;
                    pl.IsDisplayed = ShowJournalPages;
                    updated = true;
                }
                // Extra pages are removed from the last one back; RemovePage places the pages each
                // time, and the local list is trimmed in step.
                while (neededJournalPageCount < oldJournalPages.Count) {
                    RemovePage(_pageLayouts.IndexOf(oldJournalPages[oldJournalPages.Count - 1]));
                    oldJournalPages.RemoveAt(oldJournalPages.Count - 1);
                    updated = true;
                }
                // Pages kept are refreshed so their views read the entries again after the count
                // changed.
                foreach (var pl in oldJournalPages) {
                    ((System.Windows.Data.CollectionView)pl.JournalEntries).Refresh();
                }
                // New pages are placed once here, since AddPage was called without redraw.
                if (updated) {
                    PlacePages();
                }
            }
            finally {
                // The caller's state is restored in finally, so that a rebuild that suppresses
                // saves keeps them suppressed and an exception cannot leave saving switched off.
                this.layoutSaveDisable = wasSaveDisabled;
            }
        }
        #endregion

        #region Workspace Customization Popup Panel
        internal void OpenWorkspaceSelection(PanelModelComboWorkspace model){
            // If one of these is Open for some reason, let's make sure to close it before moving to
            // the next place that we want to customize
            if(null != curCustModel){
                // Closing the open popup saves its selections before this one opens.
                HandleCustomizeClose(null,null);
            }

            // The shade is shown before the holder check.
            PopupShade.Visibility = Visibility.Visible;
            var holder = model.ComboHolder;
            if (null == holder) {
                return;
            }
            curCustModel = model;
            // The selection panel is filled before it is shown.
            holder.PopulateWorkspaceSelectionPanel();
            WorkspaceStackPanel.Visibility = Visibility.Visible;
        }

        internal void OpenBasicAttackSelection(PanelModelBasicAttack model) {
            // If one of these is Open for some reason, let's make sure to close it before moving to
            // the next place that we want to customize
            if (null != curCustModel || null != curPowerCard){
                // An open customization or power card selection is closed first, which saves it.
                HandleCustomizeClose(null, null);
            }

            PopupShade.Visibility = Visibility.Visible;
            var holder = model.WeaponHolder;
            if (null == holder) {
                return;
            }
            curCustModel = model;
            holder.PopulateBasicAttackSelectionPanel();
			BasicAttackStackPanel.Visibility = Visibility.Visible;
        }

        public void HandleCustomizeReset(object sender, RoutedEventArgs e) {
            // Reset puts the open holder back to its defaults and refills its panel so the reset
            // shows; nothing is saved until the popup closes.
            if(null != curCustModel){
                var panelBA = curCustModel as PanelModelBasicAttack;
                var bah = panelBA.WeaponHolder;
                if(null != bah) {
					bah.ResetToDefault();
				    bah.PopulateBasicAttackSelectionPanel();
                }
            }
            if (null != curPowerCard) {
                curPowerCard.BasicAttackHolder.ResetToDefault();
                curPowerCard.BasicAttackHolder.PopulateBasicAttackSelectionPanel();
            }
        }

        public void HandleCustomizeClose(object sender, RoutedEventArgs e){
            // Closes whichever customization popup is visible: selections are saved to the holder,
            // then the panel is refreshed and the current model cleared.
            if(Visibility.Visible == WorkspaceStackPanel.Visibility){
                WorkspaceStackPanel.Visibility = Visibility.Hidden;
                var panelCW = curCustModel as PanelModelComboWorkspace;
                if (null != panelCW){
                    var holder = panelCW.ComboHolder;
                    if (null != holder){
                        holder.SaveSelections();
                    }
                    curCustModel.UpdatePanel();
                }
                curCustModel = null;
            }
            if(Visibility.Visible == BasicAttackStackPanel.Visibility){
                BasicAttackStackPanel.Visibility = Visibility.Hidden;
                // A basic attack model is saved here; an open power card selection is saved and
                // updated just after.
                if (null != curCustModel && curCustModel is PanelModelBasicAttack){
                    var panelBA = curCustModel as PanelModelBasicAttack;
                    var holder = panelBA.WeaponHolder;
                    if (null != holder){
                        holder.SaveSelections();
                    }
                    panelBA.SetSelections();
                    curCustModel.UpdatePanel();
                    curCustModel = null;
                }
                if (null != curPowerCard) {
                    curPowerCard.SaveSelections();
                    curPowerCard.Update();
                    curPowerCard = null;
                }
            }
            
            // Both popups end by saving the layout and collapsing the shared shade.
            SaveLayoutData();
            PopupShade.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region NoteTaking
        internal void OpenNoteEditor(PanelModelFeatures model) {
            var holder = model.Features;
            if (null == holder) {
                return;
            }
            // One bold label and one text box per note; each box's Tag holds the note key so
            // closing can write the text back.
            NoteEditStackPanel.Children.Clear();
            foreach (var entry in holder.Notes) {
                var t = new TextBlock();
                t.FontSize = 10;
                t.FontWeight = FontWeights.Bold;
                t.Foreground = Brushes.LightGray;
                // The label is the readable name NoteHolder derives from the key.
                t.Text = NoteHolder.NameFromKey(Workspace, entry.Key);
                NoteEditStackPanel.Children.Add(t);
                var tb = new TextBox();
                tb.FontSize = 10;
                tb.Background = Brushes.White;
                tb.Foreground = Brushes.Black;
                tb.BorderBrush = Brushes.Black;
                tb.BorderThickness = new Thickness(1);
                tb.Padding = new Thickness(2);
                tb.HorizontalAlignment = HorizontalAlignment.Stretch;
                tb.Text = entry.Value;
                tb.Tag = entry.Key;
                tb.Margin = new Thickness(0, 1, 0, 4);
                NoteEditStackPanel.Children.Add(tb);
            }
            PopupShade.Visibility = Visibility.Visible;
            curCustModel = model;
            NoteEditorPopup.Visibility = Visibility.Visible;
        }

        public void HandleNoteEditorClose(object sender, RoutedEventArgs e) {
            var panel = curCustModel as PanelModelFeatures;
            // With no features model the popup just closes.
            if (null == panel || null == panel.Features) {
                NoteEditorPopup.Visibility = Visibility.Hidden;
                curCustModel = null;
                PopupShade.Visibility = Visibility.Collapsed;
                return;
            }
            var holder = panel.Features;
        

            var but = sender as Button;
            if (null != but){
                var content = but.Content as string;
                // Only a Button whose Content is "Accept" commits; any other sender closes without
                // writing.
                if (null != content && "Accept" == content) {
                    foreach (var child in NoteEditStackPanel.Children) {
                        var box = child as TextBox;
                        if (null != box){
                            var key = box.Tag as string;
                            if (null != key) {
                                // Existing keys are overwritten and new keys added.
                                if (holder.Notes.ContainsKey(key)){
                                    holder.Notes[key] = box.Text;
                                }else{
                                    holder.Notes.Add(key, box.Text);
                                }
                            }
                        }
                    }
                    holder.SaveNotes();
                    // The notes live in the workspace, so the sheet now has changes to save.
                    MakeDirty();
                    // Pushes the note change as a quick update.
                    UpdateWorkspace(true);
                }
            }
            // Both paths hide the popup, refresh the panel and clear the model.
            NoteEditorPopup.Visibility = Visibility.Hidden;
            curCustModel.UpdatePanel();
            curCustModel = null;
            PopupShade.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region Textwidget Box Stuff

       private void SelectFontSize_Click(object sender, RoutedEventArgs e) {
            // Only Left Ctrl and Left Alt are checked, so the right-hand keys do nothing; only
            // Label and TextBlock senders change.
            if (Keyboard.IsKeyDown(Key.LeftCtrl)) {
                if(sender.GetType() == typeof(Label) || sender.GetType() == typeof(TextBlock)) {
                    // A TextBlock is no Control, but both share Control's font size property.
                    var snd = sender as FrameworkElement;
                    var size = (double)snd.GetValue(Control.FontSizeProperty);
                    // Left Ctrl shrinks by one point: 5 becomes 4, and at 4 or below it jumps back
                    // to 12.
                    if (size > 4) {
                        snd.SetValue(Control.FontSizeProperty, size - 1);
                    }
                    else {
                        snd.SetValue(Control.FontSizeProperty, 12.0);
                    }
                    snd.UpdateLayout();
                }
            }
            else if (Keyboard.IsKeyDown(Key.LeftAlt)) {
                if (sender.GetType() == typeof(Label) || sender.GetType() == typeof(TextBlock)) {
                    var snd = sender as FrameworkElement;
                    var size = (double)snd.GetValue(Control.FontSizeProperty);
                    // Left Alt grows by one point: 11 becomes 12, and at 12 or above it wraps back
                    // to 4.
                    if (size < 12) {
                        snd.SetValue(Control.FontSizeProperty, size + 1);
                    }
                    else {
                        snd.SetValue(Control.FontSizeProperty, 4.0);
                    }
                    snd.UpdateLayout();
                }
            }
        }

        private void WorkspaceSelectSortByWeaponRadio_Checked(object sender, RoutedEventArgs e) {
            // The sort radios do nothing unless a customization is open.
            if(null == curCustModel) return;
            WorkspaceSelectionByWeaponTreeView.Visibility = Visibility.Visible;
            WorkspaceSelectionByPowerTreeView.Visibility = Visibility.Hidden;
        }

        private void WorkspaceSelectSortByPowerRadio_Checked(object sender, RoutedEventArgs e) {
            if (null == curCustModel) return;
            WorkspaceSelectionByPowerTreeView.Visibility = Visibility.Visible;
            WorkspaceSelectionByWeaponTreeView.Visibility = Visibility.Hidden;
        }

        public unsafe void TaggedTextBox_LostFocus(object sender, RoutedEventArgs e) {
            var tb = sender as TextBox;
            if (null == tb) return;
            // Kept so Cancel in the stat popup can restore this box.
            _statTextBox = tb;
            var isUpdated = false;

            var tag = tb.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;
            // This is the stat lookup that pulls double duty as both skills and 'stats' (don't ask, it's a long story)
            if (_workspace.HasRights() && (null != _workspace.FindRulesElement(tag, _workspace.StockTypeSkill()))) {
                // For a skill tag the typed value is compared with the current stat and the
                // difference is offered as a user edit on "<skill> misc". Example: stat 7, typed
                // 9, offers +2.
                _statOrigVal = _workspace.GetCharStat(tag).ToString();
                var diffVal = _parent.ToInt(tb.Text) - _workspace.GetCharStat(tag);
                // An unchanged value opens no popup.
                if (diffVal == 0) {
                    return;
                }
                _statQuickUpdate = false;
                OpenUserEditPopup(tag + " misc", diffVal);
            }
            else if (_workspace.HasRights() && tag.StartsWith("Passive ")) {
                // "Passive " has 8 characters, so Substring(8) leaves the skill name; the passive
                // value is the skill plus 10. Example: skill 6 shows 16, and typing 18 offers +2
                // on "<skill> misc".
                var skl = tag.Substring(8);
                if (null == _workspace.FindRulesElement(skl, _workspace.StockTypeSkill())) {
                    return;
                }
                _statOrigVal = (_workspace.GetCharStat(skl) + 10).ToString();
                var diffVal = _parent.ToInt(tb.Text) - (_workspace.GetCharStat(skl) + 10);
                if (diffVal == 0) {
                    return;
                }
                _statQuickUpdate = false;
                OpenUserEditPopup(skl + " misc", diffVal);
            }
            
            else if (tag.StartsWith("CUR_")) {
                // CUR_ values are written to the workspace as text, hit points aside, and pushed
                // as a quick update at the end.
                if ("CUR_HitPoints" == tag) {
                    if (string.IsNullOrEmpty(tb.Text)) {
                        _workspace.SetTextString(tag, string.Empty);
                    }
                    else {
                        var maxVal = _workspace.GetCharStat("Hit Points");
                        var curVal = _parent.ToInt(tb.Text);
                        if (curVal == 0 && "0" != tb.Text.Trim()) {
                            _workspace.SetTextString(tag, tb.Text);
                        }
                        else {
                            // Hit points are stored as the difference from the maximum. Example:
                            // maximum 40, typed 25 stores "15", and typed 0 stores "40". Text that
                            // is no number is stored as typed instead.
                            _workspace.SetTextString(tag, (maxVal - curVal).ToString());
                        }
                    }
                }
                else {
                    _workspace.SetTextString(tag, tb.Text);
                }
                isUpdated = true;
                MakeDirty();
            }
            else if (_workspace.HasRights()) {
                // These stats get a user edit on the stat itself; for example AC 18 typed as 20
                // offers +2 on "AC".
                var statNames = new List<string>
                                    {
                                        "Initiative", "AC", "Fortitude Defense", "Reflex Defense", "Will Defense", "Speed", "Hit Points", "Healing Surges"
                                    };
                var scoreNames = new List<string>
                                     {"Strength", "Constitution", "Dexterity", "Intelligence", "Wisdom", "Charisma"};
                var diffVal = 0;
                if (statNames.Contains(tag)) {
                    _statOrigVal = _workspace.GetCharStat(tag).ToString();
                    diffVal = _parent.ToInt(tb.Text) - _workspace.GetCharStat(tag);
                    if (diffVal == 0) {
                        return;
                    }
                    _statQuickUpdate = false;
                    OpenUserEditPopup(tag, diffVal);
                }
                else if (scoreNames.Contains(tag)) {
                    // The ability's position in scoreNames is its score index, and its base score
                    // is set directly without a popup.
                    var idx = scoreNames.IndexOf(tag);
                    var baseScore = (int)_workspace.score_base((uint)idx);
                    var curScore = (int)_workspace.score_value((uint)idx);
                    var specScore = _parent.ToInt(tb.Text);
                    if (specScore == curScore) {
                        return;
                    }
                    // The new base keeps other bonuses: base 14, current 16 and typed 18 give a
                    // new base of 16, so the score reads 18. A result below 1 puts the current
                    // score back in the box.
                    diffVal = specScore - curScore + baseScore;
                    if (diffVal < 1) {
                        tb.Text = curScore.ToString();
                        return;
                    }
                    _workspace.set_score((uint)idx, (uint)diffVal);
                    MakeDirty();

                    // A full, not quick, update follows the base score change.
                    UpdateWorkspace(false);
                }
            }
        
            // Only CUR_ edits reach here with isUpdated set; stat edits are pushed when the popup
            // is accepted.
            if (isUpdated) {
                UpdateWorkspace(true);
            }
        }
        public void TaggedCheckBox_Changed(object sender, RoutedEventArgs e) {
            var cb = sender as CheckBox;
            if (null == cb) return;

            var tag = cb.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;

            var _rightsObtained = _workspace.HasRights();
            var isUpdated = false;
            var quickUpdate = false;
            // Only CUR_ and USAGE_ tags are stored, as "true" or "false"; other tags change
            // nothing.
            if (tag.StartsWith("CUR_") || tag.StartsWith("USAGE_")) {
                _workspace.SetTextString(tag, cb.IsChecked.Value ? "true" : "false");
                isUpdated = true;
                quickUpdate = true;
                MakeDirty();
            }
            if (isUpdated) {
                UpdateWorkspace(quickUpdate);
            }
        }

        /// <summary>
        /// Refactor of experience Handler - this method will pass it over to the CharBuilder
        /// if possible, so that that's done in realtime instead of being a 'stale' change.
        /// </summary>
        public void UpdateWorkspace(bool quickUpdate){
            // When the builder cannot take the change, the sheet is marked dirty.
            if (!_parent.UpdateCharBuilder(quickUpdate)) {
                // hm... if for some reason the Manager *can't* get the info back to the
                // Builder, then it's 'lost'... until we save/reopen the file.
                MakeDirty();
                // For a full update the workspace and sheet are then refreshed here instead.
                if(!quickUpdate) {
                    _workspace.Update(); Update();
                }
            }
        }
        #endregion

        #region Add/Modify stat editing

        public void OpenUserEditPopup(string statEdit, int diffVal) {
            // Shows the stat and signed difference, clears the note, and keeps the pending edit
            // for Accept.
            UserEditChangesText.Text = "Granting '" + statEdit + "' a " + GeneralHelpers.BonusFormat(diffVal);
            UserEditNote.Text = String.Empty;
            _statToEdit = statEdit;
            _statDiffVal = diffVal;
            UserEditStatPopup.Visibility = Visibility.Visible;
        }

        private void HandleUserEditCancel_Clicked(object sender, RoutedEventArgs e) {
            UserEditStatPopup.Visibility = Visibility.Hidden;
            _statToEdit = String.Empty;
            _statDiffVal = 0;
            // Cancel puts the box back to its original value when one was kept, then clears the
            // pending edit.
            if (null != _statTextBox && (!string.IsNullOrEmpty(_statOrigVal))) {
                _statTextBox.Text = _statOrigVal;
            }
            _statOrigVal = String.Empty;
            _statTextBox = null;
        }

        private void HandleUserEditAccept_Clicked(object sender, RoutedEventArgs e) {
            // With no stat or a zero difference, Accept does nothing and the popup stays open.
            if (String.IsNullOrEmpty(_statToEdit) || _statDiffVal == 0) {
                return;
            }
            _workspace.UserEditStatAdd(_statToEdit, null, _statDiffVal, UserEditNote.Text);
            MakeDirty();
            // Every caller here sets _statQuickUpdate false, so accepting an edit runs a full
            // update.
            UpdateWorkspace(_statQuickUpdate);
            UserEditStatPopup.Visibility = Visibility.Hidden;
        }
        #endregion
        #endregion

        #region Mouse and Resizing
        public void WrappedText_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            // Only while panels are unlocked: the grid's first DockPanel child is shown on enter
            // and collapsed on leave.
            if (MobilePanelsLocked) return;

            var g = sender as Grid;
            if (null == g) return;
            DockPanel resizePanel = null;
            for (int c = 0; c < g.Children.Count; c++) {
                resizePanel = g.Children[c] as DockPanel;
                if (resizePanel != null) {
                    break;
                }
            }
            if (null == resizePanel) {
                return;
            }
            resizePanel.Visibility = Visibility.Visible;
        }

        public void WrappedText_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            if (MobilePanelsLocked) return;

            var g = sender as Grid;
            if (null == g) return;
            DockPanel resizePanel = null;
            for (int c = 0; c < g.Children.Count; c++) {
                resizePanel = g.Children[c] as DockPanel;
                if (resizePanel != null) {
                    break;
                }
            }
            if (null == resizePanel) {
                return;
            }
            resizePanel.Visibility = Visibility.Collapsed;
        }

        public void WrappedText_MouseDown(object sender, System.Windows.Input.MouseEventArgs e) {
            if (MobilePanelsLocked) return;

            // A drag starts only when panels are unlocked and the sender is a Grid.
            _curMouseGrid = sender as Grid;
            if (null == _curMouseGrid) return;

            // The start point is recorded before the bottom-edge test.
            _startDragPoint = e.GetPosition(_parent);

            // A resize begins only in the bottom 20 units of the grid; the move and up handlers go
            // on the parent window so the drag keeps going outside the grid.
            if (e.GetPosition(_curMouseGrid).Y < _curMouseGrid.ActualHeight - 20)
                return;
            _origSize = _curMouseGrid.ActualHeight;
            _parent.MouseMove += WrappedText_MouseMove;
            _parent.MouseLeftButtonUp += WrappedText_MouseUp;
        }

        public void WrappedText_MouseUp(object sender, System.Windows.Input.MouseEventArgs e) {
            _parent.MouseMove -= WrappedText_MouseMove;
            _parent.MouseLeftButtonUp -= WrappedText_MouseUp;
            _curMouseGrid = null;
            // Releases capture, detaches the window handlers and saves the new height with the
            // layout.
            e.MouseDevice.Capture(null);
            SaveLayoutData();
        }

        public void WrappedText_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            // A released button ends the drag; the rest of this call then returns at the null grid
            // check.
            if (e.LeftButton != MouseButtonState.Pressed) {
                WrappedText_MouseUp(sender, e);
            }
            Point curPoint = e.GetPosition(_parent);
            double deltaY = _startDragPoint.Y - curPoint.Y;
            if (deltaY != 0) {
                if (null == _curMouseGrid) return;
                var resizePanel = _curMouseGrid.DataContext as PanelDataModelResizable;
                if (resizePanel == null) {
                    return;
                }
                
                //scale the delta
                int scale = resizePanel.ParentPage.GetZoomLevel();

                // The window movement is divided by the page zoom, then clamped to 20..750.
                // Example: start 200, drag down 30 at zoom 150 gives 200 + 30*100/150 = 220.
                double newHeight = _origSize - deltaY * (100.0 / scale);
                if (newHeight < 20) {
                    newHeight = 20;
                }
                else if (newHeight > 750) {
                    newHeight = 750;
                }

                resizePanel.Height = newHeight;
            }
        }

        public void Portrait_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) { 
            // Down and wheel handlers are attached only while the pointer is over the portrait and
            // removed on leave.
            var g = sender as FrameworkElement;
            if (g == null) return;
            g.MouseLeftButtonDown += Portrait_MouseDown;
            g.MouseWheel += Portrait_MouseWheel; 
        }

        public void Portrait_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            var g = sender as FrameworkElement;
            if (g == null) return;
            g.MouseLeftButtonDown -= Portrait_MouseDown;
            g.MouseWheel -= Portrait_MouseWheel; 
        }

        public void Portrait_Rescale(object sender, SizeChangedEventArgs e) {
            // Computes the zoom range for the portrait image and applies the stored or fitted zoom
            // and pan.
            _curMouseGrid = sender as Grid;
            if (_curMouseGrid == null) return;
            var dataComp = _curMouseGrid.DataContext as PanelModelPortrait;
            if (dataComp == null) return;

            // Children[1] must be a Border whose child is an Image with a BitmapSource; anything
            // else returns early.
            var border = _curMouseGrid.Children[1] as Border;
            if (border==null) return;
            _curViewSize.X = border.ActualWidth;
            _curViewSize.Y = border.ActualHeight;

            var img = border.Child as Image;
            if (img == null) return;
            _curImageSize.X = img.ActualWidth;
            _curImageSize.Y = img.ActualHeight;

            var imgsrc = img.Source as BitmapSource;
            if (imgsrc == null) return;

            // The ratio of the image DPI to WPF's 96 units per inch; a 144 DPI image gives 1.5.
            var xDesiredScale = 1.0;
            if (imgsrc.DpiX != 96) {
                xDesiredScale = imgsrc.DpiX / 96;
            }
            // Fixed amounts are taken off the grid size to give the space the image is fitted
            // into.
            double gridWidth = _curMouseGrid.ActualWidth - 13 - 19 - 2;
            double gridHeight = _curMouseGrid.ActualHeight - 25 - 27 - 2;
            double fitScale = 0;
            // The fit scale follows whichever side overflows the space more.
            if ((imgsrc.PixelWidth * xDesiredScale - gridWidth) > (imgsrc.PixelHeight * xDesiredScale - gridHeight) ) {
                fitScale = gridWidth / imgsrc.PixelWidth * xDesiredScale;
            }
            else {
                fitScale = gridHeight / imgsrc.PixelHeight * xDesiredScale;
            }
            // Example: a fit of 0.5 at ratio 1 gives a range of 0.5..2 and a step of (2-0.5)/12 =
            // 0.125, so 12 wheel steps span the range.
            if (fitScale < 1) {
                dataComp.MinScale = fitScale;
                dataComp.MaxScale = 2 * xDesiredScale;
                dataComp.ScaleIncrement = (2 * xDesiredScale - fitScale) / 12;
            }
            else {
                dataComp.MinScale = 0.25 * xDesiredScale;
                dataComp.MaxScale = fitScale;
                dataComp.ScaleIncrement = (fitScale - 0.25 * xDesiredScale) / 12;
            }
            var oldLeftMargin = 0.0;
            var oldTopMargin = 0.0;
            var oldScale = 0.0;
            // With SizeChanged arguments the stored zoom and margins are read back in invariant
            // culture, as PortraitSaveValues writes them; with null arguments the margins start at
            // 0, the zoom at the fit scale, and they are saved below.
            if (e != null)
            {
            oldLeftMargin = NumberHelpers.TryParseDoubleInvariant(_workspace.GetTextString("PortraitLeftMargin"));
            oldTopMargin = NumberHelpers.TryParseDoubleInvariant(_workspace.GetTextString("PortraitTopMargin"));
            oldScale = NumberHelpers.TryParseDoubleInvariant(_workspace.GetTextString("PortraitZoomScale"));
            }

            // No stored or a non-positive zoom falls back to the fit scale.
            if (oldScale <= 0) {
                oldScale = fitScale;
            }

            dataComp.ScaleFactor = oldScale;
            dataComp.PanMargin = new Thickness(oldLeftMargin, oldTopMargin, 0, 0);

            // IsScaled is set before calling the wheel handler so it does not call back here; null
            // arguments clamp the zoom and pan without a scroll step.
            dataComp.IsScaled = true;
            Portrait_MouseWheel(sender, null);

            if (e == null) {
                PortraitSaveValues(dataComp);
            }
        }

        public void Portrait_MouseDown(object sender, System.Windows.Input.MouseEventArgs e) {
            _curMouseGrid = sender as Grid;
            if (_curMouseGrid == null) return;
            var dataComp = _curMouseGrid.DataContext as PanelModelPortrait;
            if (dataComp == null) return;

            // Move and up go on the parent window so the pan continues outside the portrait.
            _parent.MouseMove += Portrait_MouseMove;
            _parent.MouseLeftButtonUp += Portrait_MouseUp;

            // The drag is measured from this margin and point; PortraitTranslate applies the total
            // movement.
            _oldMargin = dataComp.PanMargin;
            _startDragPoint = e.GetPosition(_parent);

            var border = _curMouseGrid.Children[1] as Border;
            if (border == null) return;
            _curViewSize.X = border.ActualWidth;
            _curViewSize.Y = border.ActualHeight;

            var img = border.Child as Image;
            if (img == null) return;
            _curImageSize.X = img.ActualWidth;
            _curImageSize.Y = img.ActualHeight;
        }

        public void Portrait_MouseUp(object sender, System.Windows.Input.MouseEventArgs e) {
            _parent.MouseMove -= Portrait_MouseMove;
            _parent.MouseLeftButtonUp -= Portrait_MouseUp;
            e.MouseDevice.Capture(null);
            // The final zoom and pan are saved to the workspace.
            PortraitSaveValues(null);
            _curMouseGrid = null;
        }

        public void Portrait_MouseWheel(object sender, MouseWheelEventArgs e) {
            var g = sender as Grid;
            if (g == null) return;
            var dataComp = g.DataContext as PanelModelPortrait;
            if (dataComp == null) return;

            // The first wheel use computes the range.
            if (!dataComp.IsScaled) {
                Portrait_Rescale(sender, null);
            }
            double lowerScale = dataComp.MinScale;
            double upperScale = dataComp.MaxScale;
            double scalePad = dataComp.ScaleIncrement;
            // With bounds or step not positive nothing changes.
            if (lowerScale <= 0 || upperScale <= 0 || scalePad <= 0) {
                return;
            }

            double newScale = 0;
            newScale = dataComp.ScaleFactor;

            double scrollAmt = e == null ? 0 : e.Delta;

            // Scrolling up, a positive Delta, zooms out by one step and scrolling down zooms in,
            // then the result is clamped. Example: 1.0 with step 0.125, scrolled down, becomes
            // 1.125.
            if (scrollAmt > 0) {
                newScale -= scalePad;
            }
            else if (scrollAmt < 0) {
                newScale += scalePad;
            }
            if (newScale < lowerScale) {
                newScale = lowerScale;
            }
            else if (newScale > upperScale) {
                newScale = upperScale;
            }

            dataComp.ScaleFactor = newScale;
            if (e != null) {
                e.Handled = true;
            }

            // The pan is re-clamped to the new size without moving.
            _oldMargin = dataComp.PanMargin;
            PortraitTranslate(0, 0, dataComp);
            PortraitSaveValues(dataComp);


        }

        /// <summary>
        /// Each move sets the margin from the fixed start margin minus the total movement since
        /// mouse-down.
        /// </summary>
        public void Portrait_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            if (e.LeftButton != MouseButtonState.Pressed) {
                Portrait_MouseUp(sender, e);
            }
            Point curPoint = e.GetPosition(_parent);
            double deltaX = _startDragPoint.X - curPoint.X;
            double deltaY = _startDragPoint.Y - curPoint.Y;
            PortraitTranslate(deltaX, deltaY, null);

        }

        public void PortraitTranslate(double deltaX, double deltaY, PanelModelPortrait model){
            if (null == model) {
                // Without a model, the grid of the current drag supplies it.
                if (null == _curMouseGrid) return;
                model = _curMouseGrid.DataContext as PanelModelPortrait;
                if (null == model) return;
            }
            var scale = model.ScaleFactor;

            // _curImageSize and _curViewSize are the sizes captured by the last rescale or
            // mouse-down.
            double scaledWidth = _curImageSize.X * scale;
            double scaledHeight = _curImageSize.Y * scale;

            double newX = 0;
            // Panning is allowed only along a side where the scaled image is larger than the view,
            // and the margin stays between view minus image and 0. Example: image 400 wide in a
            // 300 view allows -100..0, so moving 50 left from -80 gives -130, clamped to -100.
            if (scaledWidth > _curViewSize.X) {
                newX = _oldMargin.Left - deltaX;
                if (newX > 0) {
                    newX = 0;
                }
                else if (newX < 0 - scaledWidth + _curViewSize.X) {
                    newX = 0 - scaledWidth + _curViewSize.X;
                }
            }
            // The same vertical rule; a side that fits is pinned at 0.
            double newY = 0;
            if (scaledHeight > _curViewSize.Y) {
                newY = _oldMargin.Top - deltaY;
                if (newY > 0) {
                    newY = 0;
                }
                else if (newY < 0 - scaledHeight + _curViewSize.Y) {
                    newY = 0 - scaledHeight + _curViewSize.Y;
                }
            }
            model.PanMargin = new Thickness(newX, newY, 0, 0);
        }

        public void PortraitSaveValues(PanelModelPortrait model) {
            if (null == model) {
                if (null == _curMouseGrid) return;
                model = _curMouseGrid.DataContext as PanelModelPortrait;
                if (null == model) return;
            }

            _oldMargin = model.PanMargin;
            // Written in invariant culture so Portrait_Rescale parses them back whatever the
            // locale, then pushed as a quick update.
            _workspace.SetTextString("PortraitZoomScale", model.ScaleFactor.ToString(CultureInfo.InvariantCulture));
            _workspace.SetTextString("PortraitLeftMargin", _oldMargin.Left.ToString(CultureInfo.InvariantCulture));
            _workspace.SetTextString("PortraitTopMargin", _oldMargin.Top.ToString(CultureInfo.InvariantCulture));
            UpdateWorkspace(true);
        }

        public void CSPortrait_MouseDown(object sender, System.Windows.Input.MouseEventArgs e) {
            var g = sender as Grid;
            if (null == g) return;

            // The CSPortrait path keeps its pan in CSPortrait.Margin and its zoom bounds in class
            // fields.
            portrait = g.DataContext as CSPortrait;
            _parent.MouseMove += CSPortrait_MouseMove;
            _parent.MouseLeftButtonUp += CSPortrait_MouseUp;

            _curMouseGrid = g;
            _startDragPoint = e.GetPosition(_parent);
        }

        public void CSPortrait_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) { 
            if (e.LeftButton != MouseButtonState.Pressed) {
                CSPortrait_MouseUp(sender, e);
            }
            Point curPoint = e.GetPosition(_parent);
            double deltaX = _startDragPoint.X - curPoint.X;
            double deltaY = _startDragPoint.Y - curPoint.Y;
            // The start point moves with each event, so each delta is the movement since the last
            // move and is applied to the current margin.
            _startDragPoint = curPoint;

            CSPortraitTranslate(deltaX, deltaY);
        }

        public void CSPortrait_MouseUp(object sender, System.Windows.Input.MouseEventArgs e) {
            _parent.MouseMove -= CSPortrait_MouseMove;
            _parent.MouseLeftButtonUp -= CSPortrait_MouseUp;
            e.MouseDevice.Capture(null);
            _curMouseGrid = null;
        }

        public void CSPortraitTranslate(double deltaX, double deltaY){

            if (null == portrait) return;         // We don't have to have one... but it's odd
            if (null == _curMouseGrid) return;

            double scale = portrait.ScaleFactor;

            var source = portrait.Source;
            // Uses source pixels times the scale, without the DPI ratio.
            double scaledWidth = source.PixelWidth * scale;
            double scaledHeight = source.PixelHeight * scale;

            // The view is Children[1] as a Grid; the same clamp as PortraitTranslate keeps the
            // margin between view minus image and 0.
            var grid = _curMouseGrid.Children[1] as Grid;
            if (null == grid) return;
            _curViewSize.X = grid.ActualWidth;
            _curViewSize.Y = grid.ActualHeight;

            Thickness curMargin = portrait.Margin;
            double newX = 0;
            if (scaledWidth > _curViewSize.X) {
                newX = curMargin.Left - deltaX;
                if (newX > 0) {
                    newX = 0;
                }
                else if (newX < 0 - scaledWidth + _curViewSize.X) {
                    newX = 0 - scaledWidth + _curViewSize.X;
                }
            }
            double newY = 0;
            if (scaledHeight > _curViewSize.Y) {
                newY = curMargin.Top - deltaY;
                if (newY > 0) {
                    newY = 0;
                }
                else if (newY < 0 - scaledHeight + _curViewSize.Y) {
                    newY = 0 - scaledHeight + _curViewSize.Y;
                }
            }
            portrait.Margin = new Thickness(newX, newY, 0, 0);
        }

        public void CSPortrait_SizeChanged(object sender, SizeChangedEventArgs e) {
            _curMouseGrid = sender as Grid;
            if (null == _curMouseGrid) {
               return;
            }
            // _curMouseGrid is set just above, as CSPortraitSize requires.
            CSPortraitSize();
        }

        public void CSPortraitSize() {
            // Reads the grid set by the caller, so _curMouseGrid must be set first; bounds are
            // computed as in Portrait_Rescale but over the whole inner grid.
            portrait = _curMouseGrid.DataContext as CSPortrait;

            if (null == portrait) {
                return;
            }
            var grid = _curMouseGrid.Children[1] as Grid;
            if (null == grid) return;

            var source = portrait.Source;

            if (null == source) {
                return;
            }
            double xDesiredScale = 1.0;
            if (source.DpiX != 96) { 
                xDesiredScale = source.DpiX / 96;
            }

            double gridWidth = grid.ActualWidth;
            double gridHeight = grid.ActualHeight;

            double fitScale = 0;
            if ((source.PixelWidth * xDesiredScale - gridWidth) > (source.PixelHeight * xDesiredScale - gridHeight)) {
                fitScale = gridWidth / source.PixelWidth * xDesiredScale;
            }
            else {
                fitScale = gridHeight / source.PixelHeight * xDesiredScale;
            }
            if (fitScale < 1) {
                lowerScale = fitScale;
                upperScale = 2 * xDesiredScale;
                ScaleIncrement = (2 * xDesiredScale - fitScale) / 12;
            }
            else {
                lowerScale = 0.25 * xDesiredScale;
                upperScale = fitScale;
                ScaleIncrement = (fitScale - 0.25 * xDesiredScale) / 12;
            }
            
            // The current scale is clamped into the new bounds.
            if (portrait.ScaleFactor < lowerScale) {
                portrait.ScaleFactor = lowerScale;
            }
            else if (portrait.ScaleFactor > upperScale) {
                portrait.ScaleFactor = upperScale;
            }
        }

        public void CSPortrait_MouseWheel(object sender, MouseWheelEventArgs e) {
            var g = sender as Grid;
            _curMouseGrid = g;
            
            if (null == g) return;
            var model = g.DataContext as CSPortrait;
            if (null == model) return;

            // Bounds are refreshed before each step since the view may have resized.
            CSPortraitSize();

            var scaleFactor = model.ScaleFactor;

            // A positive Delta zooms out by one step, any other zooms in.
            scaleFactor += e.Delta > 0 ? -ScaleIncrement : ScaleIncrement;
            
            if(scaleFactor < lowerScale){
                scaleFactor = lowerScale;
            }else if(scaleFactor > upperScale){
                scaleFactor = upperScale;
            }
            
            model.ScaleFactor = scaleFactor;
            // The pan is re-clamped for the new scale without moving.
            CSPortraitTranslate(0, 0);
            e.Handled = true;
        }
        #endregion
    }
}
