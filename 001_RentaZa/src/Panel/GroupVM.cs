/*
 * Models one named group of connection rows for the list view. Items holds the group's ConnVM
 * rows, and a CollectionChanged handler wired in the constructor keeps Header and CountText
 * current as rows are added or removed. Expansion combines the user's IsExpanded choice with a
 * search-driven override, and IsFilterVisible controls whether the whole group is shown.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Buffers.Binary;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using RentaZa.Core;
using RentaZa.Core.Protocol;
using RentaZa.Media;

namespace RentaZa.Panel;

public sealed class GroupVM : INotifyPropertyChanged
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    private string _name = "";
    public string Name   { get => _name; set { _name = value; OnChanged(); OnChanged(nameof(Header)); } }
    /// <summary>
    /// The name followed by two spaces and the row count in parentheses, for example "Office  (3)"
    /// for three items.
    /// </summary>
    public string Header => $"{Name}  ({Items.Count})";
    public string CountText => Items.Count.ToString();
    /// <summary>
    /// Get-only, so the collection instance the constructor subscribes to is never replaced.
    /// </summary>
    public ObservableCollection<ConnVM> Items { get; } = new();

    private bool _expanded = true;

    public bool IsExpanded
    {
        get => _expanded;
        // There is no equality guard; EffectiveExpanded and ChevronGlyph are re-raised because
        // both read _expanded.
        set { _expanded = value; OnChanged(); OnChanged(nameof(EffectiveExpanded)); OnChanged(nameof(ChevronGlyph)); }
    }

    // --- Search-driven expansion (forces the group open during a search
    // without permanently overriding IsExpanded) ---

    private bool _forceExpandedBySearch;

    public bool ForceExpandedBySearch
    {
        get => _forceExpandedBySearch;
        set
        {
            if (_forceExpandedBySearch == value) return;
            _forceExpandedBySearch = value;
            OnChanged(); OnChanged(nameof(EffectiveExpanded)); OnChanged(nameof(ChevronGlyph));
        }
    }

    /// <summary>
    /// A collapsed group forced open by a search shows as expanded; clearing the force restores it
    /// to collapsed, because _expanded is never touched.
    /// </summary>
    public bool EffectiveExpanded => _forceExpandedBySearch || _expanded;

    public string ChevronGlyph => EffectiveExpanded ? "▾" : "▸";

    // --- Filter visibility ---

    private bool _isFilterVisible = true;
    public bool IsFilterVisible
    {
        get => _isFilterVisible;
        set
        {
            if (_isFilterVisible == value) return;
            _isFilterVisible = value;
            OnChanged();
            OnChanged(nameof(GroupVisibility));
        }
    }

    public Visibility GroupVisibility => _isFilterVisible ? Visibility.Visible : Visibility.Collapsed;

    public GroupVM()
    {
        Items.CollectionChanged += (_, _) =>
        {
            OnChanged(nameof(Header));
            OnChanged(nameof(CountText));
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
