/*
 * Exposes the portrait file path, together with the scale and pan values for the view that draws
 * it. The constructor registers a weak property-changed listener on the character info, limited to
 * "CharacterPortrait". Both that notification and UpdatePanel clear IsScaled when the portrait
 * changes, so the view scales it again. The panel also supplies a "Show Portrait" context menu
 * item bound to the character info.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using AlviVik.XAMLUtilities;
using RulesEngineCommon;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace CharTracker
{
  public class PanelModelPortrait : PanelDataModelBase, IWeakEventListener, IProvideContextMenuItems
  {
    public PanelModelPortrait(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type )
      : base(builder, panel, type)
    {
      // Start unscaled and unpanned before the first UpdatePanel reads the portrait path.
      ScaleFactor = 1.0;
      PanMargin = new Thickness(0);
      UpdatePanel();
      // The weak event pattern lets the character info raise this notification without holding
      // this panel alive.
      PropertyChangedEventManager.AddListener(
        builder.CharacterData.CharacterInfo, // object being listened for
        this, // object to handle the notification
        "CharacterPortrait" );
    }

    private bool _isScaled;
    public bool IsScaled
    {
      get { return _isScaled; }
      set { UpdatePropertyValue("IsScaled", ref _isScaled, value); }
    }

    private string _portraitFile;
    public string PortraitFile
    {
      get { return _portraitFile; }
      set { UpdatePropertyValue("PortraitFile", ref _portraitFile, value); }
    }

    private double _scaleFactor;
    public double ScaleFactor
    {
      get { return _scaleFactor; }
      set { UpdatePropertyValue("ScaleFactor", ref _scaleFactor, value); }
    }

    private Thickness _panMargin;
    public Thickness PanMargin
    {
      get { return _panMargin; }
      set { UpdatePropertyValue("PanMargin", ref _panMargin, value); }
    }

    private double _minScale;
    public double MinScale
    {
      get { return _minScale; }
      set { UpdatePropertyValue("MinScale", ref _minScale, value); }
    }
    private double _maxScale;
    public double MaxScale
    {
      get { return _maxScale; }
      set { UpdatePropertyValue("MaxScale", ref _maxScale, value); }
    }

    private double _scaleIncrement;
    public double ScaleIncrement
    {
      get { return _scaleIncrement; }
      set { UpdatePropertyValue("ScaleIncrement", ref _scaleIncrement, value); }
    }

    public override void UpdatePanel()
    {
      // Compares before assigning, so IsScaled is cleared only when the path actually changes.
      if (PortraitFile != CharInfo.CharacterPortrait)
      {
        IsScaled = false; // to force it to scale again.
      }
      PortraitFile = CharInfo.CharacterPortrait;
    }

    /// <summary>
    /// This method is required by the IWeakEventListener interface.
    /// </summary>
    public bool ReceiveWeakEvent( Type managerType, object sender, EventArgs e )
    {
      PropertyChangedEventArgs pArgs = e as PropertyChangedEventArgs;
      if( "CharacterPortrait" == pArgs.PropertyName )
      {
        IsScaled = false; // to force it to scale again.
      }
      // Returning true reports the event as handled to the weak event manager.
      return true;
    }

    public void ShowHidePortrait( object sender, RoutedEventArgs e )
    {
      // The menu item is not made checkable, so the click flips IsChecked here.
      var mItem = sender as MenuItem;
      if( null != mItem ) { mItem.IsChecked = !mItem.IsChecked; }
    }

    public List<MenuItem> ProvideContextMenuItems()
    {
      List<MenuItem> ret = new List<MenuItem>();
      MenuItem miShowPortrait = new MenuItem();
      miShowPortrait.Header = "Show Portrait";
      // The item's checked state is bound to ShowPortrait on the character info.
      Binding showBinding = new Binding( "ShowPortrait" );
      showBinding.Source = CharInfo;
      miShowPortrait.SetBinding( MenuItem.IsCheckedProperty, showBinding );
      miShowPortrait.Click += new RoutedEventHandler(ShowHidePortrait);
      ret.Add( miShowPortrait );
      return ret;
    }
  }
}
