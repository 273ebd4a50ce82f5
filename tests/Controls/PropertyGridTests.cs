/*
 * Tests for the property grid's object adapters. Each test builds an ObjectAdapter over plain
 * objects, then drives one piece through it: a property adapter, a type descriptor list,
 * collection type info, the favourites wrapper or a dynamic property list. PropertyOf builds a
 * property adapter from getter and setter delegates. Shown flattens a dynamic list into
 * "Category:Name" strings. The nested classes are minimal fixtures: an object that raises change
 * events, a favourites manager, a generic row adapter, and a name bag with its category list.
 */
using System.ComponentModel;
using Obrivan.Controls.PropertyGrid;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;
using Xunit;

namespace ObrivanTests;

public class PropertyGridTests
{
    // A source that signals "all properties changed" with a null name, as INotifyPropertyChanged allows.
    [Fact]
    public void SourceChangeWithoutNameRefreshesValues()
    {
        var source = new Source { Number = 1 };
        var adapter = new ObjectAdapter(null, new object[] { source }, null, false, null, typeof(Source));
        var property = PropertyOf(adapter, "Number", o => ((Source)o).Number);

        source.Number = 2;
        // The event carries a null name. The assertion expects the adapter to report the new value
        // 2 afterwards, not the 1 it started with.
        source.RaiseAllChanged();

        Assert.Equal(2, property.Value);
    }

    // Two selected objects whose texts differ show no value; clearing it clears both.
    [Fact]
    public void ClearingDifferingValuesSetsEveryObject()
    {
        var first = new Source { Text = "a" };
        var second = new Source { Text = "b" };
        var adapter = new ObjectAdapter(null, new object[] { first, second }, new ObjectTypeAdapter(), false, null, typeof(Source));
        var property = PropertyOf(adapter, "Text", o => ((Source)o).Text, (o, v) => ((Source)o).Text = (string?)v);

        // The two objects hold "a" and "b", so no single value is shown. Setting null must go
        // through the setter on each selected object.
        property.Value = null;

        Assert.Null(first.Text);
        Assert.Null(second.Text);
    }

    [Fact]
    public void AlphabeticModeSortsPropertiesByName()
    {
        // Source declares Text before Number, so only sorting puts Number first.
        var descriptors = new ObjectTypeAdapter().GetTypeDescriptors(typeof(Source), false, "Alphabetic");
        Assert.Equal(new[] { "Number", "Text" }, descriptors.Select(d => d.Name));
    }

    // ObjectTypeAdapter gives a List<int> property this type info.
    [Fact]
    public void ListOfIntsIsReadAndWrittenByIndex()
    {
        var info = new ObjectCollectionTypeInfo(typeof(List<int>));
        var list = new List<int> { 1, 2 };

        // Index 1 of {1, 2} reads 2. Writing 5 at index 0 turns the list into {5, 2}.
        Assert.Equal(2, info.AtIndexGetter(list, 1));
        info.AtIndexSetter(list, 0, 5);
        Assert.Equal(new[] { 5, 2 }, list);
    }

    // The favourites view of a row whose child is a generic adapter (as a dynamic list's properties are).
    [Fact]
    public void FavouritesListGenericChildAdapters()
    {
        // AllFavourites marks every adapter as a favourite, so the wrapper around the parent row
        // is expected to list exactly its one child.
        var adapter = new ObjectAdapter(null, new object[0], null, false, null, typeof(object), new AllFavourites());
        var child = new Row<int>(adapter, "child");
        var favourites = new FavouriteCategoryWrapperAdapter(adapter, new Row<int>(adapter, "parent", child));

        Assert.Same(child, Assert.Single(favourites.Children));
    }

    [Fact]
    public void DynamicListFollowsChangedCategories()
    {
        var bag = new Bag();
        // "skipped" begins with 's', which maps to category A, but CreateItemAdapter gives it no
        // adapter. So A shows only a1, and C shows c1.
        bag.Names.AddRange(new[] { "a1", "skipped", "c1" });
        var adapter = new ObjectAdapter(null, new object[] { bag }, null, false, null, typeof(Bag));
        var list = new CategoryList(adapter, new ObjectDynamicPropertyListDescriptor(null, null) { Name = "Dynamic", IsVisible = o => true });

        Assert.Equal(new[] { "A:a1", "C:c1" }, Shown(list));

        // Category B takes A's place.
        bag.Names.Clear();
        bag.Names.AddRange(new[] { "b1", "c1" });
        // The names changed in place, so the list must be told to re-read them. b1 now fills B, c1
        // stays in C, and A, left with no names, disappears.
        list.InvalidateValue();

        Assert.Equal(new[] { "B:b1", "C:c1" }, Shown(list));
    }

    /// <summary>
    /// Name and PropertyName get the same text, and the property is always visible and writable.
    /// With no setter passed, Setter stays null. The result of GetItemAdapter is cast, so any other
    /// adapter type throws InvalidCastException.
    /// </summary>
    static ObjectPropertyAdapter PropertyOf(ObjectAdapter adapter, string name, Func<object, object?> getter, Action<object, object?>? setter = null) =>
        (ObjectPropertyAdapter)new ObjectPropertyDescriptor(null, null)
        {
            Name = name,
            PropertyName = name,
            Getter = getter,
            Setter = setter,
            IsVisible = o => true,
            IsReadOnly = o => false,
        }.GetItemAdapter(adapter);

    /// <summary>
    /// Every child of the list is cast to a string-keyed category adapter, and each property
    /// becomes its category name, a colon and its own name.
    /// </summary>
    static IEnumerable<string> Shown(CategoryList list) =>
        list.Children.Cast<ObjectDynamicPropertyCategoryAdapter<string>>()
            .SelectMany(c => c.Children.Cast<ObjectItemAdapterBase>().Select(p => c.CategryName + ":" + p?.Name));

    class Source : INotifyPropertyChanged
    {
        public string? Text { get; set; }
        public int Number { get; set; }
        public event PropertyChangedEventHandler? PropertyChanged;
        public void RaiseAllChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    class AllFavourites : ObjectFavouritePropertiesManager
    {
        /// <summary>
        /// Every adapter is a favourite, so the favourites view filters nothing out.
        /// </summary>
        public override bool IsFavourite(ObjectItemAdapterBase adapter) => true;
    }

    /// <summary>
    /// The type argument only makes the row a generic type, which the favourites test needs. Name
    /// and Children come from the constructor unchanged.
    /// </summary>
    class Row<T> : ObjectItemAdapterBase
    {
        readonly string name;
        readonly IItemAdapter[] children;

        public Row(ObjectAdapter adapter, string name, params IItemAdapter[] children) : base(adapter)
        {
            this.name = name;
            this.children = children;
        }

        public override string Name => name;
        public override IEnumerable<IItemAdapter> Children => children;
    }

    class Bag
    {
        public List<string> Names { get; } = new();
    }

    // Properties are grouped by their first letter; "skipped" gets no adapter.
    class CategoryList : ObjectDynamicPropertyListAdapter<string, string>
    {
        /// <summary>
        /// Keyed by a name's first character. A name starting with any other letter makes the
        /// indexer throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<char, string> Categories = new() { ['a'] = "A", ['b'] = "B", ['c'] = "C", ['s'] = "A" };

        public CategoryList(ObjectAdapter adapter, ObjectDynamicPropertyListDescriptor descriptor) : base(adapter, descriptor) { }

        /// <summary>
        /// ToArray copies the names, so clearing the bag afterwards doesn't change a list already
        /// handed out.
        /// </summary>
        public override IEnumerable<string> GetPropertyNames(object o) => ((Bag)o).Names.ToArray();
        /// <summary>
        /// An empty name has no first character and throws IndexOutOfRangeException.
        /// </summary>
        protected override string GetCatergory(string propertyName) => Categories[propertyName[0]];
        public override ObjectItemAdapterBase? CreateItemAdapter(string propertyName) =>
            propertyName == "skipped" ? null : new Row<string>(ObjectAdapter, propertyName);
    }
}
