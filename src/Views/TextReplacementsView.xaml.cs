/*
 * Shows the text replacement rules from App.TextReplacements as a list and edits them in one
 * inline panel, where each rule maps several comma-separated source terms to one target text.
 * Reload turns each stored rule into a TextReplacementRow for display, while the edit, delete and
 * save handlers look rules up in the store by Id. editingId tells the save handler whether to
 * update an existing rule or insert a new one at the end of the sort order. Every successful
 * change closes the editor and rebinds the list.
 */
using System.Windows;
using System.Windows.Controls;
using Scribe0.Models;

namespace Scribe0_WinUI_App.Views;

/// <summary>
/// Display row built by Reload from a stored rule, adding a ready-made caption for its source
/// terms.
/// </summary>
public sealed class TextReplacementRow
{
    public Guid Id { get; init; }
    public List<string> SourceTerms { get; init; } = new();
    public string TargetText { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool Enabled { get; init; }

    /// <summary>
    /// An empty term list shows a placeholder; the terms "hi" and "hey" show as "from: hi, hey".
    /// </summary>
    public string SourcesDisplay =>
        SourceTerms.Count == 0 ? "(no source terms)" : "from: " + string.Join(", ", SourceTerms);
}

public partial class TextReplacementsView : UserControl
{
    /// <summary>
    /// Null for a new rule or a closed editor, otherwise the Id of the rule open in the editor.
    /// </summary>
    private Guid? editingId;

    public TextReplacementsView()
    {
        InitializeComponent();
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        var rows = App.TextReplacements.GetAll()
            .Select(r => new TextReplacementRow
            {
                Id = r.Id,
                TargetText = r.TargetText,
                Description = r.Description,
                SourceTerms = r.SourceTerms,
                Enabled = r.Enabled
            })
            .ToList();

        ReplacementsList.ItemsSource = rows;
        EmptyHintText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void NewButton_Click(object sender, RoutedEventArgs e)
    {
        editingId = null;
        EditorTitle.Text = "New replacement";
        TargetBox.Text = string.Empty;
        SourcesBox.Text = string.Empty;
        DescriptionBox.Text = string.Empty;
        // New rules start out enabled.
        EnabledCheckBox.IsChecked = true;
        EditorPanel.Visibility = Visibility.Visible;
        TargetBox.Focus();
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id }) return;
        var r = App.TextReplacements.GetAll().FirstOrDefault(x => x.Id == id);
        if (r is null) return;

        editingId = id;
        EditorTitle.Text = "Edit replacement";
        TargetBox.Text = r.TargetText;
        // Terms are joined with ", " so the same text round-trips through the comma split in the
        // save handler.
        SourcesBox.Text = string.Join(", ", r.SourceTerms);
        DescriptionBox.Text = r.Description ?? string.Empty;
        EnabledCheckBox.IsChecked = r.Enabled;
        EditorPanel.Visibility = Visibility.Visible;
        TargetBox.Focus();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id }) return;
        var r = App.TextReplacements.GetAll().FirstOrDefault(x => x.Id == id);
        if (r is null) return;

        if (MessageBox.Show(
                $"Delete replacement \"{r.TargetText}\"?",
                "Text replacements",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK) return;

        App.TextReplacements.Delete(id);
        // Closes the editor if it showed the deleted rule, so saving cannot reach a removed Id.
        if (editingId == id) CancelEditor();
        Reload();
    }

    private void SaveEditorButton_Click(object sender, RoutedEventArgs e)
    {
        var target = TargetBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(target))
        {
            MessageBox.Show("Target text is required.", "Text replacements", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Splits on commas, trims and drops empty pieces, then removes case-insensitive duplicates
        // keeping the first spelling: " Foo, foo ,,bar" becomes ["Foo", "bar"].
        var sources = (SourcesBox.Text ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A rule needs at least one source term, so input made only of commas or spaces is
        // rejected here.
        if (sources.Count == 0)
        {
            MessageBox.Show("At least one source term is required.", "Text replacements", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim();
        // An unset (null) checkbox counts as disabled.
        var enabled = EnabledCheckBox.IsChecked == true;

        if (editingId is { } existingId)
        {
            var existing = App.TextReplacements.GetAll().FirstOrDefault(x => x.Id == existingId);
            // The rule disappeared during editing, so the editor closes without saving.
            if (existing is null)
            {
                CancelEditor();
                return;
            }

            existing.TargetText = target;
            existing.SourceTerms = sources;
            existing.Description = description;
            existing.Enabled = enabled;
            App.TextReplacements.Update(existing);
        }
        else
        {
            // Appends after the highest SortOrder; an empty store gives -1 + 1 = 0.
            var nextSort = App.TextReplacements.GetAll().Select(s => s.SortOrder).DefaultIfEmpty(-1).Max() + 1;
            App.TextReplacements.Insert(new TextReplacement
            {
                TargetText = target,
                SourceTerms = sources,
                Description = description,
                Enabled = enabled,
                SortOrder = nextSort,
                IsSystem = false
            });
        }

        CancelEditor();
        Reload();
    }

    private void CancelEditorButton_Click(object sender, RoutedEventArgs e) => CancelEditor();

    private void CancelEditor()
    {
        editingId = null;
        EditorPanel.Visibility = Visibility.Collapsed;
    }
}
