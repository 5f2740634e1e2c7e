/*
 * Edits the LLM provider, model id and API key. The provider list and model suggestions come from
 * LlmModelCatalog, and keys are kept per provider in CredentialStore under
 * LlmServiceFactory.CredentialTargetFor. Provider and model reach the settings file only when Save
 * is clicked. Switching provider reloads the model list, endpoint and key status without saving
 * anything. Test Connection sends one short prompt through OpenRouterLlmClient, using the typed
 * key or else the stored one, and reports the outcome in a status line.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Scribe0.Models;
using Scribe0_WinUI_App.Services.Llm;
using Scribe0_WinUI_App.Storage;

namespace Scribe0_WinUI_App.Views;

public partial class ConnectionView : UserControl
{
    /// <summary>
    /// Set while LoadFromSettings assigns ItemsSource and SelectedValue, so the SelectionChanged
    /// those assignments raise does not run ApplyProvider on a half-filled combo.
    /// </summary>
    private bool loading;

    public ConnectionView()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadFromSettings();
    }

    /// <summary>
    /// Falls back to the saved provider when nothing is selected or the selected value is not an
    /// LlmProvider.
    /// </summary>
    private LlmProvider SelectedProvider => ProviderComboBox.SelectedValue is LlmProvider p
        ? p
        : App.Settings.Current.LlmProvider;

    private void LoadFromSettings()
    {
        loading = true;

        ProviderComboBox.ItemsSource = new[]
        {
            new ProviderItem(LlmProvider.OpenAi, LlmModelCatalog.DisplayName(LlmProvider.OpenAi)),
            new ProviderItem(LlmProvider.Anthropic, LlmModelCatalog.DisplayName(LlmProvider.Anthropic)),
        };
        ProviderComboBox.SelectedValue = App.Settings.Current.LlmProvider;

        // The flag is cleared before ApplyProvider, which is called here with the saved model
        // because the suppressed SelectionChanged did not run it.
        loading = false;

        var provider = App.Settings.Current.LlmProvider;
        ApplyProvider(provider, LlmModelCatalog.ResolveModel(provider, App.Settings.Current.LlmModel));
    }

    private void ProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loading) return;
        var provider = SelectedProvider;
        // Passes the model text entered so far to ResolveModel for the newly selected provider.
        ApplyProvider(provider, LlmModelCatalog.ResolveModel(provider, ModelComboBox.Text));
    }

    private void ApplyProvider(LlmProvider provider, string model)
    {
        ModelComboBox.ItemsSource = LlmModelCatalog.ModelsFor(provider);
        ModelComboBox.Text = model;
        EndpointText.Text = "Endpoint: " + LlmModelCatalog.BaseUrlFor(provider);
        ApiKeyLabel.Text = LlmModelCatalog.DisplayName(provider) + " API key";

        string? existing = null;
        // If the read fails, only the status text changes before the early return; the model list,
        // model text, endpoint and label set above stay in place.
        try
        {
            existing = CredentialStore.TryRead(LlmServiceFactory.CredentialTargetFor(provider));
        }
        catch (Exception ex)
        {
            ApiKeyStatusText.Text = "Could not read saved key: " + ex.Message;
            return;
        }

        ApiKeyStatusText.Text = string.IsNullOrEmpty(existing)
            ? "No key saved for this provider."
            : "Key saved in Windows Credential Manager.";
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var provider = SelectedProvider;
        var model = ModelComboBox.Text?.Trim();

        if (string.IsNullOrWhiteSpace(model))
        {
            MessageBox.Show("Pick or type an LLM model id.", "Connection", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // These in-memory values are assigned before the key is written. If the key save fails,
        // the method returns without calling Settings.Save, so they stay changed but unsaved.
        App.Settings.Current.LlmProvider = provider;
        App.Settings.Current.LlmModel = model;

        var key = ApiKeyPasswordBox.Password;
        // An empty password box keeps whatever key is already stored. Only a non-empty entry
        // replaces it, and the box is cleared once the save succeeds.
        if (!string.IsNullOrEmpty(key))
        {
            try
            {
                CredentialStore.Save(LlmServiceFactory.CredentialTargetFor(provider), key, null);
                ApiKeyPasswordBox.Clear();
                ApiKeyStatusText.Text = "Key saved in Windows Credential Manager.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Failed to save API key:\n\n" + ex.Message,
                    "Connection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
        }

        try
        {
            App.Settings.Save();
            App.Settings.NotifyChanged();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Failed to save settings:\n\n" + ex.Message,
                "Connection",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        var provider = SelectedProvider;
        var model = ModelComboBox.Text?.Trim();

        if (string.IsNullOrWhiteSpace(model))
        {
            ShowTestStatus("Pick or type an LLM model id first.", isError: true);
            return;
        }

        // A key typed but not yet saved takes priority over the stored one, so a new key can be
        // tested before Save.
        var key = ApiKeyPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(key))
        {
            try
            {
                key = CredentialStore.TryRead(LlmServiceFactory.CredentialTargetFor(provider));
            }
            catch (Exception ex)
            {
                ShowTestStatus($"Could not read saved key: {ex.Message}", isError: true);
                return;
            }
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            ShowTestStatus($"No API key found for {LlmModelCatalog.DisplayName(provider)}. Enter one above (or save one) and try again.", isError: true);
            return;
        }

        // The button stays disabled for the whole request and is re-enabled in finally whatever
        // the outcome, so this button can start only one test at a time.
        TestConnectionButton.IsEnabled = false;
        ShowTestStatus($"Pinging {LlmModelCatalog.DisplayName(provider)}…", isError: false);

        try
        {
            using var httpClient = new HttpClient();
            var options = new OpenRouterOptions
            {
                ApiKey = key,
                Model = model,
                BaseUrl = LlmModelCatalog.BaseUrlFor(provider),
                AppName = "Scribe0 Win",
            };
            var client = new OpenRouterLlmClient(httpClient, options);

            // A TaskCanceledException, such as one from this 30-second token firing, is reported
            // as a timeout; any other exception shows its own message.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var reply = await client.CompleteAsync(
                "Reply with just the word OK.",
                "ping",
                0.0,
                cts.Token);

            ShowTestStatus($"Connected. Model replied: {Trim(reply, 80)}", isError: false);
        }
        catch (TaskCanceledException)
        {
            ShowTestStatus("Connection timed out after 30s.", isError: true);
        }
        catch (Exception ex)
        {
            ShowTestStatus($"Failed: {ex.Message}", isError: true);
        }
        finally
        {
            TestConnectionButton.IsEnabled = true;
        }
    }

    private void ShowTestStatus(string message, bool isError)
    {
        TestStatusText.Text = message;
        TestStatusText.Visibility = Visibility.Visible;
        TestStatusText.Foreground = isError
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0x4A, 0x4A))
            : (Brush)Application.Current.Resources["TealMutedBrush"];
    }

    /// <summary>
    /// Cuts the text to max characters plus an ellipsis, so with max 80 a 100-character reply shows
    /// its first 80 characters followed by "…".
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    private void ClearKeyButton_Click(object sender, RoutedEventArgs e)
    {
        var provider = SelectedProvider;
        try
        {
            CredentialStore.Delete(LlmServiceFactory.CredentialTargetFor(provider));
            ApiKeyPasswordBox.Clear();
            ApiKeyStatusText.Text = "No key saved for this provider.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Failed to clear key:\n\n" + ex.Message,
                "Connection",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// ToString returns Label, so the combo box shows the provider's display name for each item.
    /// </summary>
    private sealed record ProviderItem(LlmProvider Provider, string Label)
    {
        public override string ToString() => Label;
    };
}
