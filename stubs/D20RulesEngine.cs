// PLACEHOLDER
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace D20RulesEngine
{
    public unsafe class D20Workspace
    {
        public const uint PREFER_MELEE = 1;
        public const uint PREFER_RANGE = 2;
        public const uint UNARMED = 4;
        public D20Workspace(string system) { throw null; }
        public void InitDatabase() { throw null; }
        public void Reset() { throw null; }
        public void Update() { throw null; }
        public bool Load(string filename) { throw null; }
        public bool Save(string filename) { throw null; }
        public string Error() { throw null; }
        public void LevelUp(int level) { throw null; }
        public int Level() { throw null; }
        public bool HasRights() { throw null; }
        // text strings
        public string GetTextString(string name) { throw null; }
        public void SetTextString(string name, string value) { throw null; }
        public string GetStackedTextString(string name, string separator) { throw null; }
        // stats
        public int GetCharStat(string stat) { throw null; }
        public int AbilityMod(int score) { throw null; }
        public int CharStatBonus(string stat, uint index) { throw null; }
        public int CharStatBonus(string stat, string bonusType) { throw null; }
        public uint CharStatBonusCount(string stat) { throw null; }
        public string CharStatBonusName(string stat, uint index) { throw null; }
        public int StockStatBaseActionPoints() { throw null; }
        public int StockStatHalfLevel() { throw null; }
        public void UserEditStatAdd(string stat, string unknown /* only null passed: type unknown */, int value, string note) { throw null; }
        public D20StatAdd* IterateStatAdds(D20StatAdd* prev, string stat) { throw null; }
        public bool StatAddApplies(D20StatAdd* statAdd) { throw null; }
        public CharElement* StatAddSource(D20StatAdd* statAdd) { throw null; }
        public int StatAddValue(D20StatAdd* statAdd) { throw null; }
        // ability scores
        public bool legal_scores() { throw null; }
        public uint num_scores() { throw null; }
        public uint score_base(uint index) { throw null; }
        public uint score_value(uint index) { throw null; }
        public int score_mod(uint index) { throw null; }
        public string score_name(uint index) { throw null; }
        public void set_score(uint index, uint value) { throw null; }
        // levels / user edits
        public CharLevel* GetLevel(uint level) { throw null; }
        public uint UserEditCount(CharLevel* level) { throw null; }
        public void DeleteUserEdit(CharLevel* level, uint index) { throw null; }
        // beast / companion
        public int BeastAbilityScore(RulesEngineCommon.Companion.BeastAbilityScores score) { throw null; }
        public uint BeastAttackBonus() { throw null; }
        public string BeastDamage() { throw null; }
        public uint BeastHitPoints() { throw null; }
        // choices
        public M_D20Choice IterateCharChoices(M_D20Choice prev) { throw null; }
        public M_D20Choice IterateCharChoices(M_D20Choice prev, D20Type* type) { throw null; }
        // char elements
        public CharElement* IterateCharElements(CharElement* prev, D20Type* type) { throw null; }
        public CharElement* FindCharElement(string name, D20Type* type) { throw null; }
        public CharElement* CharElementParent(CharElement* elem) { throw null; }
        public RulesElement* CharToRulesElement(CharElement* elem) { throw null; }
        public bool IsSpellbook(CharElement* elem) { throw null; }
        // rules elements
        public RulesElement* FindRulesElement(string id) { throw null; }
        public RulesElement* FindRulesElement(string name, D20Type* type) { throw null; }
        public RulesElement* IterateRulesElements(RulesElement* prev, D20Type* type) { throw null; }
        public bool HasRulesElement(RulesElement* elem) { throw null; }
        public D20Type* RulesElement_type(RulesElement* elem) { throw null; }
        public string RulesElementName(RulesElement* elem) { throw null; }
        public string RulesElementName(CharElement* elem) { throw null; }
        public string RulesElementID(RulesElement* elem) { throw null; }
        public string RulesElementField(RulesElement* elem, string field) { throw null; }
        public string RulesElementCategory(RulesElement* elem) { throw null; }
        public bool RulesElementCustom(RulesElement* elem) { throw null; }
        public string RulesElementDescription(RulesElement* elem) { throw null; }
        public string RulesElementFlavorText(RulesElement* elem) { throw null; }
        public string RulesElementSource(RulesElement* elem) { throw null; }
        public int RulesElementEncounterUses(RulesElement* elem) { throw null; }
        public int RulesElementSpecificCount(RulesElement* elem) { throw null; }
        public string RulesElementSpecificField(RulesElement* elem, int index) { throw null; }
        public bool RulesElementSpecificIsHidden(RulesElement* elem, int index) { throw null; }
        public string RulesElementSpecificValue(RulesElement* elem, int index) { throw null; }
        public string IterateAddedFields(RulesElement* elem, string prevField) { throw null; }
        public bool IsAugmentablePower(RulesElement* elem) { throw null; }
        public uint CharPowerAugmentCount(RulesElement* elem) { throw null; }
        public RulesElement* CharAugmentPowerVersion(RulesElement* elem, uint version) { throw null; }
        public bool IsDualPower(RulesElement* power) { throw null; }
        public bool IsImplement(RulesElement* elem) { throw null; }
        public int ItemSetCount(RulesElement* elem) { throw null; }
        // loot
        public CharLoot* IterateCharLoot(CharLoot* prev) { throw null; }
        public CharLoot* IterateWeapons(CharLoot* prev) { throw null; }
        public CharLoot* FindWeapon(AlviVik.XAMLUtilities.CharLootID id) { throw null; }
        public RulesElement* CharLootBase(CharLoot* loot) { throw null; }
        public RulesElement* CharLootEnchant(CharLoot* loot) { throw null; }
        public int CharLootCount(CharLoot* loot) { throw null; }
        public int CharLootEquip(CharLoot* loot) { throw null; }
        public string CharLootName(CharLoot* loot) { throw null; }
        public string CharLootNote(CharLoot* loot) { throw null; }
        public bool CharLootShowPowerCard(CharLoot* loot) { throw null; }
        public void SetCharLootShowPowerCard(CharLoot* loot, bool show) { throw null; }
        public bool IsDualWeapon(CharLoot* weapon) { throw null; }
        public bool IsValidPowerCombo(CharLoot* weapon, RulesElement* power) { throw null; }
        public RulesElement* DefaultPower(CharLoot* weapon) { throw null; }
        public RulesElement* DefaultPower(CharLoot* weapon, uint flags) { throw null; }
        public CharLoot* DefaultWeapon(RulesElement* power) { throw null; }
        public D20PowerStats PowerStats(CharLoot* weapon, RulesElement* power) { throw null; }
        public D20PowerStats PowerStats(CharLoot* weapon, RulesElement* power, uint flags) { throw null; }
        // stock types
        public D20Type* StockTypeArmor() { throw null; }
        public D20Type* StockTypeBackground() { throw null; }
        public D20Type* StockTypeClass() { throw null; }
        public D20Type* StockTypeClassFeature() { throw null; }
        public D20Type* StockTypeCompanion() { throw null; }
        public D20Type* StockTypeFamiliar() { throw null; }
        public D20Type* StockTypeFeat() { throw null; }
        public D20Type* StockTypeRacialTrait() { throw null; }
        public D20Type* StockTypeItemSet() { throw null; }
        public D20Type* StockTypeLanguage() { throw null; }
        public D20Type* StockTypeMagicItem() { throw null; }
        public D20Type* StockTypePower() { throw null; }
        public D20Type* StockTypeRace() { throw null; }
        public D20Type* StockTypeRitual() { throw null; }
        public D20Type* StockTypeSkill() { throw null; }
        public D20Type* StockTypeVision() { throw null; }
        public D20Type* StockTypeWeapon() { throw null; }
        // collections
        public System.Collections.ObjectModel.ObservableCollection<JournalEntry> journalEntries;
        public System.Collections.ObjectModel.ObservableCollection<CharacterNote> characterNotes;
    }
    public struct RulesElement { }
    public struct CharLoot { }
    public struct CharElement { }
    public struct CharLevel { }
    public struct D20StatAdd { }
    public struct D20Type { }
    public unsafe class D20PowerStats
    {
        public int attack;
        public string damage;
        public string defense;
        public string conditions;
        public string healing;
        public string dmg_components;
        public string hit_components;
        public string healing_components;
        public RulesElement* power;
        public uint AttBonusCount() { throw null; }
        public string AttBonusName(uint i) { throw null; }
        public int AttBonus(uint i) { throw null; }
        public uint DmgBonusCount() { throw null; }
        public string DmgBonusName(uint i) { throw null; }
        public int DmgBonus(uint i) { throw null; }
    }
    public unsafe class M_D20Choice
    {
        public RulesElement* ChosenElement() { throw null; }
        public bool IsUserEdit(D20Workspace ws) { throw null; }
        public bool IsLegalChoice(D20Workspace ws) { throw null; }
        public bool Remove(D20Workspace ws) { throw null; }
        public void Choose(D20Workspace ws) { throw null; }
    }
    public class CharacterNote { public string Name; public string Text; public string Section; }
    public class JournalEntry { }
    public class AdventureLogEntry : JournalEntry { }
}
