using System;
using System.Windows;
using System.Windows.Controls;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    /// <summary>
    /// Provides data model for features panel.
    /// </summary>
    public class PanelModelFeatures : PanelDataModelResizable
    {
        private NoteHolder _features;
        private TextBlock _formattedTextBlock;

        /// <summary>
        /// Runs once for the type. The method is found by the name "UpdateSize", so renaming it
        /// breaks the size hook.
        /// </summary>
        static PanelModelFeatures()
        {
            // Set up property settings so when Width or Height changes, UpdateSize is called.
            //
            PanelDataModelBase.WidthProperty.AddPropertyStores(
                typeof(PanelModelFeatures),
                new PropertyStorageAttribute[] { new CallOnChangedMethodAttribute { MethodName = "UpdateSize" } });
            PanelDataModelResizable.HeightProperty.AddPropertyStores(
                typeof(PanelModelFeatures),
                new PropertyStorageAttribute[] { new CallOnChangedMethodAttribute { MethodName = "UpdateSize" } });
        }

        /// <summary>
        /// Gets or sets features holder object.
        /// </summary>
        public NoteHolder Features
        {
            get
            {
                return _features;
            }

            protected set
            {
                _features = value;
            }
        }

        /// <summary>
        /// Gets or sets text block view of FormattedText.
        /// </summary>
        public TextBlock FormattedTextBlock
        {
            get
            {
                return _formattedTextBlock;
            }

            set
            {
                UpdatePropertyValue("FormattedTextBlock", ref _formattedTextBlock, value);
            }
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="builder">Builder state object reference.</param>
        /// <param name="panel">owner panel.</param>
        /// <param name="type">Type of panel.</param>
        /// <param name="height">Initial height.</param>
        public unsafe PanelModelFeatures(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type, double height)
            : base(builder, panel, type)
        {
            // Only these three panel kinds assign Features, and UpdatePanel needs it set.
            if ((PanelTypes.CLASS_FEATURES == _type) || (PanelTypes.CLASS_FEATURES_LANDSCAPE == _type))
            {
                Features = new NoteHolder(_parent.ParentDisplay, this, Builder.Workspace.StockTypeClassFeature());
                // A negative height means use the default: the first value is for portrait, the
                // second for landscape.
                Height = height < 0 ? 
                    (PanelTypes.CLASS_FEATURES == _type ? 270 : 253) : height;
            }
            else if ((PanelTypes.RACE_FEATURES == _type) || (PanelTypes.RACE_FEATURES_LANDSCAPE == _type))
            {
                Features = new NoteHolder(_parent.ParentDisplay, this, Builder.Workspace.StockTypeRacialTrait());
                Height = height < 0 ? 
                    (PanelTypes.RACE_FEATURES == _type ? 151 : 134) : height;
            }
            else if ((PanelTypes.FEATS == _type) || (PanelTypes.FEATS_LANDSCAPE == _type))
            {
                Features = new NoteHolder(_parent.ParentDisplay, this, Builder.Workspace.StockTypeFeat());
                Height = height < 0 ? 
                    (PanelTypes.FEATS == _type ? 338 : 440) : height;
            }

            UpdatePanel();
        }

        /// <summary>
        /// Update in response to size changing.
        /// </summary>
        public void UpdateSize()
        {
            if (null != FormattedTextBlock)
            {
                // Wrapping is reset before measuring, so a NoWrap left by an earlier call does not
                // affect the new height.
                FormattedTextBlock.TextWrapping = TextWrapping.Wrap;
                // Measuring at the panel width with unbounded height gives the fully wrapped
                // height.
                FormattedTextBlock.Measure(new Size(Width, double.PositiveInfinity));

                // If the text box's height will end up too big for the available
                // vertical space, turn off wrapping so there's only one line.
                //
                if (FormattedTextBlock.DesiredSize.Height > Height)
                {
                    FormattedTextBlock.TextWrapping = TextWrapping.NoWrap;
                }
            }
        }

        /// <summary>
        /// Updates values based on current workspace state.
        /// </summary>
        public override void UpdatePanel()
        {
            // A new text block is built on every update, then fitted to the current size.
            FormattedTextBlock = Features.CreateTextBlock(true);
            UpdateSize();
        }
    }
}
