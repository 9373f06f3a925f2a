/*
 * Displays one sheet page in one of three modes chosen by the page style: columns of mobile
 * panels, a grid of power cards, or journal items. For panel pages the layout is an array of
 * string lists, one per column, whose first string is a GridLength text for the width and whose
 * other strings are serialized panels. ApplyLayout builds columns and panels from it,
 * GetCurrentLayout reads the same shape back, and the parent display saves it after changes.
 * Column 0 is a holder spanning the whole grid, while layout column i maps to SheetGrid column
 * definition i - 1, with splitters between them. Update rebuilds once after LayoutPage is assigned
 * and otherwise refreshes each panel, while card pages reposition their cards instead.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Collections.Generic;
using System.Windows.Media.Animation;
using D20RulesEngine;

namespace CharTracker
{
    /// <summary>
    /// UserControl that displays a single sheet of paper
    /// </summary>
    public partial class PageLayout : UserControl
    {
        /// <summary>
        /// Registered as a dependency property so it can be set through bindings; it starts as
        /// null.
        /// </summary>
        public static readonly DependencyProperty JournalEntriesProperty = DependencyProperty.Register("JournalEntries",
                                                                                                        typeof(System.Collections.IEnumerable),
                                                                                                        typeof(PageLayout),
                                                                                                        new UIPropertyMetadata(null));

        /// <summary>
        /// Special columns
        /// </summary>
        private const int m_specialColumns = 1;

        private CharacterSheet.PageStyle _baseStyle;
        private CharacterSheet.LayoutStyle _layoutStyle = CharacterSheet.LayoutStyle.Portrait;

        private bool _isDisplayed = true;
        private bool _isBlankPage;
        private int m_columnsInUse = 1;

        /// <summary>
        /// Layout still to apply or last applied; GetDefaultLayout gives null for card and journal
        /// pages, which never apply it.
        /// </summary>
        private List<string>[] _layoutPage;

        /// <summary>
        /// Grid row used by the holders of layout columns 1 and above; the column 0 holder sits in
        /// row 0.
        /// </summary>
        private int m_primaryRow = 1;

        /// <summary>
        /// Card grid size, filled by SetCardMeasure; both stay 0 until it runs, so MaxNumCards is 0
        /// and PlaceCards positions nothing.
        /// </summary>
        private int _cardsWide;
        private int _cardsHigh;
        /// <summary>
        /// False until Update applies _layoutPage; assigning LayoutPage clears it again.
        /// </summary>
        private bool _layoutApplied;

        private List<PowerCard> _powerCards = new List<PowerCard>();
        /// <summary>
        /// Entry i is the StackPanel holding layout column i; it grows through the constructor and
        /// AddGridColumn and can keep more entries than the current layout uses.
        /// </summary>
        private List<StackPanel> _columns;
        private D20Workspace _workspace;
        private CharacterSheetDisplay _parent;

        public CharacterSheet.PageStyle BaseStyle { get { return this._baseStyle; } }
        public CharacterSheet.LayoutStyle LayoutStyle { get { return this._layoutStyle; } }

        public bool IsDisplayed
        {
            get { return this._isDisplayed; }
            set { this._isDisplayed = value; }
        }

        public bool IsBlankPage
        {
            get { return this._isBlankPage; }
            set { this._isBlankPage = value; }
        }

        public List<string>[] LayoutPage
        {
            get { return this._layoutPage; }
            set
            {
                _layoutPage = value;
                _layoutApplied = false;
            }
        }
        public List<PowerCard> PowerCards
        {
            get { return this._powerCards; }
            set
            {
                _powerCards = value;
                // The page keeps the assigned list as its cards, so a later Update places them again.
                PlaceCards();
            }
        }
        public System.Collections.IEnumerable JournalEntries
        {
            get { return (System.Collections.IEnumerable)GetValue(JournalEntriesProperty); }
            set { SetValue(JournalEntriesProperty, value); }
        }
        public int MaxNumCards { get { return _cardsHigh * _cardsWide; } }
        public List<StackPanel> Columns { get { return _columns; } set { _columns = value; } }
        public D20Workspace Workspace { get { return _workspace; } }
        public CharacterSheetDisplay ParentDisplay { get { return _parent; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public PageLayout(CharacterSheet.PageStyle style, CharacterSheet.LayoutStyle layout, int zoomPercent, CharacterSheetDisplay parent)
        {
            // Runs first because the named elements used below, such as SheetTransform and the
            // grids, are created by it.
            this.InitializeComponent();
            
            // set zoom level
            this.SetZoomLevel(zoomPercent);

            // Save references
            this._parent = parent;
            this._workspace = parent.Workspace;

            _layoutPage = GetDefaultLayout(style);
            _baseStyle = style;
            if (CharacterSheet.PageStyle.Journals == style)
                layout = CharacterSheet.LayoutStyle.Portrait; // journals display as portrait only

            // Landscape widens both grids; portrait keeps the sizes given in XAML and the default
            // Portrait style.
            if (CharacterSheet.LayoutStyle.Landscape == layout)
            {
                PrintWrapperGrid.Width = 993;
                ContentGrid.Width = 993;
                PrintWrapperGrid.Height = 754;
                ContentGrid.Height = 744;

                _layoutStyle = layout; // save
            }

            if (CharacterSheet.PageStyle.PowerCards == style)
            {
                SheetGrid.Visibility = Visibility.Collapsed;
                CardGrid.Visibility = Visibility.Visible;
                JournalItems.Visibility = Visibility.Collapsed;
            }
            else if (CharacterSheet.PageStyle.Journals == style)
            {
                SheetGrid.Visibility = Visibility.Collapsed;
                CardGrid.Visibility = Visibility.Collapsed;
                JournalItems.Visibility = Visibility.Visible;
            }
            else
            {
                // Create a collection
                _columns = new List<StackPanel>();

                // Create the first column, add it to the main page
                StackPanel s = CreateMobilePanelHolder(0, 0, false);
                // This holder, in row 0 and column 0, becomes layout column 0; AddGridColumn later
                // spans it across every grid column.
                _columns.Add(s);
            }

            SetPageNumberVisibility(parent.ShowPageNumbers);
        }

        public void SetPageNumberVisibility(bool visible)
        {
            this.PageInfoPanel.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }

        #region Layout functions
        /// <summary>
        /// Update
        /// </summary>
        public void Update()
        {
            // Card and journal pages have no panel columns, so they only place cards.
            if (_baseStyle != CharacterSheet.PageStyle.PowerCards && _baseStyle != CharacterSheet.PageStyle.Journals)
            {
                bool assignedTypes = false;

                // if the layout style has changed
                if (_layoutApplied == false)
                {
                    _layoutApplied = true;
                    assignedTypes = true;
                    // No separate panel refresh is needed on this pass, since AddCharacterPanel
                    // refreshes the data model of each panel it creates.
                    this.ApplyLayout();
                }

                // if type has already been assigned
                if (!assignedTypes)
                {
                    // Update each panel
                    foreach (StackPanel panel in _columns)
                    {
                        foreach (UIElement element in panel.Children)
                        {
                            MobilePanel mobilePanel = element as MobilePanel;
                            if (mobilePanel != null)
                                mobilePanel.Update();
                        }
                    }
                }
            }
            else
            {
                PlaceCards();
            }
        }
        /// <summary>
        /// Reshapes the sheet to the given layout: adds missing grid columns, sets widths for
        /// columns 1 and above, creates the listed panels, collapses columns beyond the layout to
        /// zero width and hides every panel the columns held before, then optionally animates the
        /// width changes and saves the layout.
        /// </summary>
        public void ApplyLayout(List<string>[] layout, bool animateLayoutChange)
        {
            // Counts holders before any are added, including column 0; columns at or past this
            // count need a new grid column.
            int oldColumnSize = _columns.Count;

            // Set Gridlength for columns
            m_columnsInUse = layout.GetLength(0);

            // Covers both old and new columns so a smaller layout still reaches the surplus ones,
            // e.g. going from 5 holders to a 4-column layout visits i = 4 to collapse it.
            int maxColumns = Math.Max(m_columnsInUse, oldColumnSize);
            double[] oldColumnWidths = new double[maxColumns];

            // Widths are captured before any change so the animation can start from them; index 0
            // stays 0 because column 0 has no definition of its own, and columns added now also
            // start from 0.
            for (int i = 1; i < oldColumnSize; i++)
            {
                oldColumnWidths[i] = SheetGrid.ColumnDefinitions[i - 1].ActualWidth;
            }

            for (int i = 0; i < maxColumns; i++)
            {
                int panelsInColumn = 0;
                // Counted before new panels are appended, so the indexes below this count are
                // exactly the old panels that the loop further down hides.
                int oldPanelCount = i >= _columns.Count ? 0 : _columns[i].Children.Count;
                if (i < m_columnsInUse)
                {
                    // For i of 1 or more, the width in columnLayout[0] goes to grid column i - 1;
                    // column 0 ignores its width entry.
                    List<string> columnLayout = layout[i];

                    // If we've added a column beyond what's specified by this layout, add it & compensate for the spacing
                    if (i >= oldColumnSize)
                    {
                        // Columns are visited in order and each visit past the old count adds one
                        // holder, so the new holder lands at index i.
                        this.AddGridColumn();
                    }

                    // The first element is the size of the column (not used with i == 0)
                    if (1 <= i)
                    {
                        // Get width for column
                        string width = columnLayout[0];

                        // Set it
                        SheetGrid.ColumnDefinitions[(i - 1)].Width = (GridLength)new GridLengthConverter().ConvertFromInvariantString(width);
                    }

                    // Set panels (first element is the size of the column, so skip it)
                    for (int j = 1; j < columnLayout.Count; j++)
                    {
                        string identifier = null;

                        // At most two parts, split at the first ';': "SKILLS;Expanded=False" gives
                        // the name "SKILLS" and the settings "Expanded=False", and any later ';'
                        // stays in the settings.
                        string[] information = columnLayout[j].Split(";".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                        string panelName = information[0];
                        string additionalInformation = information.Length > 1 ? information[1] : string.Empty;

                        // Try to parse the enum; on error, move on
                        PanelTypes type;
                        try
                        {
                            // Matching ignores case; a name that is not a PanelTypes member skips
                            // that entry without stopping the rest.
                            type = (PanelTypes)Enum.Parse(typeof(PanelTypes), panelName, true);
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        // Add panel
                        AddCharacterPanel(type, identifier, i, animateLayoutChange, additionalInformation);
                    }
                }
                else
                {
                    if (1 <= i) // Column 0 cannot be removed
                    {
                        // A column left out of the new layout keeps its holder but shrinks to zero
                        // width.
                        SheetGrid.ColumnDefinitions[i - 1].Width = new GridLength(0);
                    }
                }

                // Hide the panels the column held before this layout was applied
                while (panelsInColumn < oldPanelCount)
                {
                    // Hides by index through the panel's own hide handler; children that are not
                    // MobilePanels are passed over.
                    MobilePanel panel = _columns[i].Children[panelsInColumn] as MobilePanel;
                    if (panel != null)
                    {
                        panel.HandleHideClick();
                    }
                    panelsInColumn++;
                }
            }

            #region Animate the layout changes
            if (animateLayoutChange)
            {
                // Need to finish whatever layout was processing
                SheetGrid.UpdateLayout();

                for (int i = 1; i < maxColumns; i++)
                {
                    int gridColumn = i - 1;
                    double startLength = oldColumnWidths[i];
                    // UpdateLayout above makes ActualWidth reflect the new widths before they are
                    // read here as end values.
                    double endLength = SheetGrid.ColumnDefinitions[gridColumn].ActualWidth;

                    DoubleAnimation animation = new DoubleAnimation(startLength, endLength, TimeSpan.FromMilliseconds(400));
                    // Stop drops the animated value at the end, and Completed then clears both
                    // limits so the width setting alone decides the size again.
                    animation.FillBehavior = FillBehavior.Stop;
                    animation.Completed += (s, e) =>
                    {
                        SheetGrid.ColumnDefinitions[gridColumn].MinWidth = 0;
                        SheetGrid.ColumnDefinitions[gridColumn].MaxWidth = double.PositiveInfinity;
                    };

                    // A growing column has its MaxWidth cap raised from the old width to the new
                    // one, a shrinking column has its MinWidth floor lowered; e.g. going from 200
                    // to 300 pixels animates MaxWidth from 200 to 300 over 400 ms.
                    if (oldColumnWidths[i] < SheetGrid.ColumnDefinitions[gridColumn].ActualWidth)
                    {
                        // InExpansion
                        SheetGrid.ColumnDefinitions[gridColumn].BeginAnimation(ColumnDefinition.MaxWidthProperty, animation);
                    }
                    else
                    {
                        // InReduction
                        SheetGrid.ColumnDefinitions[gridColumn].BeginAnimation(ColumnDefinition.MinWidthProperty, animation);
                    }
                }
            }
            #endregion Animate the layout changes

            // Every call saves through the parent display, including the one Update makes for a
            // newly assigned layout.
            this.ParentDisplay.SaveLayoutData();
        }
        public void ApplyLayout()
        {
            // Applies the stored layout without animation; Update calls this once per LayoutPage
            // assignment.
            ApplyLayout(_layoutPage, false);
        }

        /// <summary>
        /// Rebuilds the card grid with as many fixed-size cells as fit the content area and removes
        /// all cards; PlaceCards adds them back.
        /// </summary>
        public void SetCardMeasure()
        {
            // Delete our current rows
            CardGrid.Children.Clear();
            CardGrid.ColumnDefinitions.Clear();
            CardGrid.RowDefinitions.Clear();

            // Add our new definitions
            _cardsHigh = (int)ContentGrid.Height / PowerCard.CardHeightPixels;
            // The double is truncated before integer division, so any remainder is dropped: a
            // 744-pixel height with 250-pixel cards gives 2 rows.
            _cardsWide = (int)ContentGrid.Width / PowerCard.CardWidthPixels;

            for (int i = 0; i < _cardsHigh; i++)
            {
                RowDefinition newRowDef = new RowDefinition();
                newRowDef.Height = new GridLength(PowerCard.CardHeightPixels);
                newRowDef.Height = GridLength.Auto;
                CardGrid.RowDefinitions.Add(newRowDef);
            }

            for (int i = 0; i < _cardsWide; i++)
            {
                ColumnDefinition newColumnDefinition = new ColumnDefinition();
                newColumnDefinition.Width = new GridLength(PowerCard.CardWidthPixels);
                newColumnDefinition.Width = GridLength.Auto;
                CardGrid.ColumnDefinitions.Add(newColumnDefinition);
            }

            // Sized to whole cards, so it can be smaller than the content grid.
            CardGrid.Width = (_cardsWide * PowerCard.CardWidthPixels);
            CardGrid.Height = (_cardsHigh * PowerCard.CardHeightPixels);
        }
        /// <summary>
        /// Each listed card is taken out of any other Grid it sits in, since an element can have
        /// only one parent, and added here; cards no longer listed are removed, and the first
        /// MaxNumCards are placed row by row.
        /// </summary>
        public void PlaceCards()
        {
            // A null list leaves the grid untouched.
            if (_powerCards == null)
                return;

            // Create a list of cards to remove
            List<PowerCard> toRemove = new List<PowerCard>();

            //Add cards
            foreach (PowerCard card in PowerCards)
            {
                if (!CardGrid.Children.Contains(card))
                {
                    // If the card has a parent, remove it from that grid
                    if (card.Parent != null)
                    {
                        Grid oldParent = card.Parent as Grid;
                        oldParent.Children.Remove(card);
                    }

                    // Add it to this gridS
                    CardGrid.Children.Add(card);
                }
            }

            // Mark cards for removal
            foreach (PowerCard card in CardGrid.Children)
            {
                // Collected first and removed afterwards, because removing from Children while
                // enumerating it would throw.
                if (!PowerCards.Contains(card))
                {
                    toRemove.Add(card);
                }
            }

            // Remove cards
            foreach (PowerCard card in toRemove)
            {
                CardGrid.Children.Remove(card);
            }

            // Display cards
            for (int i = 0; i < MaxNumCards; i++)
            {
                // Cards past the slot count stay in the grid but get no position here.
                PowerCard powerCard = i < _powerCards.Count ? _powerCards[i] : null;
                if (powerCard != null)
                {
                    // Slot index to cell: with 3 cards across, card 4 goes to column 4 % 3 = 1 and
                    // row 4 / 3 = 1.
                    Grid.SetColumn(powerCard, i % _cardsWide);
                    Grid.SetRow(powerCard, i / _cardsWide);
                    powerCard.Update();
                }
            }
        }
        #endregion

        #region Panel Manipulation functions
        /// <summary>
        /// Builds a panel through PanelFactory, appends it to the holder of the given layout
        /// column, and refreshes its data model at once so a fresh panel shows current data.
        /// </summary>
        private void AddCharacterPanel(PanelTypes type, string identifier, int column, bool animate, string custString)
        {
            // Create the panel
            MobilePanel panel = PanelFactory.CreatePanelUsingPanelType(_parent.CharBuilderData.Builder, this, type, custString);

            // Add panel to list for updates
            _columns[column].Children.Add(panel);

            ((PanelDataModelBase)panel.Content).UpdatePanel();

            if (animate)
            {
                // Animated insertion is only requested by ApplyLayout when it animates the whole
                // layout change.
                panel.ExpandPanelFromNothing();
            }
        }
        /// <summary>
        /// Creates a vertical StackPanel in the given SheetGrid cell and adds it to the grid; the
        /// caller keeps the returned holder in _columns.
        /// </summary>
        private StackPanel CreateMobilePanelHolder(int row, int column, bool allowDragging)
        {
            StackPanel panel = new StackPanel();
            Grid.SetRow(panel, row);
            Grid.SetColumn(panel, column);
            // A transparent brush, unlike none, lets the empty area of the holder receive mouse
            // hits.
            panel.Background = Brushes.Transparent;

            if (allowDragging)
            {
                // Holders made by AddGridColumn carry this tag; the column 0 holder does not.
                panel.Tag = "MobilePanelHolder";
            }

            panel.Orientation = Orientation.Vertical;
		    SheetGrid.Children.Add(panel);

            return panel;
        }
        #endregion

        #region Multi Column manipulation functions
        /// <summary>
        /// Appends an Auto-width grid column and a holder for it in row m_primaryRow, plus, for
        /// every column but the first, a splitter on its left edge.
        /// </summary>
        private void AddGridColumn()
        {
            // The holder count minus one is the new grid column index, because column 0's holder
            // owns no definition; e.g. with holders for layout columns 0 and 1, the next holder
            // goes to grid column 1.
            int nextColumn = _columns.Count - 1;

            // Add the next column definition
            ColumnDefinition columnDef = new ColumnDefinition();
            columnDef.Width = GridLength.Auto;
            SheetGrid.ColumnDefinitions.Add(columnDef);

            // Add the panel holder
            StackPanel panel = CreateMobilePanelHolder(m_primaryRow, nextColumn, true);

            // If it isn't the first column, add a divider
            if (nextColumn > 0)
            {
                GridSplitter splitter = new GridSplitter();
                Grid.SetRow(splitter, m_primaryRow);
                Grid.SetColumn(splitter, nextColumn);
                // The 5-pixel splitter sits at the left edge of the column, and the holder's
                // 5-pixel left margin below keeps panels clear of it.
                splitter.Width = 5;
                splitter.HorizontalAlignment = HorizontalAlignment.Left;
                splitter.VerticalAlignment = VerticalAlignment.Stretch;
                splitter.Background = Brushes.White;
                splitter.ShowsPreview = true;

                // Bind to resize status
                System.Windows.Data.Binding binding = new System.Windows.Data.Binding("MobilePanelColumnsResizable");
                // The parent display's MobilePanelColumnsResizable value enables or disables
                // dragging.
                binding.Source = this.ParentDisplay;
                splitter.SetBinding(UIElement.IsEnabledProperty, binding);
                // A finished drag changes the column widths, so the layout is saved.
                splitter.DragCompleted += (s, e) => this.ParentDisplay.SaveLayoutData();

                SheetGrid.Children.Add(splitter);

                panel.Margin = new Thickness(5,0,0,0);
            }

            _columns.Add(panel);

            // Column 0's holder is stretched across all definitions after every addition, so it
            // stays full width.
            Grid.SetColumnSpan(_columns[0], SheetGrid.ColumnDefinitions.Count);
        }
        #endregion

        public void SetZoomLevel(int zoomPercent)
        {
            // Values outside 10 to 500 percent throw before the transform is touched.
            if (zoomPercent < 10 || zoomPercent > 500)
                throw new IndexOutOfRangeException("Zoom level is out of range 10-500!");

            // Percent becomes a scale, e.g. 150 gives 1.5 on both axes.
            double zoomValue = zoomPercent / 100.0;
            SheetTransform.ScaleX = zoomValue;
            SheetTransform.ScaleY = zoomValue;
        }

        public int GetZoomLevel()
        {
            // Reads back from the X scale and rounds, so a scale of 1.499999 returns 150.
            return (int)Math.Round(SheetTransform.ScaleX * 100);
        }

        /// <summary>
        /// Builds the layout from what is on screen, in the same shape ApplyLayout reads: one list
        /// per column in use, width text first, then each panel's serialized text.
        /// </summary>
        public List<string>[] GetCurrentLayout()
        {
            // Only the first m_columnsInUse holders are read, so surplus columns collapsed by
            // ApplyLayout are left out.
            List<string>[] deserialized = new List<string>[m_columnsInUse];
            for (int i = 0; i < m_columnsInUse; i++)
            {
                deserialized[i] = new List<string>();

                // Get width
                if (i >= 1)
                {
                    // GridLength.ToString yields "*", "2*", "Auto" or a pixel number in the invariant
                    // culture, and ApplyLayout reads each of them back invariantly.
                    deserialized[i].Add(SheetGrid.ColumnDefinitions[(i - 1)].Width.ToString());
                }
                else
                {
                    // Column 0 has no definition, so a placeholder stands where ApplyLayout
                    // expects a width it will skip.
                    deserialized[i].Add("*");
                }

                // Get column contents
                foreach (UIElement element in this._columns[i].Children)
                {
                    MobilePanel panel = element as MobilePanel;
                    if (panel != null)
                        deserialized[i].Add(panel.Serialize());
                }
            }

            return deserialized;
        }

        /// <summary>
        /// Builds the default layout for a page style.
        /// </summary>
        /// <param name="pageStyle">Style of the page</param>
        /// <returns>List&lt;string&gt;[] storing the sheet information, or null for other styles</returns>
        public static List<string>[] GetDefaultLayout(CharacterSheet.PageStyle pageStyle)
        {
            // Each column list starts with "*", an equal share of the width; column 0 holds a
            // header only on the first portrait and landscape pages, and styles without a case,
            // such as cards and journals, give null.
            List<string>[] layout = null;
            switch (pageStyle)
            {
                case CharacterSheet.PageStyle.Notes:
                    // Notes use four columns, with an empty column 0 and one panel in each of the
                    // others.
                    layout = new List<string>[4];
                    for (int i = 0; i < layout.Length; i++)
                    {
                        layout[i] = new List<string>();
                        layout[i].Add("*");
                    }

                    layout[1].Add(PanelTypes.NOTES_ITEMS.ToString());
                    layout[2].Add(PanelTypes.NOTES_HOUSERULES.ToString());
                    layout[3].Add(PanelTypes.NOTES_STATS.ToString());
                    break;
                case CharacterSheet.PageStyle.PortraitPage1:
                    layout = new List<string>[4];
                    for (int i = 0; i < layout.Length; i++)
                    {
                        layout[i] = new List<string>();
                        layout[i].Add("*");
                    }

                    layout[0].Add(PanelTypes.HEADER.ToString());
                    layout[1].Add(PanelTypes.INITIATIVE.ToString());
                    layout[1].Add(PanelTypes.ABILITY_SCORES.ToString());
                    layout[1].Add(PanelTypes.HIT_POINTS.ToString());
                    layout[1].Add(PanelTypes.SKILLS.ToString());
                    layout[2].Add(PanelTypes.DEFENSES.ToString());
                    layout[2].Add(PanelTypes.ACTION_POINTS.ToString());
                    layout[2].Add(PanelTypes.RACE_FEATURES.ToString());
                    layout[2].Add(PanelTypes.CLASS_FEATURES.ToString());
                    layout[2].Add(PanelTypes.LANGUAGES.ToString());
                    layout[3].Add(PanelTypes.MOVEMENT.ToString());
                    layout[3].Add(PanelTypes.SENSES.ToString());
                    layout[3].Add(PanelTypes.ATTACK_WORKSPACE.ToString());
                    layout[3].Add(PanelTypes.DAMAGE_WORKSPACE.ToString());
                    layout[3].Add(PanelTypes.BASIC_ATTACKS.ToString());
                    layout[3].Add(PanelTypes.FEATS.ToString());
                    break;
                case CharacterSheet.PageStyle.PortraitPage2:
                    layout = new List<string>[4];
                    for (int i = 0; i < layout.Length; i++)
                    {
                        layout[i] = new List<string>();
                        layout[i].Add("*");
                    }

                    layout[1].Add(PanelTypes.POWERS_PANEL.ToString());
                    layout[1].Add(PanelTypes.OTHER_EQUIPMENT.ToString());
                    layout[1].Add(PanelTypes.COINS_AND_WEALTH.ToString());
                    layout[2].Add(PanelTypes.MAGIC_ITEMS_PANEL.ToString());
                    layout[2].Add(PanelTypes.RITUALS.ToString());
                    layout[3].Add(PanelTypes.PORTRAIT.ToString());
                    layout[3].Add(PanelTypes.NOTES_PERSONALITY.ToString());
                    layout[3].Add(PanelTypes.NOTES_APPEARANCE.ToString());
                    layout[3].Add(PanelTypes.NOTES_BACKGROUND.ToString());
                    layout[3].Add(PanelTypes.NOTES_ALLIES.ToString());
                    layout[3].Add(PanelTypes.NOTES_SESSION.ToString());
                    break;
                case CharacterSheet.PageStyle.CustomPortrait:
                    // Custom styles get only the width entries, so the sheet starts with no
                    // panels.
                    layout = new List<string>[4];
                    for (int i = 0; i < layout.Length; i++)
                    {
                        layout[i] = new List<string>();
                        layout[i].Add("*");
                    }
                    break;
                case CharacterSheet.PageStyle.LandscapePage1:
                    // Landscape styles use five columns, one more than portrait.
                    layout = new List<string>[5];
                    for (int i = 0; i < layout.Length; i++)
                    {
                        layout[i] = new List<string>();
                        layout[i].Add("*");
                    }

                    layout[0].Add(PanelTypes.HEADER_LANDSCAPE.ToString());
                    layout[1].Add(PanelTypes.INITIATIVE.ToString());
                    layout[1].Add(PanelTypes.ABILITY_SCORES.ToString());
                    layout[1].Add(PanelTypes.SKILLS.ToString());
                    layout[1].Add(PanelTypes.LANGUAGES_LANDSCAPE.ToString());
                    layout[2].Add(PanelTypes.DEFENSES.ToString());
                    layout[2].Add(PanelTypes.RACE_FEATURES_LANDSCAPE.ToString());
                    layout[2].Add(PanelTypes.CLASS_FEATURES_LANDSCAPE.ToString());
                    layout[3].Add(PanelTypes.MOVEMENT.ToString());
                    layout[3].Add(PanelTypes.SENSES.ToString());
                    layout[3].Add(PanelTypes.ACTION_POINTS.ToString());
                    layout[3].Add(PanelTypes.FEATS_LANDSCAPE.ToString());
                    layout[4].Add(PanelTypes.HIT_POINTS.ToString());
                    layout[4].Add(PanelTypes.ATTACK_WORKSPACE.ToString());
                    layout[4].Add(PanelTypes.DAMAGE_WORKSPACE.ToString());
                    layout[4].Add(PanelTypes.BASIC_ATTACKS.ToString());
                    break;
                case CharacterSheet.PageStyle.LandscapePage2:
                    layout = new List<string>[5];
                    for (int i = 0; i < layout.Length; i++)
                    {
                        layout[i] = new List<string>();
                        layout[i].Add("*");
                    }

                    layout[1].Add(PanelTypes.POWERS_PANEL.ToString());
                    layout[1].Add(PanelTypes.COINS_AND_WEALTH.ToString());
                    layout[2].Add(PanelTypes.MAGIC_ITEMS_PANEL.ToString());
                    layout[3].Add(PanelTypes.NOTES_PERSONALITY.ToString());
                    layout[3].Add(PanelTypes.NOTES_APPEARANCE.ToString());
                    layout[3].Add(PanelTypes.NOTES_BACKGROUND.ToString());
                    layout[3].Add(PanelTypes.NOTES_ALLIES.ToString());
                    layout[3].Add(PanelTypes.OTHER_EQUIPMENT_LANDSCAPE.ToString());
                    layout[4].Add(PanelTypes.PORTRAIT.ToString());
                    layout[4].Add(PanelTypes.NOTES_SESSION_LANDSCAPE.ToString());
                    layout[4].Add(PanelTypes.RITUALS_LANDSCAPE.ToString());
                    break;
                case CharacterSheet.PageStyle.CustomLandscape:
                    layout = new List<string>[5];
                    for (int i = 0; i < layout.Length; i++)
                    {
                        layout[i] = new List<string>();
                        layout[i].Add("*");
                    }
                    break;
            }

            return layout;
        }

    }
}
