using System;
using System.Windows;
using RulesEngineCommon;

namespace CharTracker
{
    /// <summary>
    /// Provides data model for action points panel.
    /// </summary>
    public class PanelModelActionPoints : PanelDataModelBase
    {
        private string _currentActionPoints;
        private string _additionalEffects;
        private double _height;

        /// <summary>
        /// Gets tag for current action points input.
        /// </summary>
        public string CurrentActionPointsTag
        {
            get
            {
                // Must equal the key UpdatePanel reads and writes.
                return "CUR_Action Points";
            }
        }

        /// <summary>
        /// Gets or sets current action points.
        /// </summary>
        public string CurrentActionPoints
        {
            get
            {
                return _currentActionPoints;
            }

            set
            {
                UpdatePropertyValue("CurrentActionPoints", ref _currentActionPoints, value);
            }
        }

        /// <summary>
        /// Gets or sets string containing any conditionals for action points.
        /// </summary>
        public string AdditionalEffects
        {
            get
            {
                return _additionalEffects;
            }

            protected set
            {
                UpdatePropertyValue("AdditionalEffects", ref _additionalEffects, value);
            }
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="builder">Builder state object reference.</param>
        /// <param name="panel">owner panel.</param>
        /// <param name="type">Type of panel.</param>
        public PanelModelActionPoints(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type)
            : base(builder, panel, type)
        {
            // Fixed height, set before the first UpdatePanel.
            Height = 16;
            UpdatePanel();
        }

        /// <summary>
        /// Gets or sets height.
        /// </summary>
        public double Height
        {
            get
            {
                return _height;
            }

            set
            {
                UpdatePropertyValue("Height", ref _height, value);
            }
        }

        /// <summary>
        /// Updates values based on current workspace state.
        /// </summary>
        public override void UpdatePanel()
        {
            D20RulesEngine.D20Workspace ws = Builder.Workspace;

            // A null or empty entry is stored back as an empty string, so the input always reads a
            // string.
            if (string.IsNullOrEmpty(ws.GetTextString("CUR_Action Points")))
            {
                ws.SetTextString("CUR_Action Points", string.Empty);
            }

            CurrentActionPoints = ws.GetTextString("CUR_Action Points");
            AdditionalEffects = BasicUtils.BuildConditionalString(ws, "Action Points", false);
        }
    }
}
