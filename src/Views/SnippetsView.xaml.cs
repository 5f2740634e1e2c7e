/*
 * Lets the user list, create, edit and delete snippets stored in App.Snippets, using one inline
 * editor panel for both new and existing entries. Reload rebinds the list from the store after
 * each change. editingId records which snippet the editor is showing, so the shared save handler
 * knows whether to update or insert. Every handler looks snippets up in the store by Id instead of
 * keeping item references.
 */
using System.Windows;
using System.Windows.Controls;
using Scribe0.Models;

namespace Scribe0_WinUI_App.Views;

public partial class SnippetsView : UserControl
{
    /// <summary>
    /// Null while the editor holds a new snippet or is closed; otherwise the Id of the snippet
    /// being edited, which the save handler reads.
    /// </summary>
    private Guid? editingId;

    public SnippetsView()
    {
        InitializeComponent();
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        var items = App.Snippets.GetAll();
        SnippetsList.ItemsSource = items;
        // The empty hint shows only when the store returns no snippets.
        EmptyHintText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void NewSnippetButton_Click(object sender, RoutedEventArgs e)
    {
        editingId = null;
        EditorTitle.Text = "New snippet";
        TitleBox.Text = string.Empty;
        DescriptionBox.Text = string.Empty;
        BodyBox.Text = string.Empty;
        EditorPanel.Visibility = Visibility.Visible;
        TitleBox.Focus();
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds a Guid is acted on; an Id that is no longer in the store,
        // such as one already deleted, is ignored.
        if (sender is not Button { Tag: Guid id }) return;
        var snippet = App.Snippets.GetAll().FirstOrDefault(s => s.Id == id);
        if (snippet is null) return;

        editingId = id;
        EditorTitle.Text = "Edit snippet";
        TitleBox.Text = snippet.Title;
        DescriptionBox.Text = snippet.Description ?? string.Empty;
        BodyBox.Text = snippet.Body;
        EditorPanel.Visibility = Visibility.Visible;
        TitleBox.Focus();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id }) return;
        var snippet = App.Snippets.GetAll().FirstOrDefault(s => s.Id == id);
        if (snippet is null) return;

        if (MessageBox.Show(
                $"Delete snippet \"{snippet.Title}\"?",
                "Snippets",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK) return;

        App.Snippets.Delete(id);
        // Closes the editor if it was showing the deleted snippet, so a later save cannot target
        // the removed Id.
        if (editingId == id) CancelEditor();
        Reload();
    }

    private void SaveEditorButton_Click(object sender, RoutedEventArgs e)
    {
        var title = TitleBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            MessageBox.Show("Title is required.", "Snippets", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var body = BodyBox.Text;
        // A blank description is stored as null rather than as whitespace, while the body is kept
        // exactly as typed, untrimmed.
        var description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim();

        if (editingId is { } existingId)
        {
            var existing = App.Snippets.GetAll().FirstOrDefault(s => s.Id == existingId);
            if (existing is null)
            {
                // The snippet disappeared while it was being edited, so the editor closes without
                // saving anything.
                CancelEditor();
                return;
            }

            existing.Title = title;
            existing.Description = description;
            existing.Body = body;
            App.Snippets.Update(existing);
        }
        else
        {
            // New snippets go after the highest existing SortOrder: with orders 0 and 3 the new
            // one gets 4, and with an empty store DefaultIfEmpty(-1) gives 0.
            var nextSort = App.Snippets.GetAll().Select(s => s.SortOrder).DefaultIfEmpty(-1).Max() + 1;
            App.Snippets.Insert(new Snippet
            {
                Title = title,
                Description = description,
                Body = body,
                Enabled = true,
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
