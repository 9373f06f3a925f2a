/*
 * Base view model behind each mobile panel: it records the panel, the page holding it and the
 * panel type, exposes expand state, width and character data, and turns its state into the text
 * entry a page stores in its layout. Subclasses refresh through UpdatePanel, which the page calls
 * right after adding the panel, and add their own settings through SerializeSpecific.
 */
using System.Windows;
using System.Windows.Controls;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public class PanelDataModelBase : RulesEnginePropertyWrapperBase
    {
        public static PropertyUpdatePropertyData WidthProperty = PropertyUpdateData.GetPropertyUpdateData(typeof(PanelDataModelBase), "Width");

        protected MobilePanel _panel;
        protected PageLayout _parent;
        protected PanelTypes _type;

        private bool _isExpanded = true;
        private double _Width;
        private D20Char _charInfo;

        public MobilePanel ParentPanel { get { return _panel; } }
        public PageLayout ParentPage { get { return _parent; } }
        public PanelTypes PanelType { get { return _type; } }
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { this.UpdatePropertyValue<PanelDataModelBase, bool>("IsExpanded", ref _isExpanded, value); }
        }
        
        public double Width
        {
            get { return WidthProperty.GetPropertyValue<double>(this, ref _Width); }
            set { WidthProperty.UpdatePropertyValue<double>(this, ref _Width, value); }
        }
        public D20Char CharInfo 
        { 
            get { return _charInfo; }
            set { this.UpdatePropertyValue<PanelModelHeader, D20Char>("CharInfo", ref _charInfo, value); }
        }

        public PanelDataModelBase(IRulesEnginePropertyWrapper owner, MobilePanel panel, PanelTypes type) 
        {
            this.Owner = owner;
            _panel = panel;
            // A panel may be null; the page is then null too, and SetParentPanel can attach one
            // later.
            _parent = (panel == null)? null : panel.ParentPage;
            _type = type;

            CharInfo = this.Builder.CharacterData.CharacterInfo;
        }

        /// <summary>
        /// Will be called periodically to update data in this panel.
        /// </summary>
        public virtual void UpdatePanel() { }

        public virtual void SetParentPanel(MobilePanel panel)
        {
            _panel = panel;
            _parent = (panel == null) ? null : panel.ParentPage;
        }

        /// <summary>
        /// Generate a string containing the data in this panel.
        /// </summary>
        /// <returns>string</returns>
        public string Serialize()
        {
            // Produces "TYPE" or "TYPE;settings", with settings joined by ':'; a collapsed panel
            // whose SerializeSpecific returns "Height=120" yields
            // "TYPE;Height=120:Expanded=False", which PageLayout.ApplyLayout splits at the first
            // ';'. Expand state is written only when false, so its absence means expanded.
            string entry = this.PanelType.ToString();
            string settings = SerializeSpecific();

            if (!this.IsExpanded)
            {
                if (settings != string.Empty)
                    settings += ":";
                settings += "Expanded=False";
            }

            if (settings != string.Empty)
                entry += ';' + settings;

            return entry;
        }

        /// <summary>
        /// Must be over-riden by most children. Generate a string serializing the data unique to a
        /// type.
        /// </summary>
        /// <returns>string</returns>
        protected virtual string SerializeSpecific()
        {
            return string.Empty;
        }
    }
}
