/*
 * Lets the user pick a font design and size, writes each change straight into the shared settings,
 * then saves, notifies and redraws a preview. LoadFromSettings copies the settings into the
 * controls on every Loaded event, and the isInitializing flag stops the change handlers from
 * writing those values back while the copy runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Scribe0.Models;
using Scribe0_WinUI_App.Settings;

namespace Scribe0_WinUI_App.Views;

public partial class AppearanceView : UserControl
{
    /// <summary>
    /// Starts true so that change events raised while the XAML builds the controls, before the
    /// first load, are ignored.
    /// </summary>
    private bool isInitializing = true;

    public AppearanceView()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadFromSettings();
    }

    private void LoadFromSettings()
    {
        isInitializing = true;
        try
        {
            var settings = App.Settings.Current;
            foreach (ComboBoxItem item in FontDesignComboBox.Items)
            {
                // Each item's Tag holds an enum member name; items whose Tag doesn't parse are
                // skipped, and if none matches, the selection is left as it was.
                if (Enum.TryParse<FontDesign>(item.Tag as string, out var value) && value == settings.FontDesign)
                {
                    FontDesignComboBox.SelectedItem = item;
                    break;
                }
            }
            FontSizeSlider.Value = settings.FontSize;
            FontSizeReadout.Text = $"{(int)Math.Round(settings.FontSize)} pt";
            UpdatePreview();
        }
        finally
        {
            isInitializing = false;
        }
    }

    private void FontDesignComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isInitializing) return;
        if (FontDesignComboBox.SelectedItem is not ComboBoxItem selected) return;
        if (!Enum.TryParse<FontDesign>(selected.Tag as string, out var design)) return;
        App.Settings.Current.FontDesign = design;
        App.Settings.Save();
        App.Settings.NotifyChanged();
        UpdatePreview();
    }

    private void FontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (isInitializing) return;
        // Rounds to whole points, so a slider value of 13.6 is stored and shown as 14 pt.
        var size = Math.Round(e.NewValue);
        FontSizeReadout.Text = $"{(int)size} pt";
        App.Settings.Current.FontSize = size;
        App.Settings.Save();
        App.Settings.NotifyChanged();
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        var s = App.Settings.Current;
        PreviewTextBlock.FontFamily = FontDesignResolver.Resolve(s.FontDesign);
        PreviewTextBlock.FontSize = s.FontSize;
    }
}
