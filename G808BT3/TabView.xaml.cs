/*
 * Shows a row of header buttons, one per TabItem in TabItems, and places the selected item's
 * Content in TabContent. Whenever the collection is replaced or changed, BuildTabs discards and
 * recreates every button and selects the first tab, so any earlier selection is lost. Each
 * button's click handler calls SelectTab with its own index, which highlights that button and
 * swaps in that item's content.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace G808BT3;

public partial class TabView : ContentView
{
    public static readonly BindableProperty TabItemsProperty =
        BindableProperty.Create(
            nameof(TabItems),
            typeof(ObservableCollection<TabItem>),
            typeof(TabView),
            propertyChanged: OnTabItemsChanged);

    public ObservableCollection<TabItem> TabItems
    {
        get => (ObservableCollection<TabItem>)GetValue(TabItemsProperty);
        set => SetValue(TabItemsProperty, value);
    }

    public TabView()
    {
        InitializeComponent();
        // Assigning a fresh collection triggers OnTabItemsChanged, which subscribes to it, so
        // items added later rebuild the headers.
        TabItems = new ObservableCollection<TabItem>();
    }

    private static void OnTabItemsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var tabView = bindable as TabView;
        if (tabView == null)
        {
            return;
        }

        // A replaced collection no longer rebuilds this view.
        if (oldValue is ObservableCollection<TabItem> old)
        {
            old.CollectionChanged -= tabView.TabItems_CollectionChanged;
        }

        if (newValue is ObservableCollection<TabItem> collection)
        {
            tabView.BuildTabs();

            collection.CollectionChanged += tabView.TabItems_CollectionChanged;
        }
    }

    private void TabItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        BuildTabs();
    }

    private void BuildTabs()
    {
        // Clearing first stops a rebuild from duplicating headers. With no items the row stays
        // empty and TabContent keeps whatever it showed before.
        TabHeaders.Children.Clear();

        if (TabItems == null || TabItems.Count == 0)
        {
            return; //ne mai merita sa fac, sa nu stau să arăt butoanele...
        }

        for (int i = 0; i < TabItems.Count; i++)
        {
            // Copying the loop variable gives each click handler its own index; with three tabs,
            // the second button calls SelectTab(1).
            int index = i;

            var tab = TabItems[i];

            var button = new Button
            {
                Text = tab.Header,
                Padding = new Thickness(10, 5),
                BackgroundColor = Colors.LightGray,
                CornerRadius = 2,
                TextColor = getButtonTextColor()
            };

            button.Clicked += (s, e) =>
            {
                SelectTab(index);
            };

            TabHeaders.Children.Add(button);
        }
        SelectTab(0);
    }

    protected Color getButtonTextColor()
    {
        return Colors.White;
    }

    private void SelectTab(int index)
    {
        // An index outside TabItems leaves the selection, content and colors unchanged.
        if (index < 0 || index >= TabItems.Count)
        {
            return;
        }

        _selectedIndex = index;

        var selectedTab = TabItems[_selectedIndex];

        TabContent.Content = selectedTab.Content;

        // Header i matches TabItems[i] because BuildTabs adds one button per item in order. The
        // selected button turns DodgerBlue and the rest turn transparent, replacing the initial
        // LightGray.
        for (int i = 0; i < TabHeaders.Children.Count; i++)
        {
            if (TabHeaders.Children[i] is Button btn)
            {
                btn.BackgroundColor = i == _selectedIndex
                    ? Colors.DodgerBlue
                    : Colors.Transparent;
            }
        }
    }

    private int _selectedIndex = -1;
}
