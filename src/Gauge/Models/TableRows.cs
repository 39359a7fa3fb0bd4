using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Gauge.Models;

/// <summary>One table row. A value that changes updates in place; a row whose
/// key disappears is removed and its row object discarded — no equality guessing.</summary>
internal sealed class TableRow : INotifyPropertyChanged
{
    public TableRow(string key) { Key = key; Label = ""; Value = ""; Detail = ""; }
    public string Key { get; }
    public string Label { get; private set; }
    public string Value { get; private set; }
    public string Detail { get; private set; }
    public string AccessibleName => Label + ": " + Value + (Detail.Length > 0 ? ", " + Detail : "");

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(string label, string value, string detail)
    {
        bool changed = false;
        if (Label != label) { Label = label; PropertyChanged?.Invoke(this, new(nameof(Label))); changed = true; }
        if (Value != value) { Value = value; PropertyChanged?.Invoke(this, new(nameof(Value))); changed = true; }
        if (Detail != detail){ Detail = detail; PropertyChanged?.Invoke(this, new(nameof(Detail))); changed = true; }
        // AccessibleName is raised once and only when something changed, so an identical update
        // raises no event at all.
        if (changed) PropertyChanged?.Invoke(this, new(nameof(AccessibleName)));
    }

    public override string ToString() => AccessibleName;
}

/// <summary>
/// The snapshot-derived model the table's ListView binds to. Keys never repeat; an unchanged snapshot raises no
/// event and keeps scroll position by never rebuilding the collection.
/// </summary>
internal sealed class TableRows
{
    public ObservableCollection<TableRow> Items { get; } = new();
    private readonly Dictionary<string, TableRow> rows = new();

    public void Update(IEnumerable<(string Key, string Label, string Value, string Detail)> input)
    {
        // Materialised once because the input is enumerated twice: once for the key set and once
        // for placement.
        var list = input.ToArray();
        var keep = list.Select(x => x.Key).ToHashSet();
        // Removal runs backwards so RemoveAt does not shift indexes that have not been visited
        // yet.
        for (int i = Items.Count - 1; i >= 0; i--)
            if (!keep.Contains(Items[i].Key)) { rows.Remove(Items[i].Key); Items.RemoveAt(i); }
        for (int i = 0; i < list.Length; i++)
        {
            var (key, label, value, detail) = list[i];
            // After earlier slots are filled, index i is never past the end, so the insert lands
            // exactly at the row's position.
            if (!rows.TryGetValue(key, out var row)) { row = new TableRow(key); rows.Add(key, row); Items.Insert(i, row); }
            else { int at = Items.IndexOf(row); if (at != i) Items.Move(at, i); }
            row.Update(label, value, detail);
        }
    }
}
