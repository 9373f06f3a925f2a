/*
 * Declares three enumerations: the kinds of panel a character sheet can hold (several with
 * landscape variants), the kinds of row in a power listing, and whether a note stands alone or is
 * a parent or child of another.
 */
using System.Windows;
using System.Windows.Controls;

namespace CharTracker
{
    public enum PanelTypes
    {
        /// <summary>
        /// UNKNOWN is the first member, so it is the default value of any PanelTypes field;
        /// WeaponWorkspaceHolder starts its panel type there until the constructor sets it.
        /// </summary>
        UNKNOWN,
        HEADER,
        HEADER_LANDSCAPE,
        INITIATIVE,
        ABILITY_SCORES,
        HIT_POINTS,
        SKILLS,
        DEFENSES,
        ACTION_POINTS,
        RACE_FEATURES,
        RACE_FEATURES_LANDSCAPE,
        CLASS_FEATURES,
        CLASS_FEATURES_LANDSCAPE,
        LANGUAGES,
        LANGUAGES_LANDSCAPE,
        MOVEMENT,
        SENSES,
        ATTACK_WORKSPACE,
        DAMAGE_WORKSPACE,
        BASIC_ATTACKS,
        FEATS,
        FEATS_LANDSCAPE,
        OTHER_EQUIPMENT,
        OTHER_EQUIPMENT_LANDSCAPE,
        COINS_AND_WEALTH,
        RITUALS,
        RITUALS_LANDSCAPE,
        POWERS_PANEL,
        MAGIC_ITEMS_PANEL,
        NOTES_PERSONALITY,
        NOTES_APPEARANCE,
        NOTES_BACKGROUND,
        NOTES_ALLIES,
        NOTES_SESSION,
        NOTES_SESSION_LANDSCAPE,

        PORTRAIT,
        COMPANION,
        FAMILIAR,
        NOTES_ITEMS,
        NOTES_HOUSERULES,

        NOTES_STATS
    };

    public enum PowerListingTypes
    {
        Header,
        AtWill,
        Encounter,
        Daily,
        Utility,
        Blank
    };

    public enum NoteRelation
	{
		Solo,
		Parent,
		Child
	};
}
