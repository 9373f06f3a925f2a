// Stand-in for the maker's UI helper library (namespace AlviVik.XAMLUtilities): change-notifying
// base classes, owned objects and lists, the attribute-driven property updates, a text block that
// scales its text to fit, and small parsing/formatting helpers. Written from CharTracker's calls.
// (CharLootID lives in CharLootID.cs.)
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlviVik.XAMLUtilities
{
    internal interface IOwnerList { object ItemOwner { set; } }

    /// <summary>A list that raises collection changes. Put in an [OwnedList] property, it gives
    /// its items (present and later added) the property's owner as Owner.</summary>
    public class ObservableList<T> : ObservableCollection<T>, IOwnerList
    {
        private object _itemOwner;
        object IOwnerList.ItemOwner { set { _itemOwner = value; foreach (T item in this) Own(item); } }
        private void Own(T item) { if (_itemOwner != null && item is IOwnedObject o) o.Owner = _itemOwner; }
        protected override void InsertItem(int index, T item) { Own(item); base.InsertItem(index, item); }
        protected override void SetItem(int index, T item) { Own(item); base.SetItem(index, item); }
    }

    public interface IDataSource { void OnPropertyChanged(string name); }
    public interface IHasDataSource { IDataSource PropertyChangedStore { get; } }

    public class NotifyPropertyChangedBase : INotifyPropertyChanged, IDataSource
    {
        private readonly object _source;
        private Dictionary<string, PropertyChangedEventHandler> _listeners;

        public NotifyPropertyChangedBase() { _source = this; }
        /// <summary>A store that raises its events with <paramref name="source"/> as sender.</summary>
        public NotifyPropertyChangedBase(object source) { _source = source ?? this; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name) { PropertyChanged?.Invoke(_source, new PropertyChangedEventArgs(name)); }

        /// <summary>Assigns the field; when the value changed, applies the property's attributes
        /// and raises PropertyChanged. Returns whether it changed.</summary>
        public bool UpdatePropertyValue<TValue>(string name, ref TValue field, TValue value)
        {
            return PropertyUpdateData.GetPropertyUpdateData(GetType(), name).Update(this, ref field, value);
        }

        /// <summary>Same as the one-type form. The attributes are those of the property on the
        /// runtime type, since TOwner need not be the type of this object.</summary>
        public bool UpdatePropertyValue<TOwner, TValue>(string name, ref TValue field, TValue value)
        {
            return UpdatePropertyValue(name, ref field, value);
        }

        /// <summary>[ListenForPropertyChanged]: moves this object's handler for property
        /// <paramref name="property"/> from the old value to the new one.</summary>
        internal void Listen(string property, string[] names, object oldValue, object newValue)
        {
            if (_listeners == null) _listeners = new Dictionary<string, PropertyChangedEventHandler>();
            if (!_listeners.TryGetValue(property, out PropertyChangedEventHandler handler))
            {
                _listeners[property] = handler = (s, e) =>
                {
                    foreach (string n in names.Where(n => string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == n))
                        Reflect.Call(this, property + "_" + n + "Changed");
                };
            }
            if (oldValue is INotifyPropertyChanged o) o.PropertyChanged -= handler;
            if (newValue is INotifyPropertyChanged v) v.PropertyChanged += handler;
        }
    }

    internal static class Reflect
    {
        /// <summary>Calls the parameterless instance method <paramref name="name"/> of
        /// <paramref name="target"/> (any access level); nothing when there is none.</summary>
        internal static void Call(object target, string name)
        {
            MethodInfo m = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public interface IOwnedObject { object Owner { get; set; } }

    public class BaseOwnedObject : NotifyPropertyChangedBase, IOwnedObject
    {
        private object _owner;
        /// <summary>Setting a new, non-null owner calls AttachToOwner.</summary>
        public object Owner
        {
            get { return _owner; }
            set
            {
                if (ReferenceEquals(_owner, value)) return;
                _owner = value;
                if (value != null) AttachToOwner();
            }
        }
        /// <summary>Runs once the owner is set; subclasses reach their owner from here.</summary>
        protected virtual void AttachToOwner() { }
    }

    public class BaseOwnedObject<T> : BaseOwnedObject
    {
        /// <summary>The same owner as the untyped Owner, seen as T.</summary>
        public new T Owner
        {
            get { return base.Owner is T t ? t : default(T); }
            set { base.Owner = value; }
        }
    }

    public static class OwnershipHelpers
    {
        /// <summary>The nearest owner of type T up the Owner chain of <paramref name="o"/>, or
        /// default when there is none.</summary>
        public static T GetOwner<T>(object o)
        {
            object cur = (o as IOwnedObject)?.Owner;
            for (int depth = 0; cur != null && depth < 100; depth++, cur = (cur as IOwnedObject)?.Owner)
                if (cur is T t) return t;
            return default(T);
        }
    }

    /// <summary>What happens when one property changes, from its attributes ([OwnedList],
    /// [OwnedObject], [ListenForPropertyChanged], property stores) and the stores added with
    /// AddPropertyStores.</summary>
    public class PropertyUpdatePropertyData
    {
        private readonly string _name;
        private readonly bool _owned;
        private readonly string[] _listen;
        private readonly List<KeyValuePair<Type, PropertyStorageAttribute>> _stores = new List<KeyValuePair<Type, PropertyStorageAttribute>>();

        internal PropertyUpdatePropertyData(PropertyInfo property, string name)
        {
            _name = name;
            object[] attrs = property == null ? new object[0] : property.GetCustomAttributes(true);
            _owned = attrs.Any(a => a is OwnedListAttribute || a is OwnedObjectAttribute);
            _listen = attrs.OfType<ListenForPropertyChangedAttribute>().Select(a => a.Name).ToArray();
            foreach (PropertyStorageAttribute s in attrs.OfType<PropertyStorageAttribute>())
                _stores.Add(new KeyValuePair<Type, PropertyStorageAttribute>(typeof(object), s));
        }

        public T GetPropertyValue<T>(object owner, ref T field) { return field; }

        public void UpdatePropertyValue<T>(object owner, ref T field, T value) { Update(owner, ref field, value); }

        /// <summary>Adds stores for this property that act on owners of <paramref name="type"/>
        /// (and its subclasses).</summary>
        public void AddPropertyStores(Type type, PropertyStorageAttribute[] stores)
        {
            lock (_stores)
                foreach (PropertyStorageAttribute s in stores)
                    _stores.Add(new KeyValuePair<Type, PropertyStorageAttribute>(type, s));
        }

        internal bool Update<T>(object owner, ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            object old = field;
            field = value;
            if (_owned)
            {
                if (old is IOwnerList oldList) oldList.ItemOwner = null;
                if (value is IOwnerList list) list.ItemOwner = owner;
                else if (value is IOwnedObject o) o.Owner = owner;
            }
            NotifyPropertyChangedBase npc = owner as NotifyPropertyChangedBase;
            if (_listen.Length > 0 && npc != null) npc.Listen(_name, _listen, old, value);
            KeyValuePair<Type, PropertyStorageAttribute>[] stores;
            lock (_stores) stores = _stores.ToArray();
            foreach (var s in stores)
                if (s.Key.IsInstanceOfType(owner)) s.Value.OnValueChanged(owner, value);
            npc?.OnPropertyChanged(_name);
            return true;
        }
    }

    public static class PropertyUpdateData
    {
        private static readonly Dictionary<KeyValuePair<Type, string>, PropertyUpdatePropertyData> _byRequest = new Dictionary<KeyValuePair<Type, string>, PropertyUpdatePropertyData>();
        private static readonly Dictionary<KeyValuePair<Type, string>, PropertyUpdatePropertyData> _byDeclaration = new Dictionary<KeyValuePair<Type, string>, PropertyUpdatePropertyData>();

        /// <summary>The descriptor of property <paramref name="propertyName"/> as seen from
        /// <paramref name="type"/>; one shared instance per declared property.</summary>
        public static PropertyUpdatePropertyData GetPropertyUpdateData(Type type, string propertyName)
        {
            lock (_byRequest)
            {
                var key = new KeyValuePair<Type, string>(type, propertyName);
                if (_byRequest.TryGetValue(key, out PropertyUpdatePropertyData data)) return data;
                PropertyInfo p = null;
                for (Type t = type; t != null && p == null; t = t.BaseType)
                    p = t.GetProperty(propertyName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var declKey = new KeyValuePair<Type, string>(p?.DeclaringType ?? type, propertyName);
                if (!_byDeclaration.TryGetValue(declKey, out data))
                    _byDeclaration[declKey] = data = new PropertyUpdatePropertyData(p, propertyName);
                return _byRequest[key] = data;
            }
        }
    }

    /// <summary>Base of the attributes that act when a property's value changes.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public abstract class PropertyStorageAttribute : Attribute
    {
        internal abstract void OnValueChanged(object owner, object value);
    }

    /// <summary>Calls the owner's parameterless method MethodName when the value changes.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class CallOnChangedMethodAttribute : PropertyStorageAttribute
    {
        public string MethodName { get; set; }
        internal override void OnValueChanged(object owner, object value) { if (!string.IsNullOrEmpty(MethodName)) Reflect.Call(owner, MethodName); }
    }

    /// <summary>The owner becomes the Owner of the list's items.</summary>
    [AttributeUsage(AttributeTargets.Property)] public class OwnedListAttribute : Attribute { }

    /// <summary>The owner becomes the Owner of the assigned object.</summary>
    [AttributeUsage(AttributeTargets.Property)] public class OwnedObjectAttribute : Attribute { }

    /// <summary>When the property's value raises PropertyChanged for Name, the owner's method
    /// "&lt;Property&gt;_&lt;Name&gt;Changed" is called.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ListenForPropertyChangedAttribute : Attribute
    {
        public ListenForPropertyChangedAttribute(string name) { Name = name; }
        internal string Name { get; }
    }

    /// <summary>An element holding a wrapping TextBlock whose text it scales down (to MinScale
    /// at the least) so that it fits the room it is given; what still does not fit is trimmed.</summary>
    public class ScalingTextBlock : Decorator
    {
        private readonly TextBlock _text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private double _scale = 1;

        public ScalingTextBlock() { Child = _text; ClipToBounds = true; }

        public TextBlock TextBlock { get { return _text; } }
        public string Text { get { return _text.Text; } set { _text.Text = value; } }
        public double FontSize { get { return _text.FontSize; } set { _text.FontSize = value; } }
        public Thickness Padding { get { return _text.Padding; } set { _text.Padding = value; } }
        public TextTrimming TextTrimming { get { return _text.TextTrimming; } set { _text.TextTrimming = value; } }
        private float _minScale = 1;
        public float MinScale { get { return _minScale; } set { _minScale = value; InvalidateMeasure(); } }

        protected override Size MeasureOverride(Size available)
        {
            double min = Math.Min(1.0, Math.Max(0.05, MinScale)), s = 1.0;
            while (true)
            {
                // Measured with unbounded height, so added inlines change the desired size and
                // bring the measure back here.
                _text.Measure(new Size(available.Width / s, double.PositiveInfinity));
                if (_text.DesiredSize.Height * s <= available.Height || s <= min) break;
                s = Math.Max(min, s - 0.05);
            }
            _scale = s;
            return new Size(Math.Min(_text.DesiredSize.Width * s, available.Width), Math.Min(_text.DesiredSize.Height * s, available.Height));
        }

        protected override Size ArrangeOverride(Size final)
        {
            _text.RenderTransform = _scale == 1.0 ? Transform.Identity : new ScaleTransform(_scale, _scale);
            _text.Arrange(new Rect(0, 0, final.Width / _scale, final.Height / _scale));
            return final;
        }
    }

    public static class NumberHelpers
    {
        /// <summary>The integer in <paramref name="s"/> (current culture), or 0.</summary>
        public static int TryParseInt(string s) { return int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out int v) ? v : 0; }
        /// <summary>The integer in <paramref name="s"/> (invariant culture), or 0.</summary>
        public static int TryParseInt32Invariant(string s) { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0; }
        /// <summary>The number in <paramref name="s"/> (invariant culture), or 0.</summary>
        public static double TryParseDoubleInvariant(string s) { return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double v) ? v : 0.0; }
    }

    public static class GeneralHelpers
    {
        /// <summary>A signed bonus: 3 gives "+3", 0 "+0", -2 "-2".</summary>
        public static string BonusFormat(int value) { return (value >= 0 ? "+" : "") + value.ToString(CultureInfo.InvariantCulture); }
    }

    public static class ListHelpers
    {
        /// <summary>The items with a fresh separator between each two.</summary>
        public static IEnumerable<T> Alternate<T>(IEnumerable<T> items, Func<T> separator)
        {
            bool first = true;
            foreach (T item in items)
            {
                if (!first) yield return separator();
                first = false;
                yield return item;
            }
        }
    }

    public static class StringExtensions
    {
        /// <summary>True for null or "".</summary>
        public static bool IsEmpty(this string s) { return string.IsNullOrEmpty(s); }
    }
}
