// PLACEHOLDER
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace AlviVik.XAMLUtilities
{
    public class ObservableList<T> : System.Collections.ObjectModel.ObservableCollection<T> { }
    public interface IDataSource { void OnPropertyChanged(string name); }
    public interface IHasDataSource { IDataSource PropertyChangedStore { get; } }
    public class NotifyPropertyChangedBase : INotifyPropertyChanged, IDataSource
    {
        public NotifyPropertyChangedBase() { }
        public NotifyPropertyChangedBase(object source) { throw null; }
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name) { throw null; }
        public bool UpdatePropertyValue<TValue>(string name, ref TValue field, TValue value) { throw null; }
        public bool UpdatePropertyValue<TOwner, TValue>(string name, ref TValue field, TValue value) { throw null; }
    }
    public interface IOwnedObject { object Owner { get; set; } }
    public class BaseOwnedObject : NotifyPropertyChangedBase, IOwnedObject { public object Owner { get; set; } protected virtual void AttachToOwner() { } }
    public class BaseOwnedObject<T> : BaseOwnedObject { public new T Owner { get; set; } }
    public class PropertyUpdatePropertyData
    {
        public T GetPropertyValue<T>(object owner, ref T field) { throw null; }
        public void UpdatePropertyValue<T>(object owner, ref T field, T value) { throw null; }
        public void AddPropertyStores(Type type, PropertyStorageAttribute[] stores) { throw null; }
    }
    public static class PropertyUpdateData { public static PropertyUpdatePropertyData GetPropertyUpdateData(Type type, string propertyName) { throw null; } }
    public class ScalingTextBlock : TextBlock { public float MinScale { get; set; } public TextBlock TextBlock { get { throw null; } } }
    [AttributeUsage(AttributeTargets.All)] public class PropertyStorageAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class CallOnChangedMethodAttribute : PropertyStorageAttribute { public string MethodName { get; set; } }
    [AttributeUsage(AttributeTargets.All)] public class OwnedListAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class OwnedObjectAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class ListenForPropertyChangedAttribute : Attribute { public ListenForPropertyChangedAttribute(string name) { } }
    public static class NumberHelpers
    {
        public static int TryParseInt(string s) { throw null; }
        public static int TryParseInt32Invariant(string s) { throw null; }
        public static double TryParseDoubleInvariant(string s) { throw null; }
    }
    public static class OwnershipHelpers { public static T GetOwner<T>(object o) { throw null; } }
    public static class GeneralHelpers { public static string BonusFormat(int value) { throw null; } }
    public static class ListHelpers { public static IEnumerable<T> Alternate<T>(IEnumerable<T> items, Func<T> separator) { throw null; } }
    public static class StringExtensions_UNKNOWN_NAME { public static bool IsEmpty(this string s) { throw null; } }
}

