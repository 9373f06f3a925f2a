using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using D20RulesEngine;

namespace CharTracker
{
    /// <summary>
    /// Interaction logic for MobilePanel.xaml
    /// </summary>

    public partial class MobilePanel : HeaderedContentControl
    {
        public MobilePanel()
        {
            InitializeComponent();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // After the base call, the new render width is pushed into the content model. Content
            // must therefore hold a PanelDataModelBase here, or the cast fails.
            base.OnRenderSizeChanged(sizeInfo);
            ((CharTracker.PanelDataModelBase)Content).Width = sizeInfo.NewSize.Width;
        }

        // Sets the Z index on this panel and on all of its parents
        private void SetZIndexRecursively(int value)
        {
            // This walks logical parents up to the root, or to the first parent that is not a
            // FrameworkElement. Z index only orders siblings within one panel, so every ancestor
            // has to be raised for the dragged panel to draw above neighbouring content.
            UIElement element = this;
            while (element != null)
            {
                Panel.SetZIndex(element, value);
                if (element as FrameworkElement != null)
                {
                    element = (element as FrameworkElement).Parent as UIElement;
                }
                else
                {
                    break;
                }
            }
        }

        // This changes the background color of the stackpanel
        private void ChangeHighlight(bool instantDeanimate)
        {
            // The holder background changes only when the target holder changes. Clearing the old
            // holder first keeps at most one holder highlighted.
            if (_targetSP != m_currHighlightStackPanel)
            {
                if (m_currHighlightStackPanel != null)
                {
                    m_currHighlightStackPanel.Background = Brushes.Transparent;
                }
                if (_targetSP != null)
                {
                    _targetSP.Background = new SolidColorBrush(Color.FromArgb(0xff, 0xaa, 0xff, 0xff));
                }

                m_currHighlightStackPanel = _targetSP;
            }

            // m_beforeMobilePanel is the panel the drop would land in front of. It gets a top
            // margin to open a gap, and the previously gapped panel has its margin closed.
            if (m_beforeMobilePanel != m_currHighlightMobilePanel)
            {
                if (m_currHighlightMobilePanel != null)
                {
                    if (instantDeanimate)
                    {
                        // Removing the animation with null lets the local Margin below take effect
                        // at once. A running animation would otherwise keep overriding it.
                        m_currHighlightMobilePanel.BeginAnimation(MobilePanel.MarginProperty, null);                   
                        m_currHighlightMobilePanel.Margin = new Thickness(0);
                    }
                    else
                    {
                        ThicknessAnimation deanimate = new ThicknessAnimation(new Thickness(0), TimeSpan.FromMilliseconds(150));
                        m_currHighlightMobilePanel.BeginAnimation(MobilePanel.MarginProperty, deanimate);
                    }
                }
                if (m_beforeMobilePanel != null)
                {
                    // The gap equals the dragged panel's height, so a 120 px panel opens a 120 px
                    // slot.
                    ThicknessAnimation animate = new ThicknessAnimation(new Thickness(0, this.ActualHeight, 0, 0), TimeSpan.FromMilliseconds(150));
                    m_beforeMobilePanel.BeginAnimation(MobilePanel.MarginProperty, animate);
                }

                m_currHighlightMobilePanel = m_beforeMobilePanel;
            }
        }

        // This does a hit test for the relevant mobile panels and stackpanels
        private void HitTest(Point position)
        {
            // These are reset on every test. If nothing is hit, _targetSP stays null and the index
            // stays 0.
            _targetSP = null;
            m_beforeMobilePanel = null;
            m_beforeMobilePanelIndex = 0;

            if (m_pageGrid == null)
            {
                return;
            }

            // The incoming point is relative to the window. The hit test runs against m_pageGrid,
            // so the point is moved into its coordinates first.
            position = m_rootWindow.TranslatePoint(position, m_pageGrid);

            // Perform the hit test against a given portion of the visual object tree.
            VisualTreeHelper.HitTest(m_pageGrid, null,
                                     new HitTestResultCallback(HitTestResultCallback),
                                     new PointHitTestParameters(position));

            if (_targetSP != null)
            {
                // Child heights are subtracted in order until the point goes negative, which finds
                // the child under the pointer. With heights 50 and 80 and Y = 100, the point
                // becomes 50 and then -30, so the index is 1. If the point is below every child,
                // m_beforeMobilePanel stays null and the index equals the child count, which means
                // append.
                Point pointInHolder = m_pageGrid.TranslatePoint(position, _targetSP);

                // Do another Itertor search through the stackpanel looking for top of bottom check
                IEnumerator enumerator = _targetSP.Children.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    if (enumerator.Current is FrameworkElement)
                    {
                        FrameworkElement element = enumerator.Current as FrameworkElement;
                        pointInHolder.Y -= element.ActualHeight;

                        // Logic for splitting the top and bottom
                        if (pointInHolder.Y < 0)
                        {
                            m_beforeMobilePanel = enumerator.Current as MobilePanel;
                            return;
                        }
                    }
                    m_beforeMobilePanelIndex++;
                }
            }
        }

        // This is the result callback from the hit test
        private HitTestResultBehavior HitTestResultCallback(HitTestResult result)
        {
            // Only stack panels tagged "MobilePanelHolder" count as drop targets. Stop ends the
            // test at the first one reported.
            StackPanel resultPanel = result.VisualHit as StackPanel;

            if (resultPanel != null)
            {
                if (resultPanel.Tag != null)
                {
                    if (resultPanel.Tag.ToString() == "MobilePanelHolder")
                    {
                        _targetSP = result.VisualHit as StackPanel;
                        return HitTestResultBehavior.Stop;
                    }
                }
            }

            return HitTestResultBehavior.Continue;
        }

        // Expands the panel from nothing, with animation. Used when it is first created
        public void ExpandPanelFromNothing()
        {
            // Forcing layout first makes ActualHeight the real final height. FillBehavior.Stop
            // lets Height fall back to its local value afterwards, so the panel is not pinned at a
            // fixed height.
            this.UpdateLayout();
            DoubleAnimation expandAnimation = new DoubleAnimation(0, this.ActualHeight, TimeSpan.FromMilliseconds(400));
            expandAnimation.FillBehavior = FillBehavior.Stop;
            this.BeginAnimation(MobilePanel.HeightProperty, expandAnimation);
        }

        // Does the required fancyness to hide the panel from the display
        public void HandleHideClick()
        {
            // The panel is removed only after shrinking to 0, and the layout is saved after
            // removal so it no longer lists the panel. ParentPage must be set before this runs.
            DoubleAnimation shrinkAnimation = new DoubleAnimation(this.ActualHeight, 0, TimeSpan.FromMilliseconds(400));
            shrinkAnimation.Completed += (sender, eventArg) =>
            {
                Panel parent = this.Parent as Panel;
                if (parent != null)
                {
                    parent.Children.Remove(this);
                }
                m_parent.ParentDisplay.SaveLayoutData();
            };
            this.BeginAnimation(MobilePanel.HeightProperty, shrinkAnimation);
        }

        // Serializes back the Content to a string
        public string Serialize()
        {
            // Content that is not a model serializes to an empty string.
            PanelDataModelBase data = Content as PanelDataModelBase;
            if (data != null)
            {
                return (data.Serialize());
            }
            else
            {
                return (string.Empty);
            }
        }

        // Updates the content of the panel itself. The MainPanel never calls this, but it may be useful
        // for external implementation
        // This is also called when there is a screen size change.
        public void Update()
        {
            PanelDataModelBase data = Content as PanelDataModelBase;
            if (data != null)
            {
                data.UpdatePanel();
            }
        }

        // This is called after deserialization to prepopulate the hash table. It is done a single time at the fource
        public HashTable SetCustomString(string custom)
        {
            // The table is always replaced. Empty input returns null while CustHash holds the new
            // empty table. "a=1:b" gives a to "1" and b to an empty string, and a segment with two
            // '=' is skipped.
            _customString = custom;
            _custHash = new HashTable();
            
            if (string.IsNullOrEmpty(custom))
            {
                return null;
            }

            string[] segments = _customString.Split(new char[] { ':' });
            string[] parts;

            foreach (string segment in segments)
            {
                parts = segment.Split(new char[] { '=' });
                if (parts.Length == 2) { _custHash.Add(parts[0], parts[1]); }
                if (parts.Length == 1) { _custHash.Add(parts[0], string.Empty); }
            }

            return _custHash;
        }
        public PageLayout ParentPage
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        // Walks up the tree to get the parent mobile panel
        public static MobilePanel GetParentMobilePanel(FrameworkElement fe)
        {
            // The element itself counts if it is a MobilePanel. Returns null if no logical
            // ancestor is one.
            FrameworkElement currElement = fe;

            while (currElement != null)
            {
                MobilePanel castElement = currElement as MobilePanel;
                if (castElement != null)
                {
                    return castElement;
                }
                currElement = currElement.Parent as FrameworkElement;
            }

            return null;
        }

        public HashTable CustHash { get { return (_custHash); } protected set { _custHash = value; } }

        // This is the hash table built from the custom string
        private HashTable _custHash;

        // This is the holder for the custom mobile panel value string
        private string _customString = string.Empty;

        // This is a rootwindow descentant that is used for DragCapture for the window
        private Window m_rootWindow = null;

        // This is the main contextmenu for opening the panels
        protected ContextMenu m_cm;

        #region Drag & Drop Sort Algorithm

        // This is the main grid for the page
        private Grid m_pageGrid = null;
        // This is the intial grid of the mobile panel
        private Grid m_origGrid = null;

        // This is the Stack panel that the mobile panel previously came from. After being removed it is kept in this variable
        private StackPanel m_previousStackPanel = null;
        // This is the current highlight stack panel that is used to show the current back ground
        private StackPanel m_currHighlightStackPanel = null;

        // These are used for the highlight deanimation code
        private MobilePanel m_beforeMobilePanel = null;
        private MobilePanel m_currHighlightMobilePanel = null;

        // These are used for the heighligt deanimation code
        private StackPanel _targetSP = null;
        private int m_beforeMobilePanelIndex = 0;

        // This is the offset of the drag position vs the location of the mobile panel
        // used to stop the mobile panel from jumping to the mouse
        private Point m_offsetForDrag;

        // This is the parent page for bookkeeping
        private PageLayout m_parent;

        // Drag & drop event handlers

        // This is the mouse begin
        public void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
        {
            // A drag starts only when panels are unlocked and this panel sits directly in a holder
            // tagged "MobilePanelHolder".
            if (m_parent.ParentDisplay.MobilePanelsLocked)
            {
                return;
            }

            m_previousStackPanel = this.Parent as StackPanel;
            if (m_previousStackPanel == null)
            {
                return;
            }

            if (m_previousStackPanel.Tag as string != "MobilePanelHolder")
            {
                return;
            }

            FrameworkElement ancestor = this;
            m_origGrid = null;

            // Get to the root element that is the parent grid and also the first grid. These are needed for 
            // rootwindow sizing and age color calculating
            while ((ancestor = ancestor.Parent as FrameworkElement) != null)
            {
                // m_origGrid keeps the nearest Grid ancestor, which carries the floating panel
                // during the drag. m_pageGrid stops on the grid named "PageGrid".
                m_pageGrid = ancestor as Grid;
                if (m_pageGrid != null)
                {
                    if (m_origGrid == null)
                    {
                        m_origGrid = m_pageGrid;
                    }
                    if (m_pageGrid.Name.ToString().Equals("PageGrid"))
                    {
                        break;
                    }
                }
            }

            if (m_pageGrid == null)
            {
                return;
            }

            // Gets the RootWindow element and also keeps a reference to it. Needed for mouse capture
            while (!(ancestor is Window))
            {
                if ((ancestor = ancestor.Parent as FrameworkElement) == null)
                {
                    break;
                }
            }

            // Capture keeps mouse input routed to this panel when the pointer leaves it. The
            // window handlers are removed again on button-up.
            if (ancestor is Window)
            {
                m_rootWindow = ancestor as Window;
                m_rootWindow.MouseMove += new MouseEventHandler(Parent_MouseMove);
                m_rootWindow.MouseLeftButtonUp += new MouseButtonEventHandler(Parent_MouseLeftButtonUp);
                eventArgs.MouseDevice.Capture(this);
            }
            else
            {
                // Window is not exist, unable to continue
                m_rootWindow = null;
                return;
            }

            // The current size is frozen as explicit values so the panel keeps it while floating
            // in the grid. It is reset to NaN on drop.
            this.Height = this.ActualHeight;
            this.Width = this.ActualWidth;

            // This is the logic for the boom moving up
            int currPanelIndex = m_previousStackPanel.Children.IndexOf(this);

            // The next panel takes a top margin equal to this panel's height, so the rest do not
            // jump up when this one is removed. Its running animation is cleared first so the
            // margin sticks.
            if ((m_previousStackPanel.Children.Count) > (currPanelIndex + 1))
            {
                FrameworkElement next = m_previousStackPanel.Children[currPanelIndex + 1] as FrameworkElement;
                if (next != null)
                {
                    next.BeginAnimation(MobilePanel.MarginProperty, null);
                    next.Margin = new Thickness(0, this.ActualHeight, 0, 0);
                }
            }

            // Gets position of the content elements relative to the MobilePanel
            m_offsetForDrag = eventArgs.MouseDevice.GetPosition(this);
            // This position and the grab offset are read while the panel is still in the stack
            // panel.
            Point parentGridPosition = this.TranslatePoint(new Point(0, 0), m_origGrid);

            // The panel is moved into m_origGrid, spanning every row and column and aligned
            // top-left. The translate then puts it back where it was, e.g. at (10, 240).
            m_previousStackPanel.Children.Remove(this);
            this.RenderTransform = new TranslateTransform(parentGridPosition.X, parentGridPosition.Y);
            Grid.SetColumnSpan(this, m_origGrid.ColumnDefinitions.Count);
            Grid.SetRowSpan(this, m_origGrid.RowDefinitions.Count);
            this.HorizontalAlignment = HorizontalAlignment.Left;
            this.VerticalAlignment = VerticalAlignment.Top;
            m_origGrid.Children.Add(this);
            // 100 lifts the dragged panel above its siblings. It is set back to 0 on drop.
            SetZIndexRecursively(100);
            this.Opacity = 0.8;

            // The first hit test runs immediately so the gap and highlight appear without waiting
            // for a mouse move.
            HitTest(eventArgs.MouseDevice.GetPosition(m_rootWindow));
            ChangeHighlight(false);
        }

        private void Parent_MouseMove(object sender, MouseEventArgs eventArgs)
        {
            eventArgs.MouseDevice.Synchronize();
            Point relativePoint = eventArgs.MouseDevice.GetPosition(m_origGrid);
            // Subtracting the grab offset keeps the grabbed point under the cursor. A grab at (30,
            // 8) with the cursor at (200, 300) puts the panel at (170, 292).
            Point absolutePoint = new Point(relativePoint.X - m_offsetForDrag.X, relativePoint.Y - m_offsetForDrag.Y);

            this.RenderTransform = new TranslateTransform(absolutePoint.X, absolutePoint.Y);

            HitTest(eventArgs.MouseDevice.GetPosition(m_rootWindow));
            ChangeHighlight(false);
        }

        private void Parent_MouseLeftButtonUp(object sender, MouseButtonEventArgs eventArgs)
        {
            this.RenderTransform = null;

            m_rootWindow.MouseMove -= new MouseEventHandler(Parent_MouseMove);
            m_rootWindow.MouseLeftButtonUp -= new MouseButtonEventHandler(Parent_MouseLeftButtonUp);
            eventArgs.MouseDevice.Capture(null);

            SetZIndexRecursively(0);

            this.Opacity = 1;

            HitTest(eventArgs.MouseDevice.GetPosition(m_rootWindow));

            // A drop outside any holder returns the panel to the stack panel it came from,
            // appended at the end rather than at its old index.
            if (_targetSP == null)
            {
                _targetSP = m_previousStackPanel;
                m_beforeMobilePanelIndex = _targetSP.Children.Count;
            }

            // Doing this because there might be two separate croah pages that need save
            PageLayout parentPage = null;
            // The drop may land on another page, so the owning PageLayout is found from the target
            // holder, and m_parent follows it.
            FrameworkElement currParent = _targetSP.Parent as FrameworkElement;

            // Gets the parent page of the target stack panel
            while (currParent != null)
            {
                parentPage = currParent as PageLayout;
                if (parentPage != null)
                {
                    break;
                }
                currParent = currParent.Parent as FrameworkElement;
            }

            // The drop position is captured before re-parenting so the panel can slide from there
            // into its new slot.
            Point newLocation = this.TranslatePoint(new Point(0, 0), m_pageGrid);

            m_origGrid.Children.Remove(this);
            _targetSP.Children.Insert(m_beforeMobilePanelIndex, this);

            if (parentPage != null)
            {
                m_parent = parentPage;
            }

            // NaN restores automatic sizing, and Stretch makes the panel fill the holder's width
            // again.
            this.Height = Double.NaN;
            this.Width = Double.NaN;
            this.HorizontalAlignment = HorizontalAlignment.Stretch;

            _targetSP.UpdateLayout();
            // After layout, this is the old position relative to the new slot. If the drop point
            // was 40 px above the slot, Y animates from -40 to 0 over 150 ms.
            Point startOffset = m_pageGrid.TranslatePoint(newLocation, this);

            TranslateTransform tt = new TranslateTransform();
            DoubleAnimation animationx = new DoubleAnimation(startOffset.X, 0, TimeSpan.FromMilliseconds(150));
            DoubleAnimation animationy = new DoubleAnimation(startOffset.Y, 0, TimeSpan.FromMilliseconds(150));

            tt.BeginAnimation(TranslateTransform.XProperty, animationx);
            tt.BeginAnimation(TranslateTransform.YProperty, animationy);
            this.RenderTransform = tt;

            // This is long and probably inefficient code
            // we need to make sure that no mobile panel spills off the page
            if (parentPage != null)
            {
                // Child heights are summed in order. At the first child that pushes the total past
                // the content height less 20, that child and all later ones go to MovePanel. With
                // height 1000 and children of 400, 400 and 300, the total reaches 1100 at the
                // third child, so it moves.
                double cumulativeHeight = 0;
                for (int i = 0; i < _targetSP.Children.Count; i++)
                {
                    currParent = _targetSP.Children[i] as FrameworkElement;
                    if (currParent != null)
                    {
                        cumulativeHeight += currParent.ActualHeight;
                    }

                    if (cumulativeHeight > (parentPage.ContentGrid.ActualHeight - 20))
                    {
                        foreach (MobilePanel panel in _targetSP.Children.Cast<MobilePanel>().Skip(i).ToArray())
                        {
                            _targetSP.Children.Remove(panel);
                            m_parent.ParentDisplay.MovePanel(panel);
                            _targetSP.UpdateLayout();
                        }
                    }
                }
            }

            // Clearing both targets makes ChangeHighlight(true) drop the holder colour and close
            // the gap instantly before the layout is saved.
            _targetSP = null;
            m_beforeMobilePanel = null;
            ChangeHighlight(true);
            m_parent.ParentDisplay.SaveLayoutData();
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Make the Mobile Panel transparent when the context menu is open so that it doesn't block the context menu
        /// </summary>
        public void HandleContextMenuOpened(object sender, RoutedEventArgs e)
        {
            this.Opacity = 0.3;
        }

        /// <summary>
        /// Make the Mobile Panel opaque when the context menu closes
        /// </summary>
        public void HandleContextMenuClosed(object sender, RoutedEventArgs e)
        {
            this.Opacity = 1.0;
        }

        /// <summary>
        /// A panel whose model starts collapsed (restored from its layout entry) hides its content
        /// as soon as the template's StackPanel exists.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            PanelDataModelBase model = this.Content as PanelDataModelBase;
            if (model != null && !model.IsExpanded)
            {
                // The click handler toggles, so it is handed the expanded state it collapses from.
                model.IsExpanded = true;
                HandleCollapseExpandClick(this, null);
            }
        }

        public void HandleCollapseExpandClick(object sender, RoutedEventArgs e)
        {
            // The template's first visual child must be a StackPanel whose second child is the
            // content presenter; otherwise the click does nothing. The expanded state is kept on
            // the model.
            StackPanel panel = VisualTreeHelper.GetChild(this, 0) as StackPanel;

            if (panel == null) { return; }
            if (panel.Children.Count < 2) { return; }

            ContentPresenter presenter = panel.Children[1] as ContentPresenter;
            if (presenter == null) { return; }

            PanelDataModelBase model = this.Content as PanelDataModelBase;

            if (model.IsExpanded)
            {
                presenter.Visibility = Visibility.Collapsed;
                this.Margin = new Thickness(0,0,0,2);
                model.IsExpanded = false;
            }
            else
            {
                presenter.Visibility = Visibility.Visible;
                this.Margin = new Thickness(0);
                model.IsExpanded = true;
            }

            // A click from the menu is saved; the restore from OnApplyTemplate passes no event.
            if (e != null)
            {
                m_parent.ParentDisplay.SaveLayoutData();
            }
        }

        /// <summary>
        /// Handles opening the customize panel
        /// </summary>
        public void HandleCustomizeClick(object sender, RoutedEventArgs e)
        {
            PanelDataModelBase pdmb = this.Content as PanelDataModelBase;

            // Only workspace and basic-attack panels open a customise dialog, and the content must
            // be the matching model type. Other panel types ignore the click.
            switch (pdmb.PanelType)
            {
                case PanelTypes.ATTACK_WORKSPACE:
                case PanelTypes.DAMAGE_WORKSPACE:
                    pdmb.ParentPage.ParentDisplay.OpenWorkspaceSelection((PanelModelComboWorkspace)pdmb);
                    break;
                case PanelTypes.BASIC_ATTACKS:
                    pdmb.ParentPage.ParentDisplay.OpenBasicAttackSelection((PanelModelBasicAttack)pdmb);
                    break;
                default:
                    break;
            }
        }

        public void HandleEditNoteClick(object sender, RoutedEventArgs e)
        {
            PanelDataModelBase pdmb = this.Content as PanelDataModelBase;
            // Content must be a PanelModelFeatures for the note editor to receive it.
            pdmb.ParentPage.ParentDisplay.OpenNoteEditor((PanelModelFeatures)pdmb);
        }

        #endregion
    }
}
