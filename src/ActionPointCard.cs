/*
 * Builds the special Action Point card. Update fills fixed rules text and colours, sets the point
 * count to 1, then signals AdditionalEffects so a bound view reads it again. Each read of
 * AdditionalEffects builds a new text block from the workspace's stacked "Action Point" text for
 * the character, an ally and a beast companion. Entries are grouped under bold headings only when
 * more than one group has any.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public class ActionPointCard : PowerCard
    {
        /// <summary>
        /// Text bound to the card's action point count; Update resets it to "1" each time it runs.
        /// </summary>
        protected string _actionPoints = string.Empty;

        /// <summary>
        /// Each pair is a key prefix and its heading. The empty prefix reads "Action Point" itself;
        /// the others read keys such as "ALLY.Action Point".
        /// </summary>
        private static KeyValuePair<string, string>[] prefixes = {
            new KeyValuePair<string, string>(string.Empty, "Self"),
            new KeyValuePair<string, string>("ALLY.", "Ally"),
            new KeyValuePair<string, string>("BEAST.", "Beast Companion")
        }; 
        /// <summary>
        /// The copy is built from the parent alone, so it holds nothing from this card beyond what
        /// its own Update recomputes.
        /// </summary>
        public override PowerCard Clone()
        {
            return new ActionPointCard(_parent);
        }

        public unsafe ActionPointCard(CharacterSheetDisplay parent)
            : base(parent, string.Empty, false)
        {
            // The null argument is ignored; the override returns a fixed id.
            InternalId = GetInternalId(null);
            IsSpecialCard = true;
            Update();
        }

        protected override unsafe string GetInternalId(params D20RulesEngine.RulesElement*[] rulesElemArray)
        {
            return "ActionPointCard";
        }

        public string ActionPoints
        {
            get
            {
                return _actionPoints;
            }
            set
            {
                _actionPoints = value;
                OnPropertyChanged("ActionPoints");
            }
        }

        public ScalingTextBlock AdditionalEffects
        {
            get
            {
                ScalingTextBlock details = new ScalingTextBlock
                {
                    MinScale = 0.5f,
                    Padding = new Thickness(2.0),
                    TextTrimming = TextTrimming.WordEllipsis,
                    FontSize = 10
                };
                // For each prefix, the stacked text is split on ';' and empty pieces are dropped;
                // prefixes with no entries are removed. Example: "Melee: +1 to hit;;Heal 5" gives
                // two entries.
                var bonusArray = prefixes.Select(prefix => new { Prefix = prefix, Strings = _workspace.GetStackedTextString(prefix.Key + "Action Point", ";").Split(';').Where(s => s.Length > 0).ToArray() }).Where(v => v.Strings.Length > 0).ToArray();
                foreach (var bonus in bonusArray)
                {
                    string indent = string.Empty;
                    // Headings appear only when two or more groups have entries; a single group is
                    // listed bare. The indent then goes only before bold labels, not before text
                    // that has no colon.
                    if (bonusArray.Length > 1)
                    {
                        details.TextBlock.Inlines.Add(new Bold(new Run(bonus.Prefix.Value)));
                        details.TextBlock.Inlines.Add(new LineBreak());
                        indent = "    ";
                    }
                    foreach (string item in bonus.Strings.Where(s => !string.IsNullOrEmpty(s)))
                    {
                        var pos = 0;
                        // "Melee: +1 to hit" becomes a bold "Melee: " followed by "+1 to hit.".
                        // Text with no colon is shown whole, without a label. Only the first colon
                        // ends the label, so the effect keeps any later ones.
                        var parts = item.Split(new[] { ':' }, 2);
                        if (parts.Length > 1)
                        {
                            // pos moves past the label, so parts[pos] is the effect whether or not
                            // a label was found.
                            ++pos;
                            details.TextBlock.Inlines.Add(new Bold(new Run(indent + parts[0] + ": ")));
                        }
                        var effect = parts[pos];
                        // A missing final period is added, so "Heal 5" shows as "Heal 5.".
                        if (!effect.EndsWith("."))
                        {
                            effect += '.';
                        }
                        details.TextBlock.Inlines.Add(new Run(effect));
                        details.TextBlock.Inlines.Add(new LineBreak());
                    }
                }
                return details;
            }
        }

        /// <summary>
        /// Empty override: this card takes its data only from Update.
        /// </summary>
        public override void UpdateData(bool book)
        {
        }
        public override void Update()
        {
            base.Update();
            BorderColor = "DarkRed";
            LinerColor = "#ddbbbb";
            PowerType = "Encounter Special".ToUpper();
            PowerName = "Action Point";
            Page = "PH";
            PowerDetails = BuildDetails("You start with 1 action point. When you reach a milestone, you gain 1 more.\n\nOnce per encounter, you can spend 1 action point. You exchange it for an extra action: standard, move, or minor. It's a free action to spend a point. You can do so only on your turn and never during a surprise round. Some class features and paragon path features give you or an ally a bonus for spending an action point to gain an extra action.\n\nSome feats and paragon path features require that you spend action points to use them. Regardless of how you spend a point, you can spend only 1 between short rests.\n\nAfter an extended rest, you have 1 action point again, even if you had a different number before the extended rest.");
            ActionPoints = "1";
            // AdditionalEffects has no backing field, so this notification is what makes a bound
            // view call the getter again and rebuild the text.
            OnPropertyChanged("AdditionalEffects");
        }
    }
}
