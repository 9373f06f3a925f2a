/*
 * Tests panel models against the shared test character: the action point panel's conditional bonus
 * text, a defense row that drops its feat bonus once the user edit is deleted, and a feat note
 * holder that saves, reloads and reverts notes through the workspace.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using D20RulesEngine;
using Xunit;

namespace CharTracker.Tests
{
    /// <summary>
    /// The sheet's panel models and their holders, updated from the workspace. Models that need a
    /// live panel are made without their constructor and owned by the character's sheet.
    /// </summary>
    public unsafe class PanelModelTests
    {
        [Fact]
        public void ActionPointConditionalsAreAnnounced()
        {
            D20Workspace ws = TestCharacter.Load();
            var model = (PanelModelActionPoints)RuntimeHelpers.GetUninitializedObject(typeof(PanelModelActionPoints));
            // UpdatePanel reaches the workspace through the owning sheet, because the skipped
            // constructor never supplied one.
            model.Owner = TestCharacter.Sheet(ws);
            var changed = new List<string>();
            model.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            model.UpdatePanel();
            // This comes from the Action Points stat's add of 1 together with its condition text.
            Assert.Equal("+1 when you spend one", model.AdditionalEffects);
            Assert.Contains("AdditionalEffects", changed);
        }

        [Fact]
        public void RemovedFeatBonusLeavesTheDefense()
        {
            D20Workspace ws = TestCharacter.Load();
            ws.UserEditStatAdd("Fortitude Defense", "Feat", 1, null);
            var fort = new PanelItemModelDefense(ws, "Fortitude Defense", "FORT", false);
            Assert.Equal("1", fort.FeatBonus);
            // Deletes entry 0 at the current level, which is the edit added above; after Update
            // the bonus is null rather than "0".
            ws.DeleteUserEdit(ws.GetLevel((uint)ws.Level()), 0);
            fort.Update(ws, false);
            Assert.Null(fort.FeatBonus);
        }

        [Fact]
        public void RevertedNoteIsSavedAsTheDefault()
        {
            D20Workspace ws = TestCharacter.Load();
            // Made as PanelModelFeatures makes the feats' holder, without the display it reads the
            // workspace from.
            var notes = (NoteHolder)RuntimeHelpers.GetUninitializedObject(typeof(NoteHolder));
            notes.Notes = new Dictionary<string, string>();
            notes.Defaults = new Dictionary<string, string>();
            TestCharacter.Set(notes, "_relationType", new Dictionary<string, NoteRelation>());
            TestCharacter.Set(notes, "_relationKeys", new Dictionary<string, string>());
            TestCharacter.Set(notes, "_ws", ws);
            // The field holds a pointer, so Pointer.Box wraps it before reflection can set it.
            TestCharacter.Set(notes, "_type", Pointer.Box(ws.StockTypeFeat(), typeof(D20Type*)));
            notes.Initialize();
            // Initialize takes the default note from the Alertness feat's short description and
            // keys it by the feat's element id.
            Assert.Equal("Not surprised", notes.Notes["ALERT"]);

            notes.Notes["ALERT"] = "Custom";
            notes.SaveNotes();
            notes.Initialize();
            Assert.Equal("Custom", notes.Notes["ALERT"]);

            notes.RevertAllNotesToDefault();
            // Saving after the revert stores the default text instead of the custom one, so
            // Initialize reads the default back.
            notes.SaveNotes();
            notes.Initialize();
            Assert.Equal("Not surprised", notes.Notes["ALERT"]);
        }
    }
}
