/*
 * Lists saved transcripts with a live search filter and lets the user load one into the workbench
 * or delete it. Reload fetches every row into allRows and then reapplies the current search text.
 * ApplyFilter only narrows that cached list and never queries storage, so new or removed data
 * appears only after Reload. The load and delete buttons carry the transcript Guid in their Tag.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Linq;
using Scribe0.Models;
using Scribe0_WinUI_App.Storage;

namespace Scribe0_WinUI_App.Views
{
    public partial class HistoryView : UserControl
    {
        /// <summary>
        /// Full unfiltered result of the last Reload. Every search filters from this list, so
        /// clearing the query restores all rows without a new fetch.
        /// </summary>
        private List<TranscriptWithLatestBody> allRows = new();

        public HistoryView()
        {
            this.InitializeComponent();
            Loaded += (_, _) => Reload();
        }

        public void Reload()
        {
            allRows = App.Transcripts.GetAllWithLatestBody();
            // A null or blank query leaves the list unfiltered, so this shows all rows when there
            // is no search text.
            ApplyFilter(SearchBox?.Text);
        }

        private void ApplyFilter(string? query)
        {
            IEnumerable<TranscriptWithLatestBody> filtered = allRows;
            if (!string.IsNullOrWhiteSpace(query))
            {
                var q = query.Trim();
                // A row matches if any of body, model or kind contains the trimmed query, ignoring
                // case, and a null field counts as no match. For example, " draft " becomes
                // "draft" and matches a LatestKind of "Draft".
                filtered = allRows.Where(r =>
                    (r.LatestBody?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (r.Transcript.Model?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (r.LatestKind?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            // Materialised once so the count and the bound ItemsSource come from the same fixed
            // list.
            var list = filtered.ToList();
            HistoryList.ItemsSource = list;
            EmptyStateText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Tells "nothing stored" apart from "nothing matches" by checking allRows rather than
            // the filtered list. The text is set even while it is collapsed.
            EmptyStateText.Text = allRows.Count == 0
                ? "No transcripts saved yet — record one from the Workbench tab."
                : "No transcripts match your search.";
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
            => ApplyFilter(SearchBox.Text);

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
            => Reload();

        private void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from buttons whose Tag is not a Guid are ignored.
            if (sender is not Button { Tag: Guid id })
                return;
            // Does nothing unless the application's main window is a MainWindow.
            if (Application.Current.MainWindow is MainWindow main)
                main.LoadTranscriptIntoWorkbench(id);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: Guid id })
                return;
            App.Transcripts.Delete(id);
            // Segments have no cascade from transcripts, so they are removed here too.
            App.TranscriptSegments.DeleteForTranscript(id);
            // Refetches so the deleted row and the empty-state message update, while keeping the
            // current search text.
            Reload();
        }
    }
}
