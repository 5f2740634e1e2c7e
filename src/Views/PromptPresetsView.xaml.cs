/*
 * Manages the prompt preset library: listing, an inline editor for creating and editing, deleting,
 * starring up to a fixed cap, and choosing the preferred preset. editingId links the editor to
 * Save: null makes Save insert a new prompt, and a Guid makes it update that prompt. Handlers
 * re-read App.Prompts.GetAll by the Guid in the button Tag instead of holding item objects, and
 * Reload then rebinds the list. Star glyphs are set after layout through the dispatcher. Changes
 * that affect other views end with App.Settings.NotifyChanged.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Scribe0_WinUI_App.Services.Llm;
using System;
using System.Globalization;
using System.Linq;
using Scribe0.Models;

namespace Scribe0_WinUI_App.Views
{
    public partial class PromptPresetsView : UserControl
    {
        /// <summary>
        /// Enforced only when turning a star on. Unstarring is always allowed, even above the cap.
        /// </summary>
        private const int MaxStarred = 5;
        private const string EmptyStarGlyph = "\uE734";   // star outline
        private const string FilledStarGlyph = "\uE735";  // star (filled)
        /// <summary>
        /// Placed first in the model combo. ResolveModelId maps this exact text back to a null
        /// ModelId, so the label and that check must stay identical.
        /// </summary>
        private const string DefaultModelLabel = "Default (use global model)";

        /// <summary>
        /// Null while creating a new prompt or when the editor is closed. Otherwise it is the Id
        /// that Save updates.
        /// </summary>
        private Guid? editingId;

        public PromptPresetsView()
        {
            this.InitializeComponent();
            ModelComboBox.ItemsSource = new[] { DefaultModelLabel }.Concat(LlmModelCatalog.Curated).ToList();
            Loaded += (_, _) => Reload();
        }

        public void Reload()
        {
            var prompts = App.Prompts.GetAll();
            PromptList.ItemsSource = prompts;
            EmptyHintText.Visibility = prompts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // The star button's glyph depends on per-item state — fill it in once layout has run.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() => RefreshStarGlyphs(prompts)));
        }

        // ── Editor wiring ──────────────────────────────────────────────────

        private void NewPromptButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the id makes Save take the insert path.
            editingId = null;
            EditorTitle.Text = "New prompt";
            NameBox.Text = string.Empty;
            DescriptionBox.Text = string.Empty;
            SystemPromptBox.Text = string.Empty;
            // Same value ParseTemperature falls back to.
            TemperatureBox.Text = "0.35";
            ModelComboBox.Text = DefaultModelLabel;
            EnabledCheck.IsChecked = true;
            ShowEditor(true);
            NameBox.Focus();
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: Guid id })
                return;
            // Looks up fresh data. If the prompt no longer exists, the click is ignored.
            var p = App.Prompts.GetAll().Find(x => x.Id == id);
            if (p == null)
                return;

            editingId = id;
            EditorTitle.Text = "Edit prompt";
            NameBox.Text = p.Name;
            DescriptionBox.Text = p.Description ?? string.Empty;
            SystemPromptBox.Text = p.SystemPrompt;
            // Invariant culture makes the value round-trip through ParseTemperature, so 0.7 shows
            // as "0.7" and never "0,7".
            TemperatureBox.Text = p.Temperature.ToString(CultureInfo.InvariantCulture);
            ModelComboBox.Text = string.IsNullOrWhiteSpace(p.ModelId) ? DefaultModelLabel : p.ModelId;
            EnabledCheck.IsChecked = p.Enabled;
            ShowEditor(true);
            NameBox.Focus();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: Guid id })
                return;
            var p = App.Prompts.GetAll().Find(x => x.Id == id);
            if (p == null)
                return;

            var r = MessageBox.Show(
                $"Delete prompt \"{p.Name}\"? Built-in prompts are only restored if you clear the whole library.",
                "Prompt library",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            // Cancel or closing the dialog both give a result other than OK and abort the delete.
            if (r != MessageBoxResult.OK)
                return;

            App.Prompts.Delete(id);
            // Closes the editor if it was showing the deleted prompt, so a later Save cannot
            // target the missing id.
            if (editingId == id)
                CancelEditor();
            // Clears a preferred-prompt setting that would otherwise point at the deleted prompt.
            if (App.Settings.Current.PreferredPromptId == id)
            {
                App.Settings.Current.PreferredPromptId = null;
                App.Settings.Save();
            }
            Reload();
            App.Settings.NotifyChanged();
        }

        private void SaveEditorButton_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed, but the system prompt is kept exactly as typed and only checked
            // for being blank.
            var name = NameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Name is required.", "Prompt library", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var systemPrompt = SystemPromptBox.Text;
            if (string.IsNullOrWhiteSpace(systemPrompt))
            {
                MessageBox.Show("System prompt is required.", "Prompt library", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Blank descriptions are stored as null rather than as an empty string.
            var description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim();
            var temperature = ParseTemperature(TemperatureBox.Text);
            var modelId = ResolveModelId(ModelComboBox.Text);
            var enabled = EnabledCheck.IsChecked == true;

            if (editingId is { } existingId)
            {
                var p = App.Prompts.GetAll().Find(x => x.Id == existingId);
                // If the prompt was removed while being edited, the editor closes and the edits
                // are dropped.
                if (p == null)
                {
                    CancelEditor();
                    return;
                }
                p.Name = name;
                p.Description = description;
                p.SystemPrompt = systemPrompt;
                p.Temperature = temperature;
                p.ModelId = modelId;
                p.Enabled = enabled;
                App.Prompts.Update(p);
            }
            else
            {
                // New prompts sort last: an empty library gives -1 + 1 = 0, and existing orders 0
                // and 3 give 4.
                var nextOrder = App.Prompts.GetAll().Select(p => p.SortOrder).DefaultIfEmpty(-1).Max() + 1;
                App.Prompts.Insert(new Prompt
                {
                    Name = name,
                    Description = description,
                    SystemPrompt = systemPrompt,
                    Temperature = temperature,
                    ModelId = modelId,
                    Enabled = enabled,
                    SortOrder = nextOrder,
                    IsSystem = false,
                    IsStarred = false,
                });
            }

            // Runs after either path, so editingId is reset and the list shows again.
            CancelEditor();
            Reload();
            App.Settings.NotifyChanged();
        }

        private void CancelEditorButton_Click(object sender, RoutedEventArgs e) => CancelEditor();

        private void CancelEditor()
        {
            editingId = null;
            ShowEditor(false);
        }

        private void ShowEditor(bool visible)
        {
            EditorPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The editor and the list swap places and are never shown together.
            PromptListScroll.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            if (visible)
                EditorPanel.ScrollToTop();
        }

        private static decimal ParseTemperature(string? text)
        {
            // Accepts only values from 0 to 2 inclusive; anything else falls back to 0.35.
            // NumberStyles.Number allows thousands separators, so "1,5" parses as 15, fails the
            // range check and becomes 0.35, as do "3" and "abc".
            if (decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
                && value >= 0m && value <= 2m)
            {
                return value;
            }
            return 0.35m;
        }

        /// <summary>Maps the combo text box back to a pinned model id, or null for the default.</summary>
        private static string? ResolveModelId(string? text)
        {
            // Blank text or the default label gives null. Any other non-blank text is kept as the
            // model id, including text typed freely into the combo.
            var t = text?.Trim();
            if (string.IsNullOrWhiteSpace(t) || string.Equals(t, DefaultModelLabel, StringComparison.Ordinal))
                return null;
            return t;
        }

        // ── Star / use ─────────────────────────────────────────────────────

        private void RefreshStarGlyphs(List<Prompt> prompts)
        {
            for (var i = 0; i < prompts.Count; i++)
            {
                // Containers that have not been generated yet return null and are skipped, so
                // those rows keep whatever glyph the template sets.
                var container = PromptList.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (container == null)
                    continue;
                var button = FindStarButton(container);
                if (button == null)
                    continue;
                ApplyStarVisual(button, prompts[i].IsStarred);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first Button whose Style is the same object as the
        /// StarToggleButton application resource.
        /// </summary>
        private static Button? FindStarButton(DependencyObject root)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is Button b && b.Style == (Style)Application.Current.Resources["StarToggleButton"])
                    return b;
                var nested = FindStarButton(child);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        /// <summary>
        /// Sets both the glyph and the brush so the star's shape and colour always reflect the same
        /// state.
        /// </summary>
        private static void ApplyStarVisual(Button button, bool isStarred)
        {
            if (isStarred)
            {
                button.Content = FilledStarGlyph;
                button.Foreground = (Brush)Application.Current.Resources["StarGoldBrush"];
            }
            else
            {
                button.Content = EmptyStarGlyph;
                button.Foreground = (Brush)Application.Current.Resources["TealMutedBrush"];
            }
        }

        private void StarButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: Guid id } button)
                return;
            var p = App.Prompts.GetAll().Find(x => x.Id == id);
            if (p == null)
                return;

            // The cap counts starred prompts in the store, not on screen, and is only checked
            // before starring.
            if (!p.IsStarred)
            {
                var starCount = App.Prompts.GetAll().FindAll(x => x.IsStarred).Count;
                if (starCount >= MaxStarred)
                {
                    MessageBox.Show($"You can star up to {MaxStarred} presets. Unstar one first.",
                        "Star limit reached", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // Toggles and persists the state, then updates only the clicked button instead of
            // reloading the whole list.
            p.IsStarred = !p.IsStarred;
            App.Prompts.Update(p);
            ApplyStarVisual(button, p.IsStarred);
        }

        private void UsePresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: Guid id })
                return;
            // Saves the preferred preset, then notifies listeners so other views pick up the new
            // choice.
            App.Settings.Current.PreferredPromptId = id;
            App.Settings.Save();
            App.Settings.NotifyChanged();
        }
    }
}
