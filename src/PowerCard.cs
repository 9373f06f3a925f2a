/*
 * Abstract WPF card control that shows one rules-engine power or item on a fixed-size card, with
 * bindable properties whose change notices all go through one shared store. The constructor binds
 * four routed commands, so duplicate and remove ask the parent display to repaginate and then save
 * the layout. Subclasses supply Clone, GetInternalId and UpdateData. UpdateLimitedSpaceField
 * shortens values that are too wide and records their fields in ExplicitlyIncludedFields, which
 * ExcludedFields then takes out of the base exclusion list so BuildSpecifics prints them in full.
 * BuildSpecifics turns a rules element's specific fields, added fields and Power text into inline
 * runs, and recurses through MonkMovementTechnique for a child movement power. Visibility and
 * spellbook state round-trip through GetLayoutXml and SetLayoutXml.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    /// <summary>
    /// DataContext is set to the card itself in the constructor, so XAML bindings read these
    /// properties directly and refresh on the names passed to OnPropertyChanged.
    /// </summary>
    public abstract class PowerCard : UserControl, IHasDataSource, INotifyPropertyChanged
    {
        #region Commands
        public static readonly RoutedCommand Customize = new RoutedCommand("Customize", typeof(PowerCard));
        public static readonly RoutedCommand Reset = new RoutedCommand("Reset", typeof(PowerCard));
        public static readonly RoutedCommand Duplicate = new RoutedCommand("Duplicate", typeof(PowerCard));
        /// <summary>
        /// Remove_Executed only hides the card rather than deleting it, and the hidden state is
        /// saved and later restored through the layout XML.
        /// </summary>
        public static readonly RoutedCommand Remove = new RoutedCommand("Hide", typeof(PowerCard));
        #endregion

        #region Constants
        /// <summary>
        /// Fixed card size in device-independent pixels; the parent display lays out pages of cards
        /// of this size.
        /// </summary>
        public const int CardWidthPixels = 233;
        public const int CardHeightPixels = 321;
        
        #endregion

        #region Exclusions
        //Fields we don't want to show because they're already shown
        public static IEnumerable<string> lPowerExcludes = new List<string>
        {
            "Power Type".ToLower(),
            "Power Usage".ToLower(),
            "Class".ToLower(),
            "Level".ToLower(),
            "Keywords".ToLower(),
            "Action Type".ToLower(),
            "Attack Type".ToLower(),
            "Target".ToLower(),
            "Targets".ToLower(),
            "Display".ToLower(),
            "Primary Target".ToLower(),
        };

        /// <summary>
        /// Every entry is lowercased because BuildSpecifics compares field.ToLower() against these
        /// lists, so a mixed-case entry would never match.
        /// </summary>
        public static IEnumerable<string> lItemExcludes = new List<string>
        {
            "Level".ToLower(),
            "Gold".ToLower(),
            "Enhancement".ToLower(),
	        "Magic Item Type".ToLower(),
	        "Critical".ToLower(),
	        "Weapon".ToLower(),
	        "Armor".ToLower(),
	        "Property".ToLower(),
	        "Key Ability".ToLower(),
	        "InternalOnly".ToLower(),
	        "WeaponEquiv".ToLower(),
	        "EnchantEquiv".ToLower(),
	        "Granted Powers".ToLower(),
	        "Item Slot".ToLower(),
	        "Power".ToLower(),
        };
        #endregion

        /// <summary>
        /// Copied from the parent at construction; all rules-element lookups in this class go
        /// through it.
        /// </summary>
        protected D20RulesEngine.D20Workspace _workspace;
        protected CharacterSheetDisplay _parent;

        /// <summary>
        /// The property store is created first because every property setter calls
        /// OnPropertyChanged, which dereferences it.
        /// </summary>
        public PowerCard(CharacterSheetDisplay parent, string type)
        {
            _propertyChangedStore = new NotifyPropertyChangedBase(this);
            _parent = parent;
            _workspace = parent.Workspace;
            Type = type;
            IsBasicAttack = false;
            IsSpecialCard = false;
            IsInSpellbook = false;

            //Register Commands
            CommandBindings.Add(new CommandBinding(Customize, Customize_Executed));
            CommandBindings.Add(new CommandBinding(Reset, Reset_Executed));
            CommandBindings.Add(new CommandBinding(Duplicate, Duplicate_Executed));
            CommandBindings.Add(new CommandBinding(Remove, Remove_Executed));
            // Only Duplicate and Remove are listed as valid, although Customize and Reset are
            // bound as well.
            ValidCommands = new ObservableCollection<RoutedCommand>();
            ValidCommands.Add(Duplicate);
            ValidCommands.Add(Remove);

            // Binding to itself lets card templates bind straight to PowerName, FlavorText and the
            // other properties.
            this.DataContext = this;
        }

        /// <summary>
        /// Chains to the main constructor, so the command bindings are in place before
        /// IsInSpellbook is overwritten.
        /// </summary>
        public PowerCard(CharacterSheetDisplay parent, string type, bool book)
            : this(parent, type)
        {
            IsInSpellbook = book;
        }

        #region Command Executions
        /// <summary>
        /// Does nothing in the base card; a subclass must override it for Customize to have an
        /// effect.
        /// </summary>
        public virtual void Customize_Executed(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Restores both texts from their defaults. DefaultFlavorText stays null until
        /// BuildSpecifics fills it, so a reset before then sets FlavorText to null, and the next
        /// BuildSpecifics copies the default back in.
        /// </summary>
        public virtual void Reset_Executed(object sender, RoutedEventArgs e)
        {
            this.PowerName = DefaultPowerName;
            FlavorText = DefaultFlavorText;
        }

        /// <summary>
        /// The order matters: the clone is added before UpdatePowerCardPages so it gets placed on a
        /// page, and the layout is saved last so the new card is persisted.
        /// </summary>
        public virtual void Duplicate_Executed(object sender, RoutedEventArgs e)
        {
            PowerCard pc = Clone();
            _parent.AddPowerCard(pc);
            _parent.UpdatePowerCardPages();
            _parent.SaveLayoutData();
        }

        /// <summary>
        /// Hiding keeps the card in the parent's collection; repagination then lays out only the
        /// visible cards, and saving records Visibility as Hidden.
        /// </summary>
        public virtual void Remove_Executed(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Hidden;
            _parent.UpdatePowerCardPages();
            _parent.SaveLayoutData();
        }
        #endregion

        #region Properties
        protected string _defaultPowerName = string.Empty;
        public string DefaultPowerName
        {
            get
            {
                return _defaultPowerName;
            }
            set
            {
                _defaultPowerName = value;
                OnPropertyChanged("DefaultPowerName");
            }
        }
        protected string _powerName = String.Empty;
        public string PowerName
        {
            get
            {
                // "UNSET" acts as a marker value and reads back as an empty string, while the
                // field itself keeps the marker.
                return _powerName != "UNSET" ? _powerName : string.Empty;
            }
            set
            {
                _powerName = value;
                OnPropertyChanged("PowerName");
            }
        }
        protected string _powerNameSubText = String.Empty;
        public string PowerNameSubText
        {
            get
            {
                return _powerNameSubText;
            }
            set
            {
                _powerNameSubText = value;
                OnPropertyChanged("PowerNameSubText");
            }
        }
        protected string _powerType = String.Empty;
        public string PowerType
        {
            get
            {
                return _powerType;
            }
            set
            {
                _powerType = value;
                OnPropertyChanged("PowerType");
            }
        }
        protected string _keywords = String.Empty;
        public string Keywords
        {
            get
            {
                return _keywords;
            }
            set
            {
                _keywords = value;
                OnPropertyChanged("Keywords");
            }
        }
        protected bool _used = false;
        public bool Used
        {
            get
            {
                return _used;
            }
            set
            {
                _used = value;
                OnPropertyChanged("Used");
            }
        }
        protected string _action = String.Empty;
        public string Action
        {
            get
            {
                return _action;
            }
            set
            {
                _action = value;
                OnPropertyChanged("Action");
            }
        }
        protected FrameworkElement _powerDetails;
        public FrameworkElement PowerDetails
        {
            get
            {
                return _powerDetails;
            }
            set
            {
                _powerDetails = value;
                OnPropertyChanged("PowerDetails");
            }
        }
        /// <summary>
        /// Kept alongside PowerDetails so bindings can size the details area separately from the
        /// element shown in it.
        /// </summary>
        protected double _powerDetailsHeight;
        public double PowerDetailsHeight
        {
            get
            {
                return _powerDetailsHeight;
            }
            set
            {
                _powerDetailsHeight = value;
                OnPropertyChanged("PowerDetailsHeight");
            }
        }
        protected string _level = String.Empty;
        public string Level
        {
            get
            {
                return _level;
            }
            set
            {
                _level = value;
                OnPropertyChanged("Level");
            }
        }
        protected string _page = String.Empty;
        public string Page
        {
            get
            {
                return _page;
            }
            set
            {
                _page = value;
                OnPropertyChanged("Page");
            }
        }
        protected string _borderColor = String.Empty;
        public string BorderColor
        {
            get
            {
                return _borderColor;
            }
            set
            {
                _borderColor = value;
                OnPropertyChanged("BorderColor");
            }
        }
        protected string _linerColor = String.Empty;
        public string LinerColor
        {
            get
            {
                return _linerColor;
            }
            set
            {
                _linerColor = value;
                OnPropertyChanged("LinerColor");
            }
        }
        /// <summary>
        /// The three usage flags are independent booleans; nothing here stops more than one from
        /// being true at once.
        /// </summary>
        protected bool _checkedAtWill = false;
        public bool CheckedAtWill
        {
            get
            {
                return _checkedAtWill;
            }
            set
            {
                _checkedAtWill = value;
                OnPropertyChanged("CheckedAtWill");
            }
        }
        protected bool _checkedEncounter = false;
        public bool CheckedEncounter
        {
            get
            {
                return _checkedEncounter;
            }
            set
            {
                _checkedEncounter = value;
                OnPropertyChanged("CheckedEncounter");
            }
        }
        protected bool _checkedDaily = false;
        public bool CheckedDaily
        {
            get
            {
                return _checkedDaily;
            }
            set
            {
                _checkedDaily = value;
                OnPropertyChanged("CheckedDaily");
            }
        }

        #endregion

        #region Watermark
        /// <summary>
        /// A dependency property rather than a store-backed one, so it can be set from styles or
        /// templates; it defaults to null, which means no watermark.
        /// </summary>
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register("Watermark", typeof(Brush), typeof(PowerCard), new UIPropertyMetadata(null));

        public Brush Watermark
        {
            get
            {
                return (Brush)GetValue(WatermarkProperty);
            }
            set
            {
                SetValue(WatermarkProperty, value);
            }
        }
        #endregion

        #region INotifyPropertyChanged Members
        /// <summary>
        /// Forwards to the shared store; the PropertyChanged event below adds and removes handlers
        /// on that same store, so both ends use one notification source.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            _propertyChangedStore.OnPropertyChanged(name);
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { ((INotifyPropertyChanged)_propertyChangedStore).PropertyChanged += value; }
            remove { ((INotifyPropertyChanged)_propertyChangedStore).PropertyChanged -= value;  }
        }
        #endregion
        
        public ObservableCollection<RoutedCommand> ValidCommands { get; private set; }
        public string Type { get; private set; }
        public string InternalId { get; protected set; }
        public bool IsBasicAttack { get; protected set; }
        public bool IsSpecialCard { get; protected set; }
        public bool IsInSpellbook { get; protected set; }

        /// <summary>
        /// The base card hides item fields; a subclass can override this to return another list
        /// such as lPowerExcludes.
        /// </summary>
        protected virtual IEnumerable<string> BaseExcludedFields
        {
            get
            {
                return lItemExcludes;
            }
        }

        /// <summary>
        /// Checks the backing field instead of the property so that reading exclusions never
        /// creates the list. Except is case-sensitive, so added names must be lowercase to cancel
        /// an entry: if "level" was added, the result no longer holds "level" and BuildSpecifics
        /// prints that field.
        /// </summary>
        protected virtual IEnumerable<string> ExcludedFields
        {
            get
            {
                IEnumerable<string> excludes = BaseExcludedFields;
                if (_ExplicitlyIncludedFields != null)
                {
                    excludes = excludes.Except(ExplicitlyIncludedFields);
                }
                return excludes;
            }
        }
        private static Typeface fieldTypeface = new Typeface("Times New Roman");

        /// <summary>
        /// Measures the value at 8 points in fieldTypeface with a 5-pixel margin. With width 100,
        /// text measuring 97 fails 97 &lt; 95, so the field shows "See below" and affectedFields
        /// are added so the full text appears in the details.
        /// </summary>
        protected void UpdateLimitedSpaceField(ref string field, string value, double width, params string[] affectedFields)
        {
            FormattedText descriptionText = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, fieldTypeface, 8, Brushes.Black);
            if (descriptionText.Width < width-5)
            {
                field = value;
            }
            else
            {
                field = "See below";
                ExplicitlyIncludedFields.AddRange(affectedFields);
            }
        }

        /// <summary>
        /// Created lazily by the getter below; stays null until something adds to it.
        /// </summary>
        private List<string> _ExplicitlyIncludedFields;
        public List<string> ExplicitlyIncludedFields
        {
            get
            {
                if (_ExplicitlyIncludedFields == null)
                {
                    _ExplicitlyIncludedFields = new List<string>();
                }
                return _ExplicitlyIncludedFields;
            }
        }

        /// <summary>
        /// A no-op in the base card, so calling it is harmless for cards without weapons.
        /// </summary>
        public virtual void SetWeaponsToDefault()
        {
        }
        /// <summary>
        /// Show only ever makes a card visible; hiding is done by Remove_Executed and SetLayoutXml.
        /// </summary>
        public virtual void Show()
        {
            // A card that a Show ... option hides stays hidden, as the normal item cards do.
            if ((IsSpecialCard && !_parent.ShowOptionalCards) || (IsBasicAttack && !_parent.ShowBasicAttackPowerCards)) return;
            this.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Duplicate_Executed adds the returned card to the parent, so it must be a separate
        /// instance and not this one.
        /// </summary>
        public abstract PowerCard Clone();
        /// <summary>
        /// Takes raw pointers into the rules engine, so it can only be implemented in unsafe code.
        /// </summary>
        protected abstract unsafe string GetInternalId(params D20RulesEngine.RulesElement* [] rulesElemArray);
        /// <summary>
        /// UpdateLimitedSpaceField only appends, so without this clear the forced fields would pile
        /// up over repeated updates.
        /// </summary>
        public virtual void Update()
        {
            if (_ExplicitlyIncludedFields != null)
            {
                _ExplicitlyIncludedFields.Clear();
            }
        }
        public abstract void UpdateData(bool book);

        /// <summary>
        /// The element is named after the runtime subclass, so saved layouts tell card kinds apart.
        /// Visibility and bool are written with ToString, which gives values such as "Visible" and
        /// "True".
        /// </summary>
        public virtual XElement GetLayoutXml()
        {
            XElement cpXml = new XElement(this.GetType().Name);
            cpXml.SetAttributeValue("Visibility", this.Visibility.ToString());
            cpXml.SetAttributeValue("IsInSpellbook", IsInSpellbook.ToString());
            return cpXml;
        }

        public virtual void SetLayoutXml(XElement xe)
        {
            // A missing attribute means visible; any other value, Collapsed included, is read as
            // Hidden.
            this.Visibility = (xe.Attribute("Visibility") == null || "Visible" == xe.Attribute("Visibility").Value ? Visibility.Visible : Visibility.Hidden);
            // Compared ignoring case because IsInSpellbook.ToString() writes "True"; a missing
            // attribute means false.
            IsInSpellbook = xe.Attribute("IsInSpellbook") != null ? xe.Attribute("IsInSpellbook").Value.Equals("true", StringComparison.InvariantCultureIgnoreCase) : false;
        }

        #region Detail Building
        /// <summary>
        /// Body text block at 10 points that may shrink to half size before it trims at word
        /// boundaries.
        /// </summary>
        protected ScalingTextBlock CSScalingTextBlock()
        {
            ScalingTextBlock stb = new ScalingTextBlock
            {
                FontSize = 10,
                Padding   = new Thickness(2),
                TextTrimming = TextTrimming.WordEllipsis,
                MinScale  = .5f,
            };
            return stb;
        }

        /// <summary>
        /// Smaller 8-point variant with tighter horizontal padding, using the same shrink and trim
        /// rules.
        /// </summary>
        protected ScalingTextBlock AEScalingTextBlock()
        {
            ScalingTextBlock stb = new ScalingTextBlock
            {
                FontSize = 8,
                Padding = new Thickness(3, 1, 3, 1),
                TextTrimming = TextTrimming.WordEllipsis,
                MinScale = .5f,
            };
            return stb;
        }
        protected ScalingTextBlock BuildDetails(string text)
        {
            ScalingTextBlock stb = CSScalingTextBlock();
            stb.Text = text;
            return stb;
        }

        //returns true if there's a markup table that needs special handling
        protected bool ReplaceTable(ref string value)
        {
            // Strips the table tags and turns tabs into column separators, so
            // "<table>a\tb</table>" becomes "a : b"; FieldValue then adds it as one plain run with
            // no bold label.
            if (value.Contains("<table>"))
            {
                value = value.Replace("<table>", "");
                value = value.Replace("</table>", ""); 
                value = value.Replace("\t", " : ");
                return true;
            }
            return false;
        }

        public string DefaultFlavorText
        {
            get;
            set;
        }
        private string _FlavorText;
        public string FlavorText
        {
            get
            {
                // Null is returned as null, unlike "UNSET", and BuildSpecifics relies on that null
                // to tell that no flavor text has been assigned yet.
                return _FlavorText != "UNSET" ? _FlavorText : string.Empty;
            }
            set
            {
                _FlavorText = value;
                OnPropertyChanged("FlavorText");
            }
        }

        /// <summary>
        /// Null or empty flavor text adds nothing, so callers can call this without checking.
        /// </summary>
        protected void AddFlavorText(TextBlock tb)
        {
            if (!string.IsNullOrEmpty(FlavorText))
            {
                tb.Inlines.Add(new Italic(new Run(FlavorText)));
            }
        }

        private void FieldValue(ScalingTextBlock result, string field, string value)
        {
            // An empty value adds no line at all, not even its label.
            if (string.Empty == value) return;
            value = CharacterSheet.TabReplace(value);
            if (ReplaceTable(ref value))
            {
                result.TextBlock.Inlines.Add(new Run(value));
            }
            else
            {
                string secondary = string.Empty;
                int returnIndex;
                // Only the first carriage return splits the value: for "2d6 damage\rEffect" the
                // label line ends with "2d6 damage" and "Effect" follows on its own line, while
                // later returns stay in that second part.
                if ((returnIndex = value.IndexOf('\r')) != -1)
                {
                   secondary = value.Substring(returnIndex + 1);
                   value = value.Substring(0, returnIndex);
                }
                // Capitalizes only the first letter for the bold label, so field must be at least
                // one character long or Substring throws.
                string fieldName = CharacterSheet.TabReplace(field.Substring(0, 1).ToUpper() + field.Substring(1));
                result.TextBlock.Inlines.Add(new Bold(new Run(fieldName + ": ")));
                result.TextBlock.Inlines.Add(new Run(value + "\n"));
                if (string.Empty != secondary)
                {
                    result.TextBlock.Inlines.Add(new Run(secondary + "\n"));
                }
            }
        }
        /// <summary>
        /// When a block is passed in, fields are appended to it. This is how a movement technique
        /// shares its parent's block, which already shows the card's flavor text.
        /// </summary>
        protected unsafe ScalingTextBlock BuildSpecifics(ScalingTextBlock result, D20RulesEngine.RulesElement *elem, IEnumerable<string> excludes, string start)
        {
            // A block passed in counts as shared, and the flavor text is added only when a new
            // block is created here.
            bool shared = result != null;
            if (result == null)
            {
                result = CSScalingTextBlock();
            }
            //get the flavor text
            if (DefaultFlavorText == null)
            {
                // Fetched only while null, so the recursive pass for a movement technique keeps
                // the parent card's flavor text unless the parent lookup returned null.
                DefaultFlavorText = _workspace.RulesElementFlavorText(elem);
            }

            if (FlavorText == null)
            {
                FlavorText = DefaultFlavorText;
            }

            // Flavor text goes at the top only when the parent display shows it and does not
            // already put it in place of additional effects.
            if (!shared && _parent.ShowFlavorText && !_parent.ReplacesAdditionalEffects)
            {
                AddFlavorText(result.TextBlock);
                result.TextBlock.Inlines.Add(new LineBreak());
            }

            string field, value;
            int i;
            bool overriden;
            int j;
            // Hidden specifics are skipped, as are excluded names and names starting with an
            // underscore, which mark internal fields.
            for (i = 0; i < _workspace.RulesElementSpecificCount(elem); i++)
            {
                if (!_workspace.RulesElementSpecificIsHidden(elem, i) )
                {
                    field = _workspace.RulesElementSpecificField(elem, i);
                    if (!excludes.Contains(field.ToLower()) && !field.StartsWith("_"))
                    {
                        //determine whether there are more specific fields of the same name in this RE
                        overriden = false;
                        // When a field name occurs more than once, each occurrence shows its own
                        // value by index; a name that occurs once is looked up by name, which can
                        // return a value other than the raw specific.
                        for (j = 0; j < _workspace.RulesElementSpecificCount(elem); j++)
                        {
                            if (i != j && _workspace.RulesElementSpecificField(elem, j) == field)
                            {
                                overriden = true;
                                break;
                            }
                        }
                        //retrieve the appropriate specific
                        value = overriden ? _workspace.RulesElementSpecificValue(elem, i) : _workspace.RulesElementField(elem, field);
                        FieldValue(result, field, value);
                    }
                }
            }
            // Iteration starts from null; each call receives the previous field name and returns
            // the next, and null ends the loop.
            field = null;
            while ((field = _workspace.IterateAddedFields(elem, field)) != null)
            {
                if (!excludes.Contains(field.ToLower()) && !field.StartsWith("_"))
                {
                    value = _workspace.RulesElementField(elem, field);
                    FieldValue(result, field, value);
                }
            }
            // The Power text goes after all fields. Text up to "): " is bold, so "Daily
            // (Standard): text" shows bold "Daily (Standard" and then plain "): text".
            string power = _workspace.RulesElementField(elem, "Power");
            if (power != null)
            {
                int breakIndex = power.IndexOf("): ");
                if ( breakIndex != -1 )
                {
                    result.TextBlock.Inlines.Add(new Bold(new Run(power.Substring(0, breakIndex))));
                    result.TextBlock.Inlines.Add(new Run(power.Substring(breakIndex)));
                }
                else
                {
                    result.TextBlock.Inlines.Add(new Run(power));
                }
            }
            // Runs on every call; it returns at once unless the element is a monk technique.
            MonkMovementTechnique(result, elem, excludes, start);
            return result;
        }

        /// <summary>
        /// Adds a bold heading, then the child's action and attack types, then the child's fields
        /// into the same block. Passing the block in marks the recursive BuildSpecifics call as
        /// shared, so no second flavor text is added. Recursion stops at a child that is not a
        /// technique or cannot be found.
        /// </summary>
        protected unsafe void MonkMovementTechnique(ScalingTextBlock result, D20RulesEngine.RulesElement* elem, IEnumerable<string> excludes, string start)
        {
            string childPower = _workspace.RulesElementField(elem, "_ChildPower");
            bool bMonk = BasicUtils.IsMonkTechnique(_workspace, elem);
            if (bMonk == false)
                return;
            D20RulesEngine.RulesElement* mvRE = _workspace.FindRulesElement(childPower, null);
            if (mvRE == null)
                return;
            result.TextBlock.Inlines.Add(new Bold(new Run("Movement Technique\n")));
            result.TextBlock.Inlines.Add(new Bold(new Run(_workspace.RulesElementField(mvRE, "Action Type") + "     " + _workspace.RulesElementField(mvRE, "Attack Type") + "\n")));
            BuildSpecifics(result, mvRE, excludes, start);
        }
        #endregion

        #region Liner Color Settings
        /// <summary>
        /// These colours are set as strings, so the binding that reads LinerColor must convert
        /// names and hex values alike.
        /// </summary>
        protected void LinerAtWill()
        {
            LinerColor = "#aaddaa";
        }
        protected void LinerEncounter()
        {
            LinerColor = "#ddbbbb";
        }
        protected void LinerDaily()
        {
            LinerColor = "LightGray";
        }
        #endregion

        #region UpdatePowerCard
        /// <summary>
        /// Empty in the base card; calling it changes nothing.
        /// </summary>
        protected void UpdatePowerCard()
        {
        }
        #endregion

        #region Description Abbreviation Functions
        /// <summary>
        /// Null or empty gives an empty string. Any "(special)" adds "*", and keywords are tested
        /// in the order Standard, Minor, Move, Free, so "Minor Action (Special)" gives "Minor*".
        /// Other text is returned with Immediate shortened, so "Immediate Interrupt" becomes "Imm
        /// Interrupt".
        /// </summary>
        public string GetAbbreviatedActionTypeString(string strActionType)
        {
            if ( (null == strActionType) || (string.Empty == strActionType))
            {
                return string.Empty;
            }
            string strSpecial = strActionType.ToLower().Contains("(special)") ? "*" : ""; //fix for weirdness with alvivik slapping (Special) on everything

            strActionType = strActionType.Replace("Immediate", "Imm");
            if (strActionType.Contains("Standard")) return "Standard" + strSpecial;
            else if (strActionType.Contains("Minor")) return "Minor" + strSpecial;
            else if (strActionType.Contains("Move")) return "Move" + strSpecial;
            else if (strActionType.Contains("Free")) return "Free" + strSpecial;
            else return strActionType;
        }

        /// <summary>
        /// Magazine names keep the first word and the first number after it, so "Quarterly Magazine
        /// 12" gives "Quarterly 12". Other names keep the first character plus the first letter
        /// after each space, uppercased, so "Arcane power" gives "AP"; a single word is returned
        /// unchanged.
        /// </summary>
        public string GetAbbreviatedBookString(string strBookName)
        {
            if ((null == strBookName) || (string.Empty == strBookName))
            {
                return string.Empty;
            }

            string BookString = string.Empty;

            if (strBookName.Contains("Magazine"))
            {
                Match m;
                m =  Regex.Match(strBookName, @"^(.*?)\s.*?(\d+)");
                if (m.Success)
                {
                    BookString = m.Groups[1].Value + " " + m.Groups[2].Value;
                }
                else
                {
                    BookString = strBookName;
                }
            }
            else
            {
                Regex rgx = new Regex(@"\s(\w)", RegexOptions.Compiled);
                MatchCollection mc = rgx.Matches(strBookName);

                foreach (Match m in mc)
                {
                    BookString = BookString + m.Groups[1].Value;
                }
                if (string.Empty == BookString)
                {
                    BookString = strBookName;
                }
                else
                {
                    BookString = strBookName[0] + BookString;
                    BookString = BookString.ToUpper();
                }
            }
            return BookString;
        }

        /// <summary>
        /// Returns the name of the first character element of the given type, or an empty string
        /// when there is none; the loop body returns on its first pass.
        /// </summary>
        public unsafe string GetStockTypeString(D20RulesEngine.D20Type *type)
        {
            D20RulesEngine.CharElement* charElem = null;
            while ((charElem = _workspace.IterateCharElements(charElem, type)) != null)
            {
                return _workspace.RulesElementName(charElem);
            }
            return string.Empty;
        }
        #endregion

        #region Formatting Related Functions
        /// <summary>
        /// First estimates lines at about 42 characters each, counting every newline-ended segment
        /// as at least one line. With height 300 and start size 10, room is 300 / 13 ≈ 23 lines, so
        /// an estimate of 20 returns 10 without any measuring.
        /// </summary>
        public double GetLargestFontSize(string detailText, int width, int height, int padding, int startFontSize)
        {
            //Estimate how many lines it will take using the number of characters
            string dt = detailText.Replace("\r", "\n");
            int estLines = 0;
            int breakIndex = 0;
            int startIndex = 0;
            while ((breakIndex = dt.IndexOf("\n", breakIndex)) > -1)
            {
                estLines += ((breakIndex - startIndex) / 42)+1; //return must count
                breakIndex++;
                startIndex = breakIndex;
            }
            // After the loop breakIndex is always -1, so this branch runs only when the text
            // contains no newline at all.
            if (-1 == breakIndex && 0 == startIndex)//no returns
            {
                estLines +=  dt.Length / 42; //each line will have ~42 characters
            }
            if (estLines < height / (startFontSize * 1.3))
            {
                return startFontSize;
            }
            //binary search would be better here, but this is faster to implement
            double fontSize = startFontSize;
            // Otherwise it measures a real TextBlock of the given width and padding, lowering the
            // size by 0.5 until it fits. Once the size drops below 4.5 it returns at once (for
            // example 4.0), even if the text still overflows.
            TextBlock tb = new TextBlock();
            tb.Text = dt;
            tb.Padding = new Thickness(padding);
            tb.Width = width;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.FontSize = fontSize;
            tb.Arrange(new Rect());
            tb.UpdateLayout();
            while (tb.ActualHeight > height)
            {
                fontSize -= 0.5;
                if (fontSize < 4.5)
                {
                    return fontSize;
                }
                tb.FontSize = fontSize;
                tb.UpdateLayout();
            }
            return fontSize;
        }

        /// <summary>
        /// Appends text of the form "name: &lt;bonus&gt; attack, &lt;dmg&gt; damage", with the
        /// bonus formatted by GeneralHelpers.BonusFormat; the damage part is left out when dmg is
        /// null or empty.
        /// </summary>
        public void BuildPowerStatLine(StringBuilder sb, string name, int atk, string dmg)
        {
            sb.Append(name);
            sb.Append(": ");
            sb.Append(GeneralHelpers.BonusFormat(atk));
            sb.Append(" attack");
            if (!string.IsNullOrEmpty(dmg))
            {
                sb.Append(", ");
                sb.Append(dmg);
                sb.Append(" damage");
            }
        }
        #endregion

        #region IHasPropertyChangedStore Members
        /// <summary>
        /// Exposes the same store that raises PropertyChanged, so an IHasDataSource consumer and
        /// event subscribers see the same notifications.
        /// </summary>
        public IDataSource PropertyChangedStore
        {
            get
            {
                return _propertyChangedStore;
            }
        }
        private IDataSource _propertyChangedStore;
        #endregion
    }
}
