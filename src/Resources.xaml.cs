/*
 * Code-behind for a resource dictionary whose templates raise events; each handler finds the
 * owning CharacterSheetDisplay or MobilePanel through the sender's DataContext and passes the same
 * sender and args to that object's method of the same name. GetParentDisplay and GetParentPanel do
 * the lookup, and a handler does nothing when it returns null. Two value converters follow: one
 * compares an int against the converter parameter, the other removes table tags from note text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public partial class CharSheetPanelResources:ResourceDictionary
    {
        /// <summary>
        /// Tries three routes in order: the DataContext as a panel data model, then as an owned
        /// object whose Owner is a panel data model, then the nearest MobilePanel found from the
        /// element itself. In the first two routes both ParentPage and ParentDisplay must be
        /// non-null, or the next route runs.
        /// </summary>
        private CharacterSheetDisplay GetParentDisplay(FrameworkElement fe)
        {
            if (fe == null) return null;
            PanelDataModelBase p;
            p = fe.DataContext as PanelDataModelBase;  
            if (p != null)
            {
                if (p.ParentPage != null)
                {
                    if (p.ParentPage.ParentDisplay != null)
                        return p.ParentPage.ParentDisplay;
                }
            }

            // Covers a DataContext that is not itself a panel model but is owned by one; a failed
            // as-cast gives null, so a DataContext of any other type falls through to the last
            // route.
            IOwnedObject o = fe.DataContext as IOwnedObject;
            p = (o != null) ? o.Owner as PanelDataModelBase : null;
            if (p != null)
            {
                if (p.ParentPage != null)
                {
                    if (p.ParentPage.ParentDisplay != null)
                        return p.ParentPage.ParentDisplay;
                }
            }
            // This route does not use the DataContext. Its ParentDisplay is returned as is, so the
            // result can still be null.
            MobilePanel parentPanel = MobilePanel.GetParentMobilePanel(fe);
            if (parentPanel == null) 
                return null;
            if(parentPanel.ParentPage == null) 
                return null;
            return parentPanel.ParentPage.ParentDisplay; 
        }

        /// <summary>
        /// A MobilePanelHeader DataContext is checked first, then a panel data model's ParentPanel.
        /// There is no search from the element itself, so an element with any other DataContext, or
        /// a null ParentPanel, gives null.
        /// </summary>
        private MobilePanel GetParentPanel(FrameworkElement fe)
        {
            if (fe == null) return null;

            MobilePanelHeader header = fe.DataContext as MobilePanelHeader;
            MobilePanel p;
            if(header != null)
            {
                p = header.ParentPanel;
                if (p != null)
                    return p;

            }
            PanelDataModelBase pdm;
            pdm = fe.DataContext as PanelDataModelBase;  
            if (pdm != null)
            {
                p = pdm.ParentPanel;
                if (p != null)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Passes the original sender and args on, so the display's handler sees the text box that
        /// lost focus rather than this dictionary.
        /// </summary>
        public void TaggedTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            FrameworkElement txtBox = sender as FrameworkElement;
            if (txtBox == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(txtBox);
            if (parentDisplay == null)
                return;
            parentDisplay.TaggedTextBox_LostFocus(sender,e);
        }

        /// <summary>
        /// Header clicks go to the panel found by GetParentPanel, not to the display.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement label = sender as FrameworkElement;
            if (label == null)
                return;
            MobilePanel parentPanel = GetParentPanel(label);
            if (parentPanel == null)
                    return;
        
            parentPanel.Header_MouseLeftButtonDown (sender,e);

        }

        /// <summary>
        /// Each WrappedText handler follows the same pattern: cast the sender, find its display,
        /// and pass the event on unchanged. A sender that is not a FrameworkElement, or one with no
        /// display, is ignored, and this code never sets Handled.
        /// </summary>
        private void WrappedText_MouseEnter(object sender, MouseEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement;
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;

            parentDisplay.WrappedText_MouseEnter(sender, e);

        }

        private void WrappedText_MouseLeave(object sender, MouseEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement;
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;
            parentDisplay.WrappedText_MouseLeave(sender, e);
        }

        private void WrappedText_MouseDown(object sender, MouseEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement; 
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;

            parentDisplay.WrappedText_MouseDown(sender, e);

        }

        private void WrappedText_MouseUp(object sender, MouseEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement;
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;
            parentDisplay.WrappedText_MouseUp(sender, e);
        }

        private void WrappedText_MouseMove(object sender, MouseEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement;
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;
            parentDisplay.WrappedText_MouseMove(sender, e);

        }

        /// <summary>
        /// The Portrait handlers use the same pattern, so a portrait whose DataContext cannot be
        /// traced to a display gets no mouse behaviour from these handlers.
        /// </summary>
        private void Portrait_MouseEnter(object sender, MouseEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement; 
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;
            parentDisplay.Portrait_MouseEnter(sender, e);

        }

        private void Portrait_MouseLeave(object sender, MouseEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement; 
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;
            parentDisplay.Portrait_MouseLeave(sender, e);
        }

        /// <summary>
        /// Runs on size changes, so it is called again for each resize. The display's
        /// Portrait_Rescale receives the SizeChangedEventArgs with the old and new sizes.
        /// </summary>
        public void Portrait_Rescale(object sender, SizeChangedEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement; 
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;
            parentDisplay.Portrait_Rescale(sender, e);
        }

        private void Portrait_MouseDown(object sender, MouseEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement; 
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;
            parentDisplay.Portrait_MouseDown(sender, e);

        }

        private void Portrait_MouseUp(object sender, MouseEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement; 
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;
            parentDisplay.Portrait_MouseUp(sender, e);

        }

        /// <summary>
        /// Passes MouseWheelEventArgs unchanged, so the display's Portrait_MouseWheel receives the
        /// wheel Delta.
        /// </summary>
        private void Portrait_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement; 
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;
            parentDisplay.Portrait_MouseWheel(sender, e);
        }

        private void Portrait_MouseMove(object sender, MouseEventArgs e)
        {
            FrameworkElement grid = sender as FrameworkElement; 
            if (grid == null)
                return;
            CharacterSheetDisplay parentDisplay = GetParentDisplay(grid);
            if (parentDisplay == null)
                return;
            parentDisplay.Portrait_MouseMove(sender, e);
        }

        private void CSPortrait_MouseDown(object sender, MouseEventArgs e)
        {
        }

        private void CSPortrait_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void CSPortrait_MouseUp(object sender, MouseEventArgs e)
        {
        }

        private void CSPortraitTranslate(double deltaX, double deltaY)
        {
        }

        private void CSPortrait_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void CSPortraitSize()
        {
        }
    }


    /// <summary>
    /// Yields true when the bound value is at least the parameter. For example, value 5 with
    /// parameter "3" gives 5 &gt;= 3, which is true; value 2 gives false.
    /// </summary>
    public class IntGreaterThanEqualToConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(Object value, Type targetType,
          Object parameter, System.Globalization.CultureInfo culture)
        {
            // Any target type other than Boolean gets null instead of a comparison, so only
            // bool-typed target properties get a result.
            if (targetType != typeof(Boolean))
                return null;
            // A ConverterParameter written in XAML arrives as a string and goes through
            // NumberHelpers.TryParseInt32Invariant. A parameter already boxed as int is unboxed
            // directly.
            int otherVal = (parameter is int)? (int)parameter : NumberHelpers.TryParseInt32Invariant (parameter.ToString());
            // The bound value is handled the same way: a boxed int is used as is, and anything
            // else goes through its ToString text.
            int myVal = (value is int) ? (int)value : NumberHelpers.TryParseInt32Invariant(value.ToString());
            return (myVal >= otherVal);
        }
        /// <summary>
        /// Only one-way conversion works: a binding that writes back through this converter throws.
        /// </summary>
        public object ConvertBack(Object value, Type targetType,Object parameter, System.Globalization.CultureInfo culture)

          { throw new NotImplementedException(); }

    }   

    // Converter to remove the HTML tables from notes. This is necessary because the notes section cannot properly display tables in WPF.
    public sealed class StripTablesConverter : IValueConverter
    {
        // Converts the value.
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value, or any value that is not a string, gives null.
            string noteText= value as string;
            if (noteText == null)
                return null;
            // String.Replace is ordinal and case-sensitive, so only the exact lowercase tags are
            // removed. Tags with attributes or other casing stay, and so do the row and cell tags.
            // For example, "<table><tr><td>x</td></tr></table>" becomes "<tr><td>x</td></tr>".
            noteText = noteText.Replace("<table>", "");
            noteText = noteText.Replace("</table>", "");
            return noteText;
        }

        // Converts back.
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException("Not supported");
        }

    }
}
