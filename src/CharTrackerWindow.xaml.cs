using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;

using System.Text.RegularExpressions;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Markup;

using Microsoft.Win32;
using System.Windows.Xps;

using System.Printing;

using D20RulesEngine;
using RulesEngineCommon;


namespace CharTracker
{
 public partial class CharTrackerWindow : Window
 {
  public const string XE_PowerCards = "PowerCards";
  public const string XE_PowerCard = "PowerCard";
  public const string XE_WeaponSelections = "WeaponSelections";
  public const string XE_WeaponSelection = "WeaponSelection";
  public const string XE_RuleID = "RuleID";
  public const string XE_LootID = "LootID";
  public const string XE_LootName = "LootName";
  public const string XA_Class = "Class";
  public const string XA_Vis = "Visibility";
  public const string XA_Spellbook = "IsInSpellbook";
  public const string XA_Blank = "Blank";
  public const string XA_Name = "Name";
  public const string XA_ID = "RulesID";

  public const string file_ext = ".dnd4e";
  public const string file_filter = "D&D Character (*.dnd4e)|*.dnd4e|All files (*.*)|*.*";


  [DllImport("user32.dll")] static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);
  [DllImport("user32.dll")] static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);
  private const int SW_SHOWNORMAL = 1;
  private const int SW_SHOWMINIMIZED = 2;


  private void SharedInitialization()
  {
   ShowTipsWindow();
  }



  public class CharSheetInformation
  {
   public CharacterSheet m_sheet;
   public MenuItem m_menu;
   public CharacterSheetDisplay m_display;

   // So we know when to not ask the annoying "changes not saved" prompt to users
   // during game play and when to ask when they're just rearranging windows
   public bool isFromBuilder;

   public CharSheetInformation(CharacterSheet _sheet, MenuItem _menu, CharacterSheetDisplay _display)
   {
    m_sheet = _sheet;
    m_menu = _menu;
    m_display = _display;
   }

   public CharSheetInformation() : this(null, null, null)
   {
   }
  }


  // Track the primary open character sheets that are loaded in this window
  private List<CharSheetInformation> _loadedCharacterSheets;
  /// <summary>
  /// Empty until a layout is loaded, and then used to prefill the Save Layout dialog.
  /// </summary>
  private string _currentLayoutFile = string.Empty;
  private CharacterSheetDisplay _lastViewedDisplay;
  private bool _isSourceInitialized;
  /// <summary>
  /// -1 means no entry in the Window menu came from the builder.
  /// </summary>
  private int _windowMenuBuilderIndex = -1;
  /// <summary>
  /// True while SetFlavorTextState writes the toolbar combo, so that the write raises nothing.
  /// </summary>
  private bool _settingFlavorState;


  public static readonly DependencyProperty CurrentDisplayProperty = DependencyProperty
   .Register("CurrentDisplay", typeof(CharacterSheetDisplay), typeof(CharTrackerWindow), new UIPropertyMetadata(null));



  // Standard constructor a new window
  public CharTrackerWindow()
  {
   InitializeComponent();

   _loadedCharacterSheets = new List<CharSheetInformation>();

   App app = Application.Current as App;
   // Without an App instance, startup files, the splash screen and the tips window are all
   // skipped.
   if (app == null)
   {
    return;
   }

   // Each startup file is loaded in turn, and a failure is reported without stopping the rest.
   // Temporary startup files are deleted whether or not they loaded.
   foreach (string s in app.StartupFilenames)
   {
    string result = LoadNewCharSheet(s, false);
    if (result != "")
    {
     System.Windows.MessageBox.Show(result, "Error loading character");
    }

    if (app.StartupFilenamesAreTemp)
    {
     File.Delete(s);
    }
   }
   // The start-up files belong to the first window only; later windows start empty.
   app.StartupFilenames.Clear();


   // Close the splash screen if there's one up
   // Then do some sitting around work
   {
    App app_ = Application.Current as App;
    if (app_ != null)
    {
     // A zero fade closes the splash screen immediately.
     app_.splashScreen.Close(TimeSpan.FromSeconds(0));
    }

    SharedInitialization();
   }
  }

  // The overload for being supplied a character sheet because
  // the character builder created one.
  public CharTrackerWindow(CharacterSheet newSheet) : this()
  {
   // Only a sheet that the builder made carries its update callback; a sheet that this program
   // opened in a new window stays its own, and is offered a save when it closes.
   AddNewCharSheet(newSheet, false /*newWindow*/, null != newSheet.stored_update /*fromBuilder*/, false /*isBlank*/);

   // Blank character sheets can't handle powers so don't offer that functionality
   if (!newSheet.Workspace.HasRights())
   {
    MenuShowPowerCards.IsEnabled = false;
    MenuPowerCardLayoutPortrait.IsEnabled = false;
    MenuPowerCardLayoutLandscape.IsEnabled = false;
    MenuShowPersonalizedData.IsEnabled = false;
    MenuShowBasicAttackCards.IsEnabled = false;
    MenuShowAllWeaponsForCards.IsEnabled = false;
    MenuShowNormalItemCards.IsEnabled = false;
    MenuShowItemSetInfoCards.IsEnabled = false;
   }

   SharedInitialization();
  }



  // Manage the state memory
  public WindowState PreviousWindowState { get; set; }
  /// <summary>
  /// PreviousWindowState records the last non-minimized state, so restoring from minimized can
  /// return to normal or maximized.
  /// </summary>
  protected override void OnStateChanged(EventArgs e)
  {
   base.OnStateChanged(e);

   if (WindowState != WindowState.Minimized)
   {
    PreviousWindowState = WindowState;
   }
  }




  private void AddNewCharSheet(CharacterSheet newSheet, bool newWindow, bool fromBuilder, bool isBlank)
  {
   // If this is a new window, let other code handle it.
   if (newWindow)
   {
    newSheet.OpenWindow();
    return;
   }

   // Create a new CharacterSheetDisplay object and set its data
   CharacterSheetDisplay csd = new CharacterSheetDisplay(this, newSheet.CharacterData, isBlank);
	
   // Add the new character display to the window and change the active display
   CharSheetGrid.Children.Add(csd);
   ChangeView(csd);

   // Create the new window entry from the template
   MenuItem newMenuItem = new MenuItem();
   {
    // In order to auto-update the menu title we must do a few tricks and VALUE CONVERSION!
    // BINDING!   ... see the line below starting at CurrentDisplay.CharacterInfo
    Binding binding = new Binding(
     "DataContext.CharacterInfo.Name"
    );
    // The fallback is shown when the binding path cannot be resolved. The converter also receives
    // isBlank so it can label blank sheets.
    binding.FallbackValue = "Blank Character Sheet";
    binding.Source = csd;
    binding.Converter = new NameConverter();
    binding.ConverterParameter = isBlank;
    newMenuItem.SetBinding(HeaderedItemsControl.HeaderProperty, binding);
    // END OF BINDING

    // Add in the method to show the character display
    newMenuItem.Click += delegate(object send, RoutedEventArgs e2) { ChangeView(csd); };

    // Create the menu item and set the form menu stuff to it accordingly
    MenuHeaderWindow.Items.Add(newMenuItem);

    // Lame way to track the builder's window menu item, but it will work.
    if (fromBuilder)
    {
     // Records the position of the builder's entry in the Window menu at the time it was added.
     // UpdateCharSheet reads that same position back.
     _windowMenuBuilderIndex = (MenuHeaderWindow.Items.Count - 1);
    }
   }

   // Do all of our post processing work and create the character sheet information
   CharSheetInformation info = new CharSheetInformation();
   {
    info.m_sheet = newSheet;
    info.m_menu = newMenuItem;
    info.m_display = csd;
   }
   info.isFromBuilder = fromBuilder;
   _loadedCharacterSheets.Add(info);


   // Make sure all that stuff is enabled!
   MenuFileClose.IsEnabled = true;
   MenuFileSaveAs.IsEnabled = true;
   MenuFilePrint.IsEnabled = true;
   MenuHeaderLayout.IsEnabled = true;
   MenuHeaderOptions.IsEnabled = true;
   MenuHeaderZoom.IsEnabled = true;
   MenuHeaderWindow.IsEnabled = true; // even though we have one displayed by default
   CSMenuBar.IsEnabled = true;

   SetWindowSizeBasedOnDisplay();
  }


  // A way to ExEnCAPSulate keeping track of D4D clicks that make the 
  // Easter Egg card spawn
  private uint _eeClickCount;
  private void ClearClicks()
  {
   _eeClickCount = 0;
  }


  // Change the visible character sheet to whatever is desired
  private void ChangeView(CharacterSheetDisplay newDisplay)
  {
   if (newDisplay == null)
   {
    return;
   }

   if (newDisplay == CurrentDisplay)
   {
    return; // already the active character
   }

   // The outgoing display is remembered before CurrentDisplay changes. Closing a sheet can then
   // fall back to it, and it can be hidden.
   _lastViewedDisplay = CurrentDisplay;
   CurrentDisplay = newDisplay;

   if (_lastViewedDisplay != null)
   {
    _lastViewedDisplay.Visibility = Visibility.Hidden;
   }

   CurrentDisplay.Visibility = Visibility.Visible;
   UpdateMenuStates();
  }

  private void SetFlavorTextState()
  {
   // Mapping shared with the toolbar combo: hidden gives index 0, flavor text in the body gives 1,
   // and flavor text replacing effects gives 2.
   _settingFlavorState = true;
   if (!CurrentDisplay.ShowFlavorText)
   {
    MenuHideFlavorText.IsChecked = true;
    MenuFlavorTextAbove.IsChecked = false;
    MenuFlavorTextBelow.IsChecked = false;
    FlavorState.SelectedIndex = 0;
   }
   else
   {
    MenuHideFlavorText.IsChecked = false;
    MenuFlavorTextAbove.IsChecked = !CurrentDisplay.ReplacesAdditionalEffects;
    MenuFlavorTextBelow.IsChecked = CurrentDisplay.ReplacesAdditionalEffects;
    FlavorState.SelectedIndex = CurrentDisplay.ReplacesAdditionalEffects ? 2 : 1;
   }
   _settingFlavorState = false;
  }

  public void UpdateMenuStates()
  {
   if (CurrentDisplay == null)
   {
    return;
   }

   MenuLockPanels.IsChecked = !CurrentDisplay.MobilePanelsLocked;
   PanelsButton.IsChecked = !CurrentDisplay.MobilePanelsLocked;

   MenuHorPageFlow.IsChecked = (CharacterSheet.OrientationStyle.Horizontal == CurrentDisplay.CurrentOrientationStyle);
   MenuVerPageFlow.IsChecked = (CharacterSheet.OrientationStyle.Vertical == CurrentDisplay.CurrentOrientationStyle);

   MenuPowerCardLayoutPortrait.IsChecked = (CharacterSheet.LayoutStyle.Portrait == CurrentDisplay.NewPowerLayoutAffinity);
   MenuPowerCardLayoutLandscape.IsChecked = (CharacterSheet.LayoutStyle.Landscape == CurrentDisplay.NewPowerLayoutAffinity);

   MenuShowPowerCards.IsChecked = CurrentDisplay.ShowPowerCardPages;
   MenuShowOptionalCards.IsChecked = CurrentDisplay.ShowOptionalCards;
   MenuShowBasicAttackCards.IsChecked = CurrentDisplay.ShowBasicAttackPowerCards;
   MenuShowNormalItemCards.IsChecked = CurrentDisplay.ShowNormalItemCards;
   MenuShowItemSetInfoCards.IsChecked = CurrentDisplay.ShowItemSetInfoCards;
   MenuShowPersonalizedData.IsChecked = CurrentDisplay.PersonalizedData;
   MenuShowBlankPowerCards.IsChecked = CurrentDisplay.ShowBlankPowerCardPage;
   MenuShowAllWeaponsForCards.IsChecked = CurrentDisplay.ShowAllWeaponsForCards;

   MenuShowPageNumbers.IsChecked = CurrentDisplay.ShowPageNumbers;

   MenuShowJournalPages.IsChecked = CurrentDisplay.ShowJournalPages;
   JournalButton.IsChecked = CurrentDisplay.ShowJournalPages;

   MenuShowNotesPage.IsChecked = CurrentDisplay.ShowNotesPage;
   NotesButton.IsChecked = CurrentDisplay.ShowNotesPage;

   MenuOverrideLayout.IsChecked = Properties.Settings.Default.OverrideFileLayout;

   SetFlavorTextState();

   // Because the logic is too complex for a XAML binding... do this manually.
   // Find the index of the current zoom and set it to checked.
   int currentZoom = CurrentDisplay.GetZoomLevel();
   foreach (MenuItem mi in MenuHeaderZoom.Items)
   {
    // Zoom items are matched by the first run of digits in their header, so "125%" gives 125.
    // Every item in MenuHeaderZoom must be a MenuItem whose header contains digits.
    Match m = Regex.Match(mi.Header.ToString(), @"(\d+)");
    int zoomLevel = ToInt(m.Captures[0].Value);

    if (zoomLevel == currentZoom)
    {
     mi.IsChecked = true;
    }
    else
    {
     mi.IsChecked = false;
    }
   }
  }

  private string LoadNewCharSheet(string filename, bool newWindow)
  {
   // Only an empty name is rejected here. Everything else is reported through the string that
   // LoadCharacter returns.
   if (filename == "")
   {
    return "No character file selected";
   }

   // Create, load, and if all goes well, transfer the character sheet to a new tab
   CharacterSheet newCharSheet = new CharacterSheet();
   string result = newCharSheet.LoadCharacter(filename);

   // A missing workspace overrides whatever LoadCharacter returned, so the sheet is never added.
   if (newCharSheet.Workspace == null)
   {
    result = "D20Workspace was missing or invalid";
   }

   // An empty string is the success signal, and any other text is the message shown to the user.
   if (result == "" /* no errors occurred */)
   {
    AddNewCharSheet(newCharSheet, newWindow, false, false);
   }

   // Return whether or not the load was successful
   return result;
  }




  public void CharacterSheetClosed(CharacterSheetDisplay display)
  {
   CharSheetInformation info = GetSheetInfoByDisplay(display);
   if (info != null)
   {
    MenuHeaderWindow.Items.Remove(info.m_menu); // Remove it from the Window menu
    CharSheetGrid.Children.Remove(info.m_display);
    _loadedCharacterSheets.Remove(info);

    // Disable the character menus if there are no more character tabs
    if (_loadedCharacterSheets.Count < 1)
    {
     MenuFileClose.IsEnabled = false;
     MenuFileSaveAs.IsEnabled = false;
     MenuFilePrint.IsEnabled = false;
     MenuHeaderLayout.IsEnabled = false;
     MenuHeaderOptions.IsEnabled = false;
     MenuHeaderZoom.IsEnabled = false;
     MenuHeaderWindow.IsEnabled = false;
     CSMenuBar.IsEnabled = false;
    }
    else
    {
     // The last viewed sheet may already be closed, so fall back to one still loaded
     CharacterSheetDisplay nextDisplay = _lastViewedDisplay;
     // _lastViewedDisplay may be null or may be the sheet just closed. In either case the most
     // recently loaded sheet that is still open is shown instead.
     if (GetSheetInfoByDisplay(nextDisplay) == null)
     {
      nextDisplay = _loadedCharacterSheets[_loadedCharacterSheets.Count - 1].m_display;
     }
     ChangeView(nextDisplay);
    }
   }
   else
   {
    // Something is horribly wrong for this to ever occur
    Properties.Settings.Default.Save();
   }
  }


  public void UpdateCharSheet(bool isNewChar)
  {
   // Only the first sheet marked as coming from the builder is refreshed. A brand-new character
   // gets Reset, and an existing one gets a full Update.
   foreach (CharSheetInformation sheetInfo in _loadedCharacterSheets)
   {
    // We're looking for the character sheet that came from the builder
    // and is not rightfully connected to a character sheet.
    if ((sheetInfo != null)&&(sheetInfo.isFromBuilder == true))
    {

     // Reset the sheet if this is a brand new character otherwise do a full update
     if (isNewChar)
     {
      sheetInfo.m_display.Reset();
     }
     else
     {
      sheetInfo.m_display.Update();
     }

     // Update the window menu item header to match the new character's profile.
     if (_windowMenuBuilderIndex > -1)
     {
      // The sheet's own entry, which stays right when earlier entries are removed. Assigning
      // Header directly overwrites the name binding set in AddNewCharSheet.
      MenuItem menuItem = sheetInfo.m_menu;
      if (menuItem != null)
      {
       menuItem.Header = sheetInfo.m_display.DisplayName;
      }
     }

     break; // we're done already... stop the iteration
    }
   } // foreach
  }


  public bool UpdateCharBuilder(bool quickUpdate)
  {
   CharSheetInformation info = GetCurrentSheetInfo();
   // Returns false when there is no current sheet or no builder callback, so callers can tell that
   // no update ran.
   if (info != null && info.m_sheet.stored_update != null)
   {
    // Update everything, forcing a LevelUp, but no adjusting of power cards
    info.m_sheet.stored_update(quickUpdate, false);

    return true;
   }

   return false;
  }

  private void PromptForSave(CharSheetInformation csi)
  {
   // OK saves through SaveAggregater. Cancel does not stop the close, so the unsaved changes are
   // discarded.
   bool result = ShowQuery("Save Changes to " + csi.m_display.DisplayName,
    "You have unsaved changes, would you like to save them before closing this character?");

   if (result)
   {
    SaveAggregater(csi);
   }
  }

  private void SaveAggregater(CharSheetInformation csi)
  {
   App app = Application.Current as App;
   // Whenever an App instance exists, saving always goes through the file dialog. The sheet's
   // stored_save callback is used only when there is no App.
   if (app != null)
   {
    SaveDialog(csi.m_display);
   }
   else
   {
    if ((csi != null)&&(csi.m_sheet.stored_save!=null))
    {
     csi.m_sheet.stored_save();
    }
    else
    {
     SaveDialog(csi.m_display);
    }
   }
  }

  /// <summary>
  /// Returns 0 for null, non-numeric or overflowing input instead of throwing.
  /// </summary>
  public int ToInt(string text)
  {
   try
   {
    return int.Parse(text);
   }
   catch
   {
    return 0;
   }
  }


  public CharacterSheetDisplay CurrentDisplay
  {
   get
   {
    return (CharacterSheetDisplay)GetValue(CurrentDisplayProperty);
   }
   set
   {
    SetValue(CurrentDisplayProperty, value);
   }
  }


  // Do all of the necessary work to open the open dialog
  // and set the options for it. If everything passes then
  // we'll load it and open it up.
  private void LoadDialog(bool newWindow)
  {
   OpenFileDialog ofd = new OpenFileDialog();
   ofd.Filter = file_filter;
   ofd.FilterIndex = 1;
   ofd.RestoreDirectory = true;
   ofd.Title = "Load Character File";
	
   string result = "";
   if (ofd.ShowDialog() == true)
   {
    Mouse.OverrideCursor = System.Windows.Input.Cursors.AppStarting;
    result = LoadNewCharSheet(ofd.FileName, newWindow);
    Mouse.OverrideCursor = null;

    if (result != "")
    {
     System.Windows.MessageBox.Show(result, "Error loading character");
    }
   }
  }

  // Do all of the necessary work to open the save dialog
  // and set the options for it. If everything passes then
  // then we'll save the character down.
  public void SaveDialog(CharacterSheetDisplay csd)
  {
   System.Windows.Forms.SaveFileDialog sfd;
   D20Workspace workspace = csd.Workspace;
   string filename;

   filename = workspace.GetTextString("Name");
   sfd = new System.Windows.Forms.SaveFileDialog();
   sfd.Filter = file_filter;
   sfd.FilterIndex = 1;
   sfd.RestoreDirectory = true;
   // The suggested name comes from the character's "Name" text plus the .dnd4e extension.
   sfd.FileName = filename + file_ext;

   // Show the dialog, if things go wrong just let the user know.
   System.Windows.Forms.DialogResult result;
   try
   {
    result = sfd.ShowDialog();
   }
   catch
   {
    // Clean out the filename if there's a problem.
    sfd.FileName = "";

    try
    {
     result = sfd.ShowDialog();
    }
    catch (Exception e)
    {
     ShowNotify("Application Exception Error", e.ToString());
     return;
    }
   }

   // Do a final check before closing... because for whatever reason the user
   // can sometimes end up with a blank filename but OK do dialog result.
   if ((result == System.Windows.Forms.DialogResult.OK) && (sfd.FileName != ""))
   {
    // Since the workspace won't save out a string, validate the filename.
    string safeFilename = GetSafeFileName(sfd.FileName);

    if (!workspace.Save(safeFilename))
    {
     ShowNotify("Character Save Failure", "An unknown error occurred while attempting to save your character. We apologize for any inconvenience.");
    }
    else
    {
     // The dirty flag is cleared only when the workspace reports a successful save.
     csd.MakeClean();
    }
   }
  }

  // Make sure that if malformed characters are used in the filename such as br/ we
  // guard against that.
  public string GetSafeFileName(string str)
  {
   try
   {
    // Split the filename so that we only modify the name and not the whole path
    string[] chunks = str.Split( '\\' );
    // Only the last backslash-separated segment is cleaned, so the directory path is left as
    // chosen. Anything other than letters, digits, space, hyphen or dot becomes '_'. For example,
    // "C:\Chars\Bob's: Hero.dnd4e" becomes "C:\Chars\Bob_s_ Hero.dnd4e".
    chunks[ chunks.Length - 1 ] = Regex.Replace(chunks[ chunks.Length - 1 ], @"[^a-z0-9 \-\.]", "_", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    return string.Join( "\\", chunks);
   }
   catch 
   {
    return str;
   }
  }

  
  // Pull out the character destail object that is connected to
  // this character display.
  public CharSheetInformation GetSheetInfoByDisplay(CharacterSheetDisplay csd)
  {
   // Find the element and return tehe details
   foreach (CharSheetInformation info in _loadedCharacterSheets)
   {
    if (info.m_display == csd)
    {
     return info;
    }
   }

   // Else... we couldn't find it :(
   return null;
  }

  public CharSheetInformation GetCurrentSheetInfo()
  {
   return GetSheetInfoByDisplay(CurrentDisplay);
  }


  // C-Style user message pop-ups.
  public void ShowNotify(string caption, string message)
  {
   // You want me to return a value? Nope sorry.
   System.Windows.MessageBox.Show(message, caption);
  }

  public bool ShowQuery(string caption, string message)
  {
   // Only OK counts as yes. Closing the box returns false.
   return (System.Windows.MessageBox.Show(message, caption, MessageBoxButton.OKCancel)
    == MessageBoxResult.OK);
  }

  public void SetWindowSizeBasedOnDisplay()
  {
   // I'D LIKE A NICE CLASS MEMBER BUT THERE ARE BUGS WITH TIMING...
   // I love trial and error :( this or a giant margin had to go... SAD PANDA
   // Update: Does not work when the window is full screened.
   if (this.WindowState != WindowState.Maximized &&
       _isSourceInitialized == true)
   {
    // Sizing to content is skipped while maximized and before the window handle exists.
    this.SizeToContent = SizeToContent.Width;
   }
  }

  private void New_Executed(object sender, ExecutedRoutedEventArgs e)
  {
   CharacterSheet cs = new CharacterSheet(); // defaults to an empty Primorial Inheritor
   cs.CreateBlankCharacter(); // Create the inheritor. Disable this call and get a blank sheet.

   AddNewCharSheet(cs, false, false, false);
   ClearClicks();
  }

  // Instead of opening a character in this window, they want a new window. So run the stuff but pass true.
  private void HandleNewInNew_Click(object sender, RoutedEventArgs e)
  {
   Mouse.OverrideCursor = Cursors.Wait;

   CharacterSheet cs = new CharacterSheet(); // defaults to an empty Primorial Inheritor
   cs.CreateBlankCharacter(); // Create the inheritor. Disable this call and get a blank sheet.

   AddNewCharSheet(cs, true, false, false);

   Mouse.OverrideCursor = null;
   ClearClicks();
  }

  // Create a blank character sheet in this window.
  private void HandleNewBlank_Click(object sender, RoutedEventArgs e)
  {
   Mouse.OverrideCursor = Cursors.Wait;

   CharacterSheet cs = new CharacterSheet(); // defaults to an empty Primorial Inheritor
   cs.CreateBlankCharacter(); // Create the inheritor. Disable this call and get a blank sheet.

   AddNewCharSheet(cs, false, false, true);

   Mouse.OverrideCursor = null;
   ClearClicks();
  }

  private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
  {
   LoadDialog(false);
   ClearClicks();
  }


  // Instead of opening a character in this window, they want a new window. So run the stuff but pass true.
  private void HandleOpenInNew_Click(object sender, RoutedEventArgs e)
  {
   LoadDialog(true);
   ClearClicks();
  }

  private void HandleSave_Click(object sender, RoutedEventArgs e)
  {
   SaveAggregater(GetCurrentSheetInfo());
  }

  private void HandleClose_Click(object sender, RoutedEventArgs e)
  {
   // Ask the user to save if the current window is dirty.
   CharSheetInformation info = GetCurrentSheetInfo();
   // Builder sheets never prompt, because the builder owns their data. The sheet is closed
   // whatever the user answers.
   if ((info.m_display.IsDirty)&&(!info.isFromBuilder))
   {
    PromptForSave(info);
   }

   // Handle the closing action and then wind down.
   CharacterSheetClosed(CurrentDisplay);
   ClearClicks();
  }

  private void TaintCheckAll()
  {
   foreach (CharSheetInformation info in _loadedCharacterSheets)
   {
    // Ask the user to save if the current window is dirty.
    if ((info.m_display.IsDirty) && (!info.isFromBuilder))
    {
     PromptForSave(info);
    }
   }
  }

  private void HandleExit_Click(object sender, RoutedEventArgs e)
  {
   Close();
  }

  private void CharTrackerWindow_Closing(object sender, CancelEventArgs e)
  {
   // The Closing event is never cancelled. Every dirty sheet is offered a save, and then the
   // window closes.
   TaintCheckAll();
   PersistPosition();
   Properties.Settings.Default.Save();
  }

  private void PersistPosition()
  {
   // GetWindowPlacement records the normal (restored) bounds even while the window is maximized.
   // The restored size therefore survives a maximized close.
   WINDOWPLACEMENT wp = new WINDOWPLACEMENT();
   IntPtr hWnd = new WindowInteropHelper(this).Handle;
   GetWindowPlacement(hWnd, out wp);
   Properties.Settings.Default.WindowPlacement = wp;
  }

  private void Print_CanExecute(object sender, CanExecuteRoutedEventArgs e)
  {
   // Printing needs an open sheet, as the menus and toolbar do.
   e.CanExecute = CurrentDisplay != null;
  }

  private void Print_Executed(object sender, ExecutedRoutedEventArgs e)
  {
   // Only displayed pages are printed, and their count becomes the upper bound of the page range.
   List<PageLayout> validPages = CurrentDisplay.PageLayouts.Where(pl => pl.IsDisplayed).ToList();

   PrintDialog pd = new PrintDialog();
   pd.MinPage = 1;
   pd.MaxPage = (uint)validPages.Count;
   pd.UserPageRangeEnabled = true;

   if (pd.ShowDialog() == true)
   {
    // The dialog can return OK with no usable queue, so the queue, its capabilities and the
    // imageable area are each checked before use.
    if (pd.PrintQueue == null || pd.PrintQueue.IsNotAvailable)
    {
     ShowCannotPrintMessage();
     return;
    }

    // Pages are always printed portrait, and landscape pages are rotated to fit instead.
    pd.PrintTicket.PageOrientation = PageOrientation.Portrait;

    PrintCapabilities capabilities = pd.PrintQueue.GetPrintCapabilities();
    if (capabilities == null)
    {
     ShowCannotPrintMessage();
     return;
    }

    PageImageableArea printableArea = capabilities.PageImageableArea;
    if (printableArea == null)
    {
     ShowCannotPrintMessage();
     return;
    }

    // PageImageableArea values are in 1/96-inch units, the same units WPF layout uses, so they can
    // size the borders directly.
    double pageHeight = printableArea.ExtentHeight;
    double pageWidth = printableArea.ExtentWidth;

    FixedDocument document = new FixedDocument();

    // The left/top origin of the printable area is reused for the right and bottom, giving
    // symmetric margins.
    Thickness pageMargins = new Thickness(printableArea.OriginWidth, printableArea.OriginHeight, printableArea.OriginWidth, printableArea.OriginHeight);
    Thickness pageInternalMargins = new Thickness(0);

    // Since the zoom property is reinforced, lets just trick it into doing what we want :>
    int defaultZoom = CurrentDisplay.GetZoomLevel();
    if (defaultZoom != 100)
    {
     CurrentDisplay.SetZoomLevel(100);
    }

    // Now the printing logic is easy and should "just work" :D
    int count = 0;
    foreach (PageLayout pl in validPages)
    {
     // count is the 1-based position among displayed pages only. It lines up with MinPage and
     // MaxPage, so hidden pages never use up a page number.
     ++count;
     if (pd.PageRangeSelection != PageRangeSelection.AllPages)
     {
      if (count < pd.PageRange.PageFrom)
       continue;

      if (count > pd.PageRange.PageTo)
       continue;
     }

		 // Per http://social.msdn.microsoft.com/forums/en-US/wpf/thread/d29f4fcd-3200-4c62-bdf5-ae5a2d2996ba/
		 // ...to make it so that rotated pages still print (in landscape layout powercards)
		 pl.PrintWrapperGrid.SnapsToDevicePixels = false;

		 // If this is a landscape page, rotate it xD
		 if (CharacterSheet.LayoutStyle.Landscape == pl.LayoutStyle)
		 {
			 // The rotation pivot sits at half the larger side. A 1056×816 grid rotates -90° about
			 // (528, 528).
			 double pivotSquare = pl.PrintWrapperGrid.ActualHeight > pl.PrintWrapperGrid.ActualWidth ?
				 pl.PrintWrapperGrid.ActualHeight : pl.PrintWrapperGrid.ActualWidth;
			 pl.PrintWrapperGrid.LayoutTransform = new RotateTransform(-90d, pivotSquare / 2d, pivotSquare / 2d);
		 }

		 Double localW = pageWidth;
		 Double localH = pageHeight;
		 pl.UpdateLayout();

		 // If the page is longer than it is wide, then it must be a power card and has different print dimentions
		 if ((pl.BaseStyle == CharacterSheet.PageStyle.PowerCards)&&
			 (pl.ActualWidth < (pageWidth + 10))&&(pl.ActualHeight < (pageHeight + 10)))
		 {
			 localW = pl.ActualWidth;
			 localH = pl.ActualHeight;
		 }

     PageContent page = new PageContent();
     FixedPage fixedPage = new FixedPage();
      Border border = new Border();
      border.Margin = pageMargins;
      border.Width = localW;
      border.Height = localH;
      // The brush paints the live grid, so the grid must keep its print transform and layout until
      // PrintDocument has run.
      border.Background = new VisualBrush(pl.PrintWrapperGrid);
      border.BorderThickness = new Thickness(0);
      fixedPage.Children.Add(border);
     Size pgSize = new Size(localW, localH);
     pl.PrintWrapperGrid.Measure(pgSize);
     pl.PrintWrapperGrid.Arrange(new Rect(pl.PrintWrapperGrid.DesiredSize));
     fixedPage.Measure(pgSize);
     fixedPage.Arrange(new Rect(fixedPage.DesiredSize));
     ((IAddChild)(page)).AddChild(fixedPage);

     document.Pages.Add(page);
    }

    // Any exception from the print spooler shows the generic failure message rather than
    // propagating.
    try
    {
     pd.PrintDocument(document.DocumentPaginator, "D&D 4E Character Sheet");
    }
    catch
    {
     ShowCannotPrintMessage();
    }

		// The cleanup walks every page layout, not just the printed ones. Every page therefore
		// ends with SnapsToDevicePixels true and no landscape rotation.
		foreach (PageLayout pl in CurrentDisplay.PageLayouts)
		{
			// finish the printing-important logice
			if (CharacterSheet.LayoutStyle.Landscape == pl.LayoutStyle)
			{
			  pl.PrintWrapperGrid.LayoutTransform = null;
			}
			pl.PrintWrapperGrid.SnapsToDevicePixels = true;
		}

    // And revert it :D
    if (defaultZoom != 100)
    {
     CurrentDisplay.SetZoomLevel(defaultZoom);
    }
   }
   ClearClicks();
  }

  private void ShowCannotPrintMessage()
  {
   System.Windows.MessageBox.Show("Your character sheet could not be printed. This may be because you do not have a default printer or\nvalid printer configuration, or because your printer could not be reached.", "Failed to Print");
   ClearClicks();
  }

  // Show dialog, then while we have it, pass it on down the lane
  private void LayoutLoad_Click(object sender, RoutedEventArgs e)
  {
   OpenFileDialog ofd = new OpenFileDialog();
   ofd.Filter = "D20/D&D4E Character Sheet Layouts (*.csl)|*.csl|All files (*.*)|*.*";
   ofd.FilterIndex = 1;
   ofd.RestoreDirectory = true;
   ofd.Title = "Load Layout File";
	
   if (ofd.ShowDialog() == true)
   {
    if (string.IsNullOrEmpty(ofd.FileName))
    {
     System.Windows.MessageBox.Show("No layout file selected", "Error loading layout");
    }
    else
    {
     string content;
     using (var reader = new StreamReader(ofd.FileName))
     {
      content = reader.ReadToEnd();
      reader.Close();
     }

     // An empty layout file is ignored. A loaded path is remembered so Save Layout can offer it as
     // the file name.
     if (!string.IsNullOrEmpty(content))
     {
      CurrentDisplay.DeserializeLayout(content);
      // As the other layout loads do: show the new pages, and keep the layout with the character.
      CurrentDisplay.PlacePages();
      CurrentDisplay.SaveLayoutData();
      _currentLayoutFile = ofd.FileName;
     }  
    }
   }
   ClearClicks();
  }

  // Show dialog, then while we have it, pass it on down the lane
  private void LayoutSave_Click(object sender, RoutedEventArgs e)
  {
   SaveFileDialog sfd = new SaveFileDialog();

   sfd.AddExtension = true;
   sfd.DefaultExt = "*.csl";
   if (!string.IsNullOrEmpty(_currentLayoutFile))
   {
    sfd.FileName = _currentLayoutFile;
   }
   sfd.Filter = "D20/D&D4E Character Sheet Layouts (*.csl)|*.csl|All files (*.*)|*.*";
   sfd.FilterIndex = 1;
   sfd.Title = "Save Current Layout";

   if (sfd.ShowDialog() == true)
   {
    if (string.IsNullOrEmpty(sfd.FileName))
    {
     System.Windows.MessageBox.Show("No layout file selected for saving", "Error saving layout");
    }
    else
    {
     using (var stream = new StreamWriter(sfd.FileName))
     {
      stream.Write(CurrentDisplay.SerializeLayout());
      stream.Close();
     }
    }
   }
   ClearClicks();
  }


  private void SetDefaultLayout_Click(object sender, RoutedEventArgs e)
  {
   Properties.Settings.Default.DefaultLayout = CurrentDisplay.SerializeLayout();
   Properties.Settings.Default.Save();
   ClearClicks();
  }

  private void ClearDefaultLayout_Click(object sender, RoutedEventArgs e)
  {
   Properties.Settings.Default.DefaultLayout = string.Empty;
   Properties.Settings.Default.Save();
   ClearClicks();
  }

  private void HandleResetLayout_Click(object sender, RoutedEventArgs e)
  {
   MenuItem mi = sender as MenuItem;
   if (mi == null)
   {
    return;
   }

   // The layout is chosen from the header text, so renaming these menu items in XAML changes what
   // they do. A header containing neither word does nothing.
   if (mi.Header.ToString().Contains("Portrait"))
   {
    CurrentDisplay.ResetLayout(CharacterSheet.LayoutStyle.Portrait);
	}
	else if (mi.Header.ToString().Contains("Landscape"))
   {
    CurrentDisplay.ResetLayout(CharacterSheet.LayoutStyle.Landscape);
   }

   ClearClicks();
  }

  private void AddPage_Click(object sender, RoutedEventArgs e)
  {
   MenuItem mi = sender as MenuItem;
   if (mi == null)
   {
    return;
   }

   if (mi.Header.ToString().Contains("Portrait"))
   {
    CurrentDisplay.AddPage(CharacterSheet.PageStyle.CustomPortrait, CharacterSheet.LayoutStyle.Portrait, true);
   }
   else if (mi.Header.ToString().Contains("Landscape"))
   {
    CurrentDisplay.AddPage(CharacterSheet.PageStyle.CustomLandscape, CharacterSheet.LayoutStyle.Landscape, true);
   }
   ClearClicks();
  }

  private void RemovePages_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.RemoveEmptyPages();
   ClearClicks();
  }


  private void HandleHidePanelButtons_Click(object sender, RoutedEventArgs e)
  {
   MenuItem mi = sender as MenuItem;
   if (mi == null)
   {
    return;
   }

   bool toggled = CurrentDisplay.ToggleButtonVisibility();
   if (toggled == true)
   {
    // The header flips between "Hide…" and "Show…" only when ToggleButtonVisibility returns true.
    // Otherwise it keeps its current text.
    mi.Header = (mi.Header.ToString().IndexOf("Hide") == 0 ? "Show Panel Buttons" : "Hide Panel Buttons");
   }

   ClearClicks();
  }

  private void HandleLockPanels_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.MobilePanelsLocked = !CurrentDisplay.MobilePanelsLocked;
   MenuLockPanels.IsChecked = !CurrentDisplay.MobilePanelsLocked;
   PanelsButton.IsChecked = !CurrentDisplay.MobilePanelsLocked;
   ClearClicks();
  }

  private void About_Click(object sender, RoutedEventArgs e)
  {
   ClearClicks();
  }
  public TipsWindow tips;
  private void Tips_Click(object sender, RoutedEventArgs e)
  {
   // Showing tips from Help turns the startup setting back on and saves it.
   Properties.Settings.Default.TipsWindow = true;
   Properties.Settings.Default.Save();
   ShowTipsWindow();
  }


  private void AddPanel_Click(object sender, RoutedEventArgs e)
  {
   MenuItem mi = sender as MenuItem;
   if (mi == null)
   {
    return;
   }

   // Keys must match the XAML headers exactly. A header with no matching case adds no panel.
   switch (mi.Header.ToString())
   {
    case "Initiative": CurrentDisplay.AddNewPanel(PanelTypes.INITIATIVE); break;
    case "Ability Scores": CurrentDisplay.AddNewPanel(PanelTypes.ABILITY_SCORES); break;
    case "Hit Points": CurrentDisplay.AddNewPanel(PanelTypes.HIT_POINTS); break;
    case "Skills": CurrentDisplay.AddNewPanel(PanelTypes.SKILLS); break;
    case "Defenses": CurrentDisplay.AddNewPanel(PanelTypes.DEFENSES); break;
    case "Race Features": CurrentDisplay.AddNewPanel(PanelTypes.RACE_FEATURES); break;
    case "Class/Path/Destiny Features": CurrentDisplay.AddNewPanel(PanelTypes.CLASS_FEATURES); break;
    case "Languages": CurrentDisplay.AddNewPanel(PanelTypes.LANGUAGES); break;
    case "Movement": CurrentDisplay.AddNewPanel(PanelTypes.MOVEMENT); break;

    case "Attack Workspace": CurrentDisplay.AddNewPanel(PanelTypes.ATTACK_WORKSPACE); break;
    case "Damage Workspace": CurrentDisplay.AddNewPanel(PanelTypes.DAMAGE_WORKSPACE); break;
    case "Basic Attacks": CurrentDisplay.AddNewPanel(PanelTypes.BASIC_ATTACKS); break;
    case "Feats": CurrentDisplay.AddNewPanel(PanelTypes.FEATS); break;
    case "Powers": CurrentDisplay.AddNewPanel(PanelTypes.POWERS_PANEL); break;
    case "Magic Items": CurrentDisplay.AddNewPanel(PanelTypes.MAGIC_ITEMS_PANEL); break;
    case "Other Equipment": CurrentDisplay.AddNewPanel(PanelTypes.OTHER_EQUIPMENT); break;
    case "Rituals/Alchemy": CurrentDisplay.AddNewPanel(PanelTypes.RITUALS); break;
    case "Coins and Wealth": CurrentDisplay.AddNewPanel(PanelTypes.COINS_AND_WEALTH); break;

    case "Character Portrait": CurrentDisplay.AddNewPanel(PanelTypes.PORTRAIT); break;
    case "Companion": CurrentDisplay.AddNewPanel(PanelTypes.COMPANION); break;
    case "Familiar": CurrentDisplay.AddNewPanel(PanelTypes.FAMILIAR); break;

    case "Item Notes": CurrentDisplay.AddNewPanel(PanelTypes.NOTES_ITEMS); break;
    case "House Rules": CurrentDisplay.AddNewPanel(PanelTypes.NOTES_HOUSERULES); break;
    case "Stat Notes": CurrentDisplay.AddNewPanel(PanelTypes.NOTES_STATS); break;
    case "Personality Traits": CurrentDisplay.AddNewPanel(PanelTypes.NOTES_PERSONALITY); break;
    case "Mannerisms and Appearance": CurrentDisplay.AddNewPanel(PanelTypes.NOTES_APPEARANCE); break;
    case "Character Background": CurrentDisplay.AddNewPanel(PanelTypes.NOTES_BACKGROUND); break;
    case "Companions and Allies": CurrentDisplay.AddNewPanel(PanelTypes.NOTES_ALLIES); break;
    case "Session and Campaign Notes": CurrentDisplay.AddNewPanel(PanelTypes.NOTES_SESSION); break;
   }

   ClearClicks();
  }

  private void ZoomLevel_Click(object sender, RoutedEventArgs e)
  {
   // Good faith dog check :P
   if (sender.GetType() != typeof(MenuItem))
   {
    return;
   }

   MenuItem mi = sender as MenuItem;
   Match m = Regex.Match(mi.Header.ToString(), @"(\d+)");
   int zoomLevel = ToInt(m.Captures[0].Value);

   // Zoom values outside 10–500 are ignored, and the menu checks are left as they were.
   if ((zoomLevel < 10)||(zoomLevel > 500))
   {
    return; // bound this
   }

   CurrentDisplay.SetZoomLevel(zoomLevel);
	
   foreach (MenuItem zoomItem in MenuHeaderZoom.Items)
   {
    zoomItem.IsChecked = false;
   }
   mi.IsChecked = true;

   ClearClicks();
  }
	
  private void HandlePageFlow_Click(object sender, RoutedEventArgs e)
  {
   MenuItem mi = sender as MenuItem;
   if (mi == null)
   {
    return;
   }

   if (mi.Header.ToString().Contains("Horizontal"))
   {
    CurrentDisplay.ChangeOrientation(CharacterSheet.OrientationStyle.Horizontal);
    MenuHorPageFlow.IsChecked = true;
    MenuVerPageFlow.IsChecked = false;
   }
   else if (mi.Header.ToString().Contains("Vertical"))
   {
    CurrentDisplay.ChangeOrientation(CharacterSheet.OrientationStyle.Vertical);
    MenuHorPageFlow.IsChecked = false;
    MenuVerPageFlow.IsChecked = true;
   }

   ClearClicks();
  }

  // > ========== ATTACK POWERS MENU EVENTS ===================
  private void HandleShowPowerCardPages_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.TogglePowerCardPages();
   MenuShowPowerCards.IsChecked = CurrentDisplay.ShowPowerCardPages;
   
   // Every other menu handler calls ClearClicks, so the card appears only on the sixth consecutive
   // click here that leaves the cards showing. Any other action in between starts the count over.
   _eeClickCount++;
   if ((CurrentDisplay.ShowPowerCardPages)&&(_eeClickCount > 5))
   {
    CurrentDisplay.ShowEasterEggCard();
    CurrentDisplay.UpdatePowerCardPages();
    ClearClicks();
   }
  }

  private void PowerCardLayout_Click(object sender, RoutedEventArgs e)
  {
   // The layout switches only when the clicked item's layout is not the current one.
   CharacterSheet.LayoutStyle clicked = sender == MenuPowerCardLayoutPortrait ? CharacterSheet.LayoutStyle.Portrait : CharacterSheet.LayoutStyle.Landscape;
   if (clicked != CurrentDisplay.NewPowerLayoutAffinity) CurrentDisplay.TogglePowerCardLayout();
   MenuPowerCardLayoutPortrait.IsChecked = (CharacterSheet.LayoutStyle.Portrait == CurrentDisplay.NewPowerLayoutAffinity);
   MenuPowerCardLayoutLandscape.IsChecked = (CharacterSheet.LayoutStyle.Landscape == CurrentDisplay.NewPowerLayoutAffinity);
   ClearClicks();
  }

  private void HandleShowOptionalCards_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ToggleOptionalCards();
   CurrentDisplay.UpdateCharSheetPages();
   MenuShowOptionalCards.IsChecked = CurrentDisplay.ShowOptionalCards;
   ClearClicks();
  }

  private void HandleShowBasicAttackCards_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ToggleBasicAttackPowerCards();
   MenuShowBasicAttackCards.IsChecked = CurrentDisplay.ShowBasicAttackPowerCards;
   ClearClicks();
  }

  private void HandleShowNormalItemCards_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ToggleNormalItemCards();
   MenuShowNormalItemCards.IsChecked = CurrentDisplay.ShowNormalItemCards;
   ClearClicks();
  }

  private void HandleShowItemSetInfoCards_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ToggleItemSetInfoCards();
   MenuShowItemSetInfoCards.IsChecked = CurrentDisplay.ShowItemSetInfoCards;
   ClearClicks();
  }

  private void HandleShowBlankPowerCardPage_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ToggleBlankPowerCardPage();
   MenuShowBlankPowerCards.IsChecked = CurrentDisplay.ShowBlankPowerCardPage;
   ClearClicks();
  }

  // This is only useful when the player is showing his or her character sheet to others for inspection
  // and doesn't want them see private information such as gear, powers and other possible personally
  // identifiable or exploitable pieces of data
  private void HandleHidePersonalizedData_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.TogglePowerCardPersonalization();
   MenuShowPersonalizedData.IsChecked = CurrentDisplay.PersonalizedData;
   ClearClicks();
  }

  // This is for power cards that do not have a default weapon associated with them.
  private void HandleShowAllWeaponsForCards_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ToggleAllWeaponsForCards();
   MenuShowAllWeaponsForCards.IsChecked = CurrentDisplay.ShowAllWeaponsForCards;
   ClearClicks();
  }
  // < ========== ATTACK POWERS MENU EVENTS ===================

  // > ========== PAGE NUMBER MENU EVENT ===================
  private void HandleShowPageNumbers_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ToggleShowPageNumbers();
   MenuShowPageNumbers.IsChecked = CurrentDisplay.ShowPageNumbers;
   ClearClicks();
  }
  // < ========== PAGE NUMBER MENU EVENT ===================

  // > ========== JOURNAL PAGE MENU EVENT ===================
  private void HandleShowJournalPages_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ToggleJournalPages();
   MenuShowJournalPages.IsChecked = CurrentDisplay.ShowJournalPages;
   JournalButton.IsChecked = CurrentDisplay.ShowJournalPages;
   ClearClicks();
  }
  // < ========== JOURNAL PAGE MENU EVENT ===================

  // > ========== NOTES PAGE MENU EVENT ===================
  private void HandleShowNotesPage_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ToggleNotesPage();
   MenuShowNotesPage.IsChecked = CurrentDisplay.ShowNotesPage;
   NotesButton.IsChecked = CurrentDisplay.ShowNotesPage;
   ClearClicks();
  }
  // < ========== NOTES PAGE MENU EVENT ===================

  // Self explanatory
  private void FlavorTextHide_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ToggleFlavorText();
   SetFlavorTextState();
   ClearClicks();
  }
  private void FlavorTextHide()
  {
   CurrentDisplay.HideFlavorText();
   SetFlavorTextState();
   ClearClicks();
  }

  private void FlavorTextAbove_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.FT_InBody();
   SetFlavorTextState();
   ClearClicks();
  }
  private void FlavorTextBelow_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.FT_ReplacesEffects();
   SetFlavorTextState();
   ClearClicks();
  }

  /// <summary>
  /// Index 0 calls FlavorTextHide, not FlavorTextHide_Click, because the menu handler toggles while
  /// the combo must always hide. SetFlavorTextState writes SelectedIndex back with the same 0/1/2
  /// mapping, and that write raises nothing. An index of -1 (no selection) does nothing.
  /// </summary>
  private void FlavorState_Changed(object sender, SelectionChangedEventArgs e)
  {
   if (_settingFlavorState)
   {
    return;
   }

   switch (FlavorState.SelectedIndex)
   {
    default: break;
    case 0: FlavorTextHide();  break;
    case 1: FlavorTextAbove_Click(sender, null);  break;
    case 2: FlavorTextBelow_Click(sender, null);  break;
   }
  }


  private void RestorePowerCards_Click(object sender, RoutedEventArgs e)
  {
   // Unlike most handlers, these two leave the click count alone.
   CurrentDisplay.RestoreHiddenCards();
   // We don't ClearClicks here because this will be called
   // way more often than the Easter Egg trigger needs.
  }

  private void ResetPowerCards_Click(object sender, RoutedEventArgs e)
  {
   CurrentDisplay.ResetPowerCardWeapons();
  }

  private unsafe void HandleEraseHouserules_Click(object sender, RoutedEventArgs e)
  {
   D20Workspace workspace = CurrentDisplay.Workspace;

   if (workspace == null)
   {
    return;
   }
   
   // This is lazy but it works... we won't be removing the path, subclass, or I'd
   // class levels because we can't rescind those.

   {
    CharLevel* lev;

    System.UInt32 scoreIndex;

    // If the scores are not valid, clear them
    if (!workspace.legal_scores())
    {
     // Illegal scores are all reset to 0, not just the ones that are out of range.
     for (scoreIndex = 0; scoreIndex < workspace.num_scores(); scoreIndex++)
     {
      workspace.set_score(scoreIndex, 0);
     }
    }
    
    // Reset the choices having the user remove all of the user
    // edits we need and re-choose any illegal choices this will
    // automatically get rid of feats, powers, etc on the choices.
		bool keepExamining = true;
		// The scan restarts from the first choice whenever a choice was removed or re-chosen,
		// because either change can make other choices illegal. The loop ends only after a full
		// pass where Remove reported false and no choice was re-chosen.
		M_D20Choice choice;
		while (keepExamining)
		{
			keepExamining = false;
			choice = null;

			while (null != (choice = workspace.IterateCharChoices(choice)))
			{
				if (choice.IsUserEdit(workspace))
				{
					keepExamining |= choice.Remove(workspace); // Restart the examination from the top if one was removed
				}
				else if (!choice.IsLegalChoice(workspace))
				{
					choice.Choose(workspace); // change to -1
					keepExamining = true; // had to choose so start over
				}
			}
		}

    // Clean out any secondary changes made to the levels that otherwise would not be cleaned out
    // which could result in cruddy non-update based data :D
    // We can't use the RemoveLastLevel call because that still leaves a lot of records intact including
    // things like the intelligence skill selection that the base class uses.
    uint l = 1;
		// Levels are walked from 1 upward until GetLevel returns null. For each level, edit 0 is
		// deleted until the count reaches zero, so indexes never shift under the loop.
		while (null != (lev = workspace.GetLevel(l++)))
		{
			while (workspace.UserEditCount(lev) > 0)
			{
				workspace.DeleteUserEdit(lev, 0);
			}
		}
   }

   // A builder-backed sheet is refreshed through the builder's callback. Any other sheet updates
   // its own workspace and then the display.
   if (GetCurrentSheetInfo().m_sheet.stored_update != null)
   {
    GetCurrentSheetInfo().m_sheet.stored_update(false, false);
   }
   else
   {
    workspace.Update();
    CurrentDisplay.Update();
   }
   ClearClicks();
  }


  // Change the focus away from all of the textboxes around to get them to sync with the workspace.
  private void LoseFocus()
  {
   // Moving focus to the invisible 1×1 FocusDummy button makes any textbox being edited commit its
   // binding before the rest is applied.
   Keyboard.Focus(FocusDummy);
  }

  private void HandleShortRest_Click(object sender, RoutedEventArgs e)
  {
   LoseFocus();
   CurrentDisplay.ApplyShortRest();
   ClearClicks();
  }
  
  private void HandleMilestone_Click(object sender, RoutedEventArgs e)
  {
   LoseFocus();
   CurrentDisplay.ApplyMilestone();
   ClearClicks();
  }

  private void HandleExtendedRest_Click(object sender, RoutedEventArgs e)
  {
   LoseFocus();
   CurrentDisplay.ApplyExtendedRest();
   ClearClicks();
  }


  private void OverrideLayout_Click(object sender, RoutedEventArgs e)
  {
   bool state = Properties.Settings.Default.OverrideFileLayout;
   state = state ? false : true;

   Properties.Settings.Default.OverrideFileLayout = state;
   MenuOverrideLayout.IsChecked = state;

   // The default layout is applied at once only when the option is being turned on and a default
   // exists. The setting is written to disk only by the Save in the Closing handler.
   if ((state == true)&&(Properties.Settings.Default.DefaultLayout != string.Empty))
   {
    CurrentDisplay.DeserializeLayout(Properties.Settings.Default.DefaultLayout);
    CurrentDisplay.Update(false);
    CurrentDisplay.PlacePages();
   }
  }

  protected override void OnSourceInitialized(EventArgs e)
  {
   base.OnSourceInitialized(e);

   // ugly perfect
   try
   {
    WINDOWPLACEMENT wp = Properties.Settings.Default.WindowPlacement;
    if (wp.length != 0)
    {
     // A stored length of zero means no placement was ever saved, so the window keeps its default
     // position. The length is rewritten to the real struct size because SetWindowPlacement checks
     // that field.
     wp.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
     wp.flags = 0;
     // A window closed while minimized would otherwise reopen minimized. SW_SHOWMINIMIZED (2) is
     // turned into SW_SHOWNORMAL (1), and every other show state is kept.
     wp.showCmd = (wp.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : wp.showCmd);
     IntPtr hWnd = new WindowInteropHelper(this).Handle;
     SetWindowPlacement(hWnd, ref wp);
    }
   }
   catch
   { }

   // Set only after placement is restored, so SetWindowSizeBasedOnDisplay does not resize a window
   // that has no handle yet. Any failure above is swallowed so that stored settings never stop the
   // window from opening.
   _isSourceInitialized = true;
  }


  public void ShowTipsWindow()
  {
   // Bail if the setting is false for the tips window.
   if (!Properties.Settings.Default.TipsWindow)
   {
    return;
   }

   // The tips window is created only once, so the second SharedInitialization call from the
   // builder constructor just shows it again. The main window is shown first because WPF refuses
   // to set Owner to a window that has not been shown.
   if (tips == null)
   {
    tips = new TipsWindow();
    this.Show(); // Show the character sheet first
    tips.Owner = this;  // so the tips window is locked to it and hides when it hides.
   }
   tips.Show();
  }

 }
}
