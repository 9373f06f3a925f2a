using System;
using System.Text;
using RulesEngineCommon;
using D20RulesEngine;

namespace CharTracker
{
    /// <summary>
    /// Provides data model for languages panel.
    /// </summary>
    public class PanelModelLanguages : PanelDataModelResizable
    {
        private string _languages;

        /// <summary>
        /// Gets or sets languages input.
        /// </summary>
        public string Languages
        {
            get
            {
                return _languages;
            }

            set
            {
                UpdatePropertyValue("Languages", ref _languages, value);
            }
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="builder">Builder state object reference.</param>
        /// <param name="panel">owner panel.</param>
        /// <param name="type">Type of panel.</param>
        /// <param name="height">Initial height.</param>
        public PanelModelLanguages(ICharacterBuilderState builder, MobilePanel panel, PanelTypes type, double height)
            : base(builder, panel, type)
        {
            // A negative height means use the default: 52 for LANGUAGES, 35 for any other type.
            Height = height < 0 ?
                (PanelTypes.LANGUAGES == type ? 52 : 35) : height;

            UpdatePanel();
        }

        /// <summary>
        /// Updates values based on current workspace state.
        /// </summary>
        public override unsafe void UpdatePanel()
        {
            D20Workspace ws = Builder.Workspace;
            StringBuilder sb = new StringBuilder(string.Empty);

            // Build list of languages.
            //
            D20Type* langType = ws.StockTypeLanguage();
            // Iteration starts from null and passes back the previous element until null is
            // returned. With no languages the field is an empty string.
            CharElement* charLang = null;
            while (null != (charLang = ws.IterateCharElements(charLang, langType)))
            {
                RulesElement* lang = ws.CharToRulesElement(charLang);

                // The separator goes only between names, giving for example "Common, Elven".
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(ws.RulesElementName(lang));
            }

            Languages = sb.ToString();
        }
    }
}
