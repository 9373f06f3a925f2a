// PLACEHOLDER
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RulesEngineCommon
{
    public interface IRulesEnginePropertyWrapper { }
    public unsafe interface ICharacterBuilderState : IRulesEnginePropertyWrapper
    {
        D20RulesEngine.D20Workspace Workspace { get; }
        CharacterBuilderData CharacterData { get; }
        void InfoViewer(D20RulesEngine.RulesElement* elem);
        void ConcatViewer(D20RulesEngine.RulesElement* elem);
    }
    public class RulesEnginePropertyWrapperBase : AlviVik.XAMLUtilities.BaseOwnedObject
    {
        public ICharacterBuilderState Builder { get { throw null; } }
        protected virtual void UpdateInternal() { }
        public virtual void Initialize() { }
    }
    public class CharacterBuilderData : AlviVik.XAMLUtilities.BaseOwnedObject<ICharacterBuilderState>
    {
        public D20Char CharacterInfo { get { throw null; } }
        public GearPageData GearPageData { get { throw null; } }
        public ICharacterBuilderState Builder { get { throw null; } }
        public D20RulesEngine.D20Workspace Workspace { get { throw null; } }
        public void Update() { throw null; }
    }
    public class GearPageData { public LoadInfo Load { get { throw null; } } }
    public class LoadInfo { public string Name { get { throw null; } } }
    public class D20Char : AlviVik.XAMLUtilities.NotifyPropertyChangedBase { public string CharacterPortrait { get { throw null; } } public string Name { get { throw null; } } /* Name & ShowPortrait: binding paths only */ public bool ShowPortrait { get; set; } public void Update() { throw null; } }
    public class ItemSet { public unsafe ItemSet(D20RulesEngine.D20Workspace ws, D20RulesEngine.RulesElement* elem) { throw null; } public void Update() { throw null; } }
    public static unsafe class BasicUtils
    {
        public static string BuildConditionalString(D20RulesEngine.D20Workspace ws, string stat, bool flag) { throw null; }
        public static string BuildSavingThrowString(D20RulesEngine.D20Workspace ws) { throw null; }
        public static string BuildResistancesString(D20RulesEngine.D20Workspace ws) { throw null; }
        public static string BuildCurrentEffectsString(D20RulesEngine.D20Workspace ws) { throw null; }
        public static bool GetWorkspaceStringAsBool(D20RulesEngine.D20Workspace ws, string name) { throw null; }
        public static bool IsMagicImplement(D20RulesEngine.D20Workspace ws, D20RulesEngine.RulesElement* elem) { throw null; }
        public static bool IsNonMagicImplement(D20RulesEngine.D20Workspace ws, D20RulesEngine.RulesElement* elem) { throw null; }
        public static bool IsMonkTechnique(D20RulesEngine.D20Workspace ws, D20RulesEngine.RulesElement* elem) { throw null; }
        public static string GetFirstOfStockType(D20RulesEngine.D20Workspace ws, D20RulesEngine.D20Type* type) { throw null; }
    }
    [AttributeUsage(AttributeTargets.All)] public class TextStringPropertyStorageAttribute : AlviVik.XAMLUtilities.PropertyStorageAttribute { public string Name { get; set; } }
}
namespace RulesEngineCommon.Companion
{
    public enum BeastAbilityScores { Strength, Constitution, Dexterity, Intelligence, Wisdom, Charisma }
    public class FamiliarBlock { }
    public unsafe class BeastBlock
    {
        public BeastBlock(D20RulesEngine.D20Workspace ws, D20RulesEngine.RulesElement* elem) { throw null; }
        public string ArmorClass { get { throw null; } }
        public string FortitudeDefense { get { throw null; } }
        public string ReflexDefense { get { throw null; } }
        public string WillDefense { get { throw null; } }
        public string Speed { get { throw null; } }
    }
    public class Familiar
    {
        public Familiar(D20RulesEngine.D20Workspace ws, D20RulesEngine.M_D20Choice choice, dCompSelected callback) { throw null; }
        public FamiliarBlock StatBlock { get { throw null; } }
    }
    public delegate void dCompSelected();
}
