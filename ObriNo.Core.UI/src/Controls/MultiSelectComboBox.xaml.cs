/*
 * A drop-down that lets the user tick several items from ItemsSource and keeps them in the bound
 * SelectedItems list. Each source item is wrapped in a MultiSelectComboItem whose Code and
 * Description are read by reflection through the two member-path properties, and the wrapped list
 * is exposed as DropdownItemsSource. Changes to the source, to SelectedItems or to either member
 * path rebuild the wrappers or their IsSelected flags, and then SetText writes the comma-joined
 * codes into Text. Ticking or unticking a check box edits SelectedItems directly. The dropdown
 * then closes at once unless left Ctrl is held, in which case it stays open until the next key is
 * released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace ObriNo.Core.UI.Controls {
    /// <summary>
    /// Interaction logic for MultiSelectComboBox.xaml
    /// </summary>
    public partial class MultiSelectComboBox {
        #region Static Fields

        /// <summary>
        /// Wrapper for one source item in the dropdown; Item keeps the original object so that
        /// UpdateSelections matches the selection against it, not against the wrapper.
        /// </summary>
        public class MultiSelectComboItem: Infrastructure.NotifyObject {
            #region Properties

            public string         Code        { get; set; }
            public string         Description { get; set; }
            public object         Item        { get; set; }
            /// <summary>
            /// Falls back from Description to the wrapped item's own text, then to an empty string,
            /// so a null item with no description shows as blank.
            /// </summary>
            public override string ToString() { return Description ?? ( Item?.ToString() ) ?? string.Empty; }

            #endregion

            #region Fields

            #region Is Selected

            private bool _isSelected;

            /// <summary>
            /// Rewritten for every wrapper by UpdateSelections from the contents of SelectedItems;
            /// the setter goes through the base class's Set helper.
            /// </summary>
            public bool IsSelected {
                get => _isSelected;
                set => Set( ref _isSelected, value );
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Recomputed by SetText; it has no change callback, so setting it from outside changes
        /// nothing else.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register
                ( "Text",
                  typeof( string ),
                  typeof( MultiSelectComboBox ),
                  new UIPropertyMetadata( string.Empty ) );

        /// <summary>
        /// Shown in Text when SelectedItems is null or the joined selection text comes out empty.
        /// </summary>
        public static readonly DependencyProperty DefaultTextProperty =
            DependencyProperty.Register
                ( "DefaultText",
                  typeof( string ),
                  typeof( MultiSelectComboBox ),
                  new UIPropertyMetadata( string.Empty ) );

        /// <summary>
        /// Names the property, matched ignoring case, that supplies each wrapper's Description;
        /// changing it rebuilds every wrapper.
        /// </summary>
        public static readonly DependencyProperty DescriptionMemberPathProperty =
            DependencyProperty.Register( "DescriptionMemberPath",
                                         typeof( string ),
                                         typeof( MultiSelectComboBox ),
                                         new UIPropertyMetadata( null, OnDescriptionMemberPathChanged ) );

        public static readonly DependencyProperty ShortCodeMemberPathProperty =
            DependencyProperty.Register( "ShortCodeMemberPath",
                                         typeof( string ),
                                         typeof( MultiSelectComboBox ),
                                         new UIPropertyMetadata( null, OnShortCodeMemberPathChanged ) );

        /// <summary>
        /// A source that raises collection-change notifications is watched, so additions or
        /// removals rebuild the dropdown.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register
                ( "ItemsSource",
                  typeof( IEnumerable ),
                  typeof( MultiSelectComboBox ),
                  new UIPropertyMetadata( null, OnItemsSourceChanged ) );

        /// <summary>
        /// The list the check boxes write into; it must be non-null before the user ticks anything,
        /// because the handlers call Add and Remove on it.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register
                ( "SelectedItems",
                  typeof( IList ),
                  typeof( MultiSelectComboBox ),
                  new UIPropertyMetadata( null, OnSelectedItemsChanged ) );

        /// <summary>
        /// Built only by UpdateItems; the setter is private.
        /// </summary>
        public static readonly DependencyProperty DropdownItemsSourceProperty =
            DependencyProperty.Register
                ( "DropdownItemsSource",
                  typeof( IEnumerable ),
                  typeof( MultiSelectComboBox ),
                  new UIPropertyMetadata( null ) );


        #endregion

        #region Constructors

        public MultiSelectComboBox() { InitializeComponent(); }

        #endregion

        #region Methods **Public**

        /// <summary>
        /// Set when a check box changes while left Ctrl is down, so several items can be ticked in
        /// one opening of the dropdown.
        /// </summary>
        private              bool _isMultiSelectMode;
        protected override   void OnPreviewKeyUp   ( KeyEventArgs e ) {
            base.OnPreviewKeyUp( e );
            // Outside multi-select mode key releases are ignored here; in the mode, the first
            // release of any key, such as Ctrl itself, closes the dropdown and leaves the mode.
            if ( !_isMultiSelectMode ) return;
            
            CloseDropdown();
            _isMultiSelectMode = false;
        }

        #endregion

        #region Properties

        public IEnumerable ItemsSource {
            get => (IEnumerable) GetValue( ItemsSourceProperty );
            set => SetValue( ItemsSourceProperty, value );
        }

        public IList SelectedItems {
            get => (IList) GetValue( SelectedItemsProperty );
            set => SetValue( SelectedItemsProperty, value );
        }

        public IEnumerable DropdownItemsSource {
            get => (IEnumerable) GetValue( DropdownItemsSourceProperty );
            private set => SetValue( DropdownItemsSourceProperty, value );
        }

        public string Text {
            get => (string) GetValue( TextProperty );
            set => SetValue( TextProperty, value );
        }

        public string DefaultText {
            get => (string) GetValue( DefaultTextProperty );
            set => SetValue( DefaultTextProperty, value );
        }

        public string DescriptionMemberPath {
            get => (string) GetValue( DescriptionMemberPathProperty );
            set => SetValue( DescriptionMemberPathProperty, value );
        }

        public string ShortCodeMemberPath {
            get => (string) GetValue( ShortCodeMemberPathProperty );
            set => SetValue( ShortCodeMemberPathProperty, value );
        }

        #endregion

        #region Methods **Private**

        /// <summary>
        /// Codes and descriptions are captured when the wrappers are built, so a new path only
        /// takes effect by rebuilding them from the current source.
        /// </summary>
        private static void OnDescriptionMemberPathChanged( DependencyObject d, DependencyPropertyChangedEventArgs e ) {
            if ( !( d is MultiSelectComboBox obj ) ) return;
            obj.UpdateItems( obj.ItemsSource );
        }

        private static void OnShortCodeMemberPathChanged( DependencyObject d, DependencyPropertyChangedEventArgs e ) {
            if ( !( d is MultiSelectComboBox obj ) ) return;
            obj.UpdateItems( obj.ItemsSource );
        }

        private static void OnItemsSourceChanged( DependencyObject d, DependencyPropertyChangedEventArgs e ) {
            if ( !( d is MultiSelectComboBox obj ) ) return;

            // Unhook the old collection first so that edits to a source that is no longer bound
            // stop rebuilding this dropdown.
            if ( e.OldValue is INotifyCollectionChanged oldNotify )
                oldNotify.CollectionChanged -= obj.OnItemsChanged;

            if ( e.NewValue is INotifyCollectionChanged newNotify )
                newNotify.CollectionChanged += obj.OnItemsChanged;

            // A null or non-enumerable new value yields an empty dropdown.
            obj.UpdateItems( e.NewValue as IEnumerable );
        }

        /// <summary>
        /// Any change, whatever its action, rebuilds the whole wrapper list from the collection
        /// that raised it.
        /// </summary>
        private void OnItemsChanged( object sender, NotifyCollectionChangedEventArgs e )
            => UpdateItems( sender as IEnumerable );

        /// <summary>
        /// Fresh wrappers start unselected, so the selection is reapplied afterwards; if
        /// SelectedItems is null the flags stay false and Text is left as it was.
        /// </summary>
        private void UpdateItems( IEnumerable items ) {
            DropdownItemsSource = items == null
                                      ? new List<MultiSelectComboItem>() : items.Cast<object>()
                                              .Select( o => new MultiSelectComboItem {
                                                  Item        = o,
                                                  Code        = TryGetPropertyValue( o, ShortCodeMemberPath ),
                                                  Description = TryGetPropertyValue( o, DescriptionMemberPath )
                                              } )
                                              .ToList();
            UpdateSelections( SelectedItems );
        }

        /// <summary>
        /// Returns null for a null object, an unset path, a missing property or a null value;
        /// otherwise it returns the value's ToString, e.g. path "code" on an object whose Code is
        /// 42 gives "42".
        /// </summary>
        private static string TryGetPropertyValue( object obj, string memberPath ) {
            if ( obj == null || memberPath == null ) return null;

            var prop = GetPropertyCaseInsensitive( obj.GetType(), memberPath );
            if ( prop != null )
                return prop.GetValue( obj )
                           ?.ToString();

            return null;
        }

        /// <summary>
        /// Only public instance properties match; if a type has two that differ only in case,
        /// GetProperty throws AmbiguousMatchException. Type.GetProperty on an interface does not
        /// search its inherited interfaces, so they are tried after the type itself, and the first
        /// match in that order wins.
        /// </summary>
        public static PropertyInfo GetPropertyCaseInsensitive( Type type, string propertyName ) {
            // 首先检查类型本身
            var typesToCheck = new List<Type> { type };

            // 如果类型本身是接口，还要检查它继承的所有接口
            if ( type.IsInterface )
                typesToCheck.AddRange( type.GetInterfaces() );

            // 检查每个类型
            return typesToCheck.Select
                                   ( interfaceType => interfaceType.GetProperty
                                                          ( propertyName,
                                                            BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags
                                                               .Public ) )
                               .FirstOrDefault( property => property != null );
        }

        /// <summary>
        /// Setting SelectedItems to null unhooks the old list but leaves the existing IsSelected
        /// flags and Text unchanged.
        /// </summary>
        private static void OnSelectedItemsChanged( DependencyObject d, DependencyPropertyChangedEventArgs e ) {
            if ( !( d is MultiSelectComboBox obj ) ) return;

            if ( e.OldValue is INotifyCollectionChanged oldNotify )
                oldNotify.CollectionChanged -= obj.OnSelectionsChanged;

            if ( e.NewValue is INotifyCollectionChanged newNotify ) newNotify.CollectionChanged += obj.OnSelectionsChanged;

            if ( e.NewValue is IList items ) obj.UpdateSelections( items );
        }

        /// <summary>
        /// Reads the property rather than the sender, so it always works from the list that is
        /// currently bound.
        /// </summary>
        private void OnSelectionsChanged( object sender, NotifyCollectionChangedEventArgs e )
            => UpdateSelections( SelectedItems );

        /// <summary>
        /// Nothing happens until both the dropdown and the selection exist. Items match by Equals
        /// against each wrapper's original object: if SelectedItems holds one object equal to the
        /// second source item, only the second wrapper becomes selected.
        /// </summary>
        private void UpdateSelections( IEnumerable items ) {
            if ( DropdownItemsSource == null || items == null ) return;

            var collection = items.Cast<object>()
                                  .ToList();

            foreach ( var item in DropdownItemsSource.OfType<MultiSelectComboItem>() )
                item.IsSelected = collection.Any( x => Equals( x, item.Item ) );

            SetText();
        }

        private void CheckBox_OnChecked( object sender, RoutedEventArgs e ) {
            if ( !( sender is FrameworkElement fe ) ) return;
            // A tick shown for an item already in the list (as the dropdown opens on a loaded
            // selection) is no choice: it is not added again and the dropdown stays open.
            if ( fe.DataContext is MultiSelectComboItem shown && SelectedItems.Contains( shown.Item ) ) return;

            // Only the change notification from SelectedItems, if the list raises one, carries
            // this addition back into IsSelected and Text.
            if ( fe.DataContext is MultiSelectComboItem item ) SelectedItems.Add( item.Item );

            // Only the left Ctrl key enables multi-select mode; any other tick closes the dropdown
            // immediately.
            if ( Keyboard.IsKeyDown( Key.LeftCtrl ) ) _isMultiSelectMode = true;
            else CloseDropdown();
        }

        private void CheckBox_OnUnchecked( object sender, RoutedEventArgs e ) {
            if ( !( sender is FrameworkElement fe ) ) return;

            // Removal uses the list's own Remove, so it follows that list's equality rules.
            if ( fe.DataContext is MultiSelectComboItem item ) SelectedItems.Remove( item.Item );

            if ( Keyboard.IsKeyDown( Key.LeftCtrl ) ) _isMultiSelectMode = true;
            else CloseDropdown();
        }

        private void CloseDropdown() { MultiSelectCombo.IsDropDownOpen = false; }

        /// <summary>
        /// Uses each selected object's short code, or its ToString when it has none, so selected
        /// items absent from ItemsSource still appear; two items with codes A and B give "A,B".
        /// </summary>
        private void SetText() {
            Text = SelectedItems != null
                       ? string.Join
                           ( ",", SelectedItems.Cast<object>()
                                                                .Select( x => TryGetPropertyValue( x, ShortCodeMemberPath )
                                                                          ?? x.ToString() ) )
                       : DefaultText;
            // An empty selection joins to an empty string, which is replaced by DefaultText here
            // as well.
            if ( string.IsNullOrEmpty( Text ) ) Text = DefaultText;
        }

        #endregion
    }
}
