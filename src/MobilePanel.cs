/*
 * Builds the panels of the mobile character sheet. CreatePanelUsingPanelType makes a MobilePanel,
 * gives it its parent page and custom layout string, reads a height and selection labels from the
 * panel's CustHash, and picks a content model by PanelTypes. It then adds a header and a context
 * menu. GetPanelName supplies the display title, and its null result for header panels also means
 * no menu items are built. MobilePanelHeader holds the upper-cased title and a link back to its
 * panel. The custom string is set before any CustHash lookup in the factory.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using RulesEngineCommon;
using AlviVik.XAMLUtilities;

namespace CharTracker
{
    public static class PanelFactory
    {
        /// <summary>
        /// The selection labels of a workspace or basic-attack panel: every key of its layout
        /// entry but the "Expanded" flag that Serialize adds for a collapsed panel.
        /// </summary>
        public static List<string> GetLabels(HashTable custHash)
        {
            // Keys keep the order GetKeys gives them, and that order is the order handed to the
            // models. For keys "Melee", "Ranged", "Expanded" the result is "Melee", "Ranged". An
            // empty hash gives an empty list.
            return custHash.GetKeys().FindAll(key => "Expanded" != key);
        }

        public static MobilePanel CreatePanelByStringType(string type)
        {
            return new MobilePanel();
        }

        /// <summary>
        /// Content model and menu are chosen from type alone. The custom string may carry Height
        /// and Expanded entries and, for workspace and basic-attack panels, the label keys.
        /// </summary>
        public static MobilePanel CreatePanelUsingPanelType(ICharacterBuilderState builder, PageLayout parent, PanelTypes type, string custom)
        {
            MobilePanel mp = new MobilePanel();
            mp.ParentPage = parent;
            mp.SetCustomString(custom);

            // -1 stays when the hash is null or empty or has no non-empty "Height" entry. Only the
            // features, languages, loot-list, notes and character-notes models receive this value,
            // so a Height entry on any other panel type has no effect here.
            double height = -1;
            if (mp.CustHash != null && mp.CustHash.Count > 0)
            {
                string panelHeight = mp.CustHash.Lookup("Height");
                if (!string.IsNullOrEmpty(panelHeight))
                {
                    height = NumberHelpers.TryParseDoubleInvariant(panelHeight);
                }
            }

            // A panel type with no case here leaves Content unassigned by this method, so the cast
            // below finds no model and the collapse step is skipped.
            switch (type)
            {
                // Portrait and landscape variants of a kind share one model class, and the type
                // itself is still passed to the model.
                case PanelTypes.HEADER:
                case PanelTypes.HEADER_LANDSCAPE:
                    mp.Content = new PanelModelHeader(builder, mp, type);
                    break;

                case PanelTypes.INITIATIVE:
                    mp.Content = new PanelModelInitiative(builder, mp, type);
                    break;

                case PanelTypes.ABILITY_SCORES:
                    mp.Content = new PanelModelAbilityScores(builder, mp, type);
                    break;

                case PanelTypes.HIT_POINTS:
                    mp.Content = new PanelModelHitPoints(builder, mp, type);
                    break;

                case PanelTypes.SKILLS:
                    mp.Content = new PanelModelSkills(builder, mp, type);
                    break;

                case PanelTypes.DEFENSES:
                    mp.Content = new PanelModelDefenses(builder, mp, type);
                    break;

                case PanelTypes.ACTION_POINTS:
                    mp.Content = new PanelModelActionPoints(builder, mp, type);
                    break;

                case PanelTypes.RACE_FEATURES:
                case PanelTypes.RACE_FEATURES_LANDSCAPE:
                case PanelTypes.CLASS_FEATURES:
                case PanelTypes.CLASS_FEATURES_LANDSCAPE:
                case PanelTypes.FEATS:
                case PanelTypes.FEATS_LANDSCAPE:
                    mp.Content = new PanelModelFeatures(builder, mp, type, height);
                    break;

                case PanelTypes.LANGUAGES:
                case PanelTypes.LANGUAGES_LANDSCAPE:
                    mp.Content = new PanelModelLanguages(builder, mp, type, height);
                    break;

                case PanelTypes.MOVEMENT:
                    mp.Content = new PanelModelSpeed(builder, mp, type);
                    break;

                case PanelTypes.SENSES:
                    mp.Content = new PanelModelSenses(builder, mp, type);
                    break;

                // Each of the three label cases starts from an empty list, so a panel with no
                // saved layout entry gets a model with an empty label list rather than null.
                case PanelTypes.ATTACK_WORKSPACE:
                    List<string> awLabels = new List<string>();
                    if (mp.CustHash != null && mp.CustHash.Count > 0)
                    {
                        awLabels = GetLabels(mp.CustHash);
                    }
                    mp.Content = new PanelModelComboWorkspace(builder, mp, type, awLabels);                                        
                    break;

                case PanelTypes.DAMAGE_WORKSPACE:
                    List<string> dwLabels = new List<string>();
                    if (mp.CustHash != null && mp.CustHash.Count > 0)
                    {
                        dwLabels = GetLabels(mp.CustHash);
                    }
                    mp.Content = new PanelModelComboWorkspace(builder, mp, type, dwLabels);                    
                    break;

                case PanelTypes.BASIC_ATTACKS:
                    List<string> baLabels = new List<string>();
                    if (mp.CustHash != null && mp.CustHash.Count > 0)
                    {
                        baLabels = GetLabels(mp.CustHash);
                    }
                    mp.Content = new PanelModelBasicAttack(builder, mp, type, baLabels);
                    break;

                case PanelTypes.OTHER_EQUIPMENT:
                case PanelTypes.OTHER_EQUIPMENT_LANDSCAPE:
                case PanelTypes.RITUALS:
                case PanelTypes.RITUALS_LANDSCAPE:
                    mp.Content = new PanelModelLootList(builder, mp, type, height);
                    break;

                case PanelTypes.COINS_AND_WEALTH:
                    mp.Content = new PanelModelWealth(builder, mp, type);
                    break;

                case PanelTypes.POWERS_PANEL:
                    mp.Content = new PanelModelPowerList(builder, mp, type);
                    break;

                case PanelTypes.MAGIC_ITEMS_PANEL:
                    mp.Content = new PanelModelMagicItemList(builder, mp, type);
                    break;

                case PanelTypes.PORTRAIT:
                    mp.Content = new PanelModelPortrait(builder, mp, type);
                    break;

                case PanelTypes.NOTES_PERSONALITY:
                case PanelTypes.NOTES_APPEARANCE:
                case PanelTypes.NOTES_BACKGROUND:
                case PanelTypes.NOTES_ALLIES:
                case PanelTypes.NOTES_SESSION:
                case PanelTypes.NOTES_SESSION_LANDSCAPE:
                    mp.Content = new PanelModelNotes(builder, mp, type, height);
                    break;

                case PanelTypes.COMPANION:
                    mp.Content = new PanelModelCompanion(builder, mp, type);
                    break;

                case PanelTypes.FAMILIAR:
                    mp.Content = new PanelModelFamiliar(builder, mp, type);
                    break;

                case PanelTypes.NOTES_ITEMS:
                    mp.Content = new PanelModelCharacterNotes(builder, mp, type, height);
                    break;

                case PanelTypes.NOTES_HOUSERULES:
                    mp.Content = new PanelModelCharacterNotes(builder, mp, type, height);
                    break;

                case PanelTypes.NOTES_STATS:
                    mp.Content = new PanelModelCharacterNotes(builder, mp, type, height);
                    break;

            }

            // A collapsed panel's entry carries "Expanded=False": its model starts collapsed, and
            // the panel hides its content once its template is applied.
            PanelDataModelBase model = mp.Content as PanelDataModelBase;
            // Only the exact, case-sensitive string "False" collapses the model. Any other value,
            // such as "false", leaves IsExpanded as the model's constructor set it.
            if (null != model && "False" == mp.CustHash.Lookup("Expanded"))
            {
                model.IsExpanded = false;
            }

            // The header gets the same title GetNameString returns, which is null for header
            // panels.
            mp.Header = new MobilePanelHeader(mp, GetNameString(type));
            // The context menu and its open and close handlers are attached for every panel, even
            // those that get no items below.
            mp.ContextMenu = new ContextMenu();
            mp.ContextMenu.Opened += new RoutedEventHandler(mp.HandleContextMenuOpened);
            mp.ContextMenu.Closed += new RoutedEventHandler(mp.HandleContextMenuClosed);

            // Only types that GetPanelName names get menu items. HEADER, HEADER_LANDSCAPE and any
            // type it has no case for return null and keep an empty menu.
            if (GetNameString(type) != null)
            {
                // customizable lists the three panels that keep label selections, the same three
                // cases that read labels above. notable lists the feature and feat panels that
                // gain an Edit Notes entry.
                List<PanelTypes> customizable = new List<PanelTypes>() { PanelTypes.ATTACK_WORKSPACE, PanelTypes.DAMAGE_WORKSPACE, PanelTypes.BASIC_ATTACKS };
                List<PanelTypes> notable = new List<PanelTypes>() { PanelTypes.CLASS_FEATURES, PanelTypes.CLASS_FEATURES_LANDSCAPE,
                PanelTypes.FEATS, PanelTypes.FEATS_LANDSCAPE, PanelTypes.RACE_FEATURES, PanelTypes.RACE_FEATURES_LANDSCAPE};

                // Items are added in a fixed order: Show/Hide, Delete, then Customize and Edit
                // Notes when they apply, then Cancel.
                MenuItem miCollapse = new MenuItem();
                miCollapse.Header = "Show/Hide";
                miCollapse.Click += new RoutedEventHandler(mp.HandleCollapseExpandClick);
                mp.ContextMenu.Items.Add(miCollapse);

                MenuItem miDelete = new MenuItem();
                miDelete.Header = "Delete";
                miDelete.Click += (o, e) => mp.HandleHideClick();
                mp.ContextMenu.Items.Add(miDelete);

                if (customizable.Contains(type))
                {
                    MenuItem miCustomize = new MenuItem();
                    miCustomize.Header = "Customize";
                    miCustomize.Click += new RoutedEventHandler(mp.HandleCustomizeClick);
                    mp.ContextMenu.Items.Add(miCustomize);
                }

                if (notable.Contains(type))
                {
                    MenuItem miNotes = new MenuItem();
                    miNotes.Header = "Edit Notes";
                    miNotes.Click += new RoutedEventHandler(mp.HandleEditNoteClick);
                    mp.ContextMenu.Items.Add(miNotes);
                }

                // Cancel has no click handler of its own.
                MenuItem miCancel = new MenuItem();
                miCancel.Header = "Cancel";
                mp.ContextMenu.Items.Add(miCancel);

                // Model-supplied items go after a separator at the bottom, below Cancel. They are
                // added only when the content implements IProvideContextMenuItems.
                IProvideContextMenuItems menuProvider = mp.Content as IProvideContextMenuItems;
                if (menuProvider != null)
                {
                    mp.ContextMenu.Items.Add(new Separator());

                    var items = menuProvider.ProvideContextMenuItems();
                    // The loop casts each provided item to MenuItem, so an item of any other type
                    // would throw InvalidCastException.
                    foreach (MenuItem curMi in items)
                    {
                        mp.ContextMenu.Items.Add(curMi);
                    }
                }
            }

            return mp;
        }

        /// <summary>
        /// Returns the title in the capitalisation shown here, and MobilePanelHeader upper-cases it
        /// later, so "Hit Points" is displayed as "HIT POINTS". The result is null for header
        /// panels and for any type without a case.
        /// </summary>
        public static string GetPanelName(PanelTypes type)
        {
            switch (type)
            {
                case PanelTypes.HEADER:
                case PanelTypes.HEADER_LANDSCAPE:
                    return null;

                case PanelTypes.INITIATIVE:
                    return "Initiative";

                case PanelTypes.ABILITY_SCORES:
                    return "Ability Scores";

                case PanelTypes.HIT_POINTS:
                    return "Hit Points";

                case PanelTypes.SKILLS:
                    return "Skills";

                case PanelTypes.DEFENSES:
                    return "Defenses";

                case PanelTypes.ACTION_POINTS:
                    return "Action Points";

                case PanelTypes.RACE_FEATURES:
                case PanelTypes.RACE_FEATURES_LANDSCAPE:
                    return "Race Features";

                case PanelTypes.CLASS_FEATURES:
                case PanelTypes.CLASS_FEATURES_LANDSCAPE:
                    return "Class / Path / Destiny Features";

                case PanelTypes.LANGUAGES:
                case PanelTypes.LANGUAGES_LANDSCAPE:
                    return "Languages Known";

                case PanelTypes.MOVEMENT:
                    return "Movement";

                case PanelTypes.SENSES:
                    return "Senses";

                case PanelTypes.ATTACK_WORKSPACE:
                    return "Attack Workspace";

                case PanelTypes.DAMAGE_WORKSPACE:
                    return "Damage Workspace";

                case PanelTypes.BASIC_ATTACKS:
                    return "Basic Attacks";

                case PanelTypes.FEATS:
                case PanelTypes.FEATS_LANDSCAPE:
                    return "Feats";

                case PanelTypes.OTHER_EQUIPMENT:
                case PanelTypes.OTHER_EQUIPMENT_LANDSCAPE:
                    return "Other Equipment";

                case PanelTypes.COINS_AND_WEALTH:
                    return "Coins and Other Wealth";

                case PanelTypes.RITUALS:
                case PanelTypes.RITUALS_LANDSCAPE:
                    return "Rituals / Alchemy";

                case PanelTypes.POWERS_PANEL:
                    return "POWER INDEX";

                case PanelTypes.MAGIC_ITEMS_PANEL:
                    return "MAGIC ITEM INDEX";

                case PanelTypes.PORTRAIT:
                    return "Character Portrait";

                case PanelTypes.NOTES_PERSONALITY:
                    return "Personality Traits";

                case PanelTypes.NOTES_APPEARANCE:
                    return "Mannerisms and Appearance";

                case PanelTypes.NOTES_BACKGROUND:
                    return "Character Background";

                case PanelTypes.NOTES_ALLIES:
                    return "Companions And Allies";

                case PanelTypes.NOTES_SESSION:
                case PanelTypes.NOTES_SESSION_LANDSCAPE:
                    return "Session and Campaign Notes";

                case PanelTypes.COMPANION:
                    return "Companion";

                case PanelTypes.FAMILIAR:
                    return "Familiar";

                case PanelTypes.NOTES_ITEMS:
                    return "Item Notes";

                case PanelTypes.NOTES_HOUSERULES:
                    return "House Rules";

                case PanelTypes.NOTES_STATS:
                    return "Stat Notes";
            }

            return null;
        }

        /// <summary>
        /// Extension form of GetPanelName that lets callers write type.GetNameString(). It adds
        /// nothing else.
        /// </summary>
        public static string GetNameString(this PanelTypes type)
        {
            return GetPanelName(type);
        }
    }

    /// <summary>
    /// Holds the title and owning panel. Both setters are protected, so after construction only
    /// this class or a subclass can change them.
    /// </summary>
    public class MobilePanelHeader
    {
        private string _title;
        public string Title
        {
            get { return _title; }
            protected set { _title = value; }
        }

        private MobilePanel _parentPanel;
        public MobilePanel ParentPanel
        {
            get { return _parentPanel; }
            protected set { _parentPanel = value; }
        }

        public MobilePanelHeader(MobilePanel panel, string title)
        {
            this.ParentPanel = panel;
            // A null title stays null instead of throwing. ToUpper follows the current culture, so
            // "Class / Path / Destiny Features" becomes "CLASS / PATH / DESTINY FEATURES".
            this.Title = title == null ? null : title.ToUpper();
        }
    }
}
