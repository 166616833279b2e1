/*
 * Runs the license activation dialog with two routes to a licensed state: a typed key that is
 * normalized as it is entered and sent to the license service, or a website sign-in through a
 * browser pairing that imports a purchased license. Both routes set Proceed and DialogResult and
 * then close the window. The window also listens to the license service's StateChanged event, so a
 * real license arriving by any path closes the dialog. A busy flag stops a second browser sign-in
 * from starting while one is running.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElneNor.App.Services;
using ElneNor.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNor.App.Views
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Passed to the website service so that a purchased license is imported into this license
        /// service.
        /// </summary>
        private readonly LicenseService _license;
        private readonly WebApiService _website = new();
        private readonly OAuthPairing _pairing = new();
        /// <summary>
        /// True for the whole of BeginBrowserSignInAsync, and OnProviderLogin ignores clicks while
        /// it is set.
        /// </summary>
        private bool _pairingBusy;

        /// <summary>True when the user successfully activated.</summary>
        public bool Proceed { get; private set; }

        public ActivationWindow()
        {
            InitializeComponent();
            App.Services.GetRequiredService<LocalizationService>().Localize(this);
            _license = App.Services.GetRequiredService<LicenseService>();
            // The Closed handler detaches this subscription, so the service stops calling into a
            // closed window.
            _license.StateChanged += OnLicenseStateChanged;
            Closed += (_, _) => _license.StateChanged -= OnLicenseStateChanged;
        }

        private static string L(string text) => App.Services.GetRequiredService<LocalizationService>().T(text);

        /// <summary>
        /// Rebuilds the key on every edit: it keeps letters and digits only, upper-cases them, caps
        /// them at 15 characters and joins groups of five with dashes. For example, "ab12c-d3
        /// 4ef5gh" becomes "AB12C-D34EF-5GH".
        /// </summary>
        private void OnKeyChanged(object sender, TextChangedEventArgs e)
        {
            var box = (TextBox)sender;
            int caret = box.CaretIndex;
            string raw = new string(box.Text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (raw.Length > 15) raw = raw.Substring(0, 15);
            var parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < raw.Length; i += 5) parts.Add(raw.Substring(i, Math.Min(5, raw.Length - i)));
            string formatted = string.Join("-", parts);
            // Assigning Text raises TextChanged again, but the second pass produces the same
            // string and stops here, so the handler does not loop.
            if (formatted != box.Text)
            {
                box.Text = formatted;
                box.CaretIndex = Math.Min(formatted.Length, caret + (formatted.Length - box.Text.Length) + 1);
                box.CaretIndex = formatted.Length;
            }
        }

        /// <summary>
        /// The button stays disabled during the server call and is re-enabled only on failure. On
        /// success the window waits briefly so the message can be read, then closes.
        /// </summary>
        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            ActivateBtn.IsEnabled = false;
            StatusText.Foreground = (Brush)FindResource("TextDim");
            StatusText.Text = L("Contacting activation server…");
            var result = await _license.ActivateAsync(KeyBox.Text);
            StatusText.Text = L(_license.LastMessage);
            if (result)
            {
                StatusText.Foreground = (Brush)FindResource("Accent");
                Proceed = true;
                await Task.Delay(700);
                if (!IsVisible) return; // StateChanged already closed it (CompleteWebsiteActivation)
                DialogResult = true;
                Close();
            }
            else
            {
                StatusText.Foreground = (Brush)FindResource("Hot");
                ActivateBtn.IsEnabled = true;
            }
        }

        private void OnBuy(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo("https://store.example") { UseShellExecute = true }); } catch { /* no browser */ }
        }

        /// <summary>
        /// If the website client already has a session, this restores it and tries to import a
        /// purchased license. Otherwise, or when nothing is imported, it reveals the provider
        /// buttons. Any exception leaves manual key entry as the fallback.
        /// </summary>
        private async void OnWebsiteLogin(object sender, RoutedEventArgs e)
        {
            WebsiteLoginBtn.IsEnabled = false;
            StatusText.Foreground = (Brush)FindResource("TextDim");
            StatusText.Text = L("Checking your FPS Vault website account…");
            try
            {
                if (_website.IsSignedIn)
                {
                    await _website.RestoreSessionAsync(CancellationToken.None);
                    bool imported = await _website.TryAutoActivatePurchasedLicenseAsync(_license, null, CancellationToken.None);
                    if (imported) CompleteWebsiteActivation();
                    else ShowProviderButtons();
                }
                else ShowProviderButtons();
            }
            catch { StatusText.Text = "Website sign-in could not be completed. Manual key activation is still available."; }
            finally { if (IsVisible) WebsiteLoginBtn.IsEnabled = true; }
        }

        private void ShowProviderButtons()
        {
            WebsiteProviderButtons.Visibility = Visibility.Visible;
            StatusText.Text = L("Choose your website sign-in method. Login will open in your browser.");
        }

        private async void OnProviderLogin(object sender, RoutedEventArgs e)
        {
            // Provider buttons carry the provider name in their Tag. Clicks from other senders, or
            // during a running sign-in, are ignored.
            if (_pairingBusy || sender is not Button { Tag: string provider }) return;
            await BeginBrowserSignInAsync(provider);
        }

        /// <summary>
        /// Locks both sign-in controls and relays pairing status messages while pairing runs. A
        /// non-null error from SignInAsync means the sign-in failed. After a successful pairing it
        /// tries to import a purchased license.
        /// </summary>
        private async Task BeginBrowserSignInAsync(string provider)
        {
            WebsiteLoginBtn.IsEnabled = false;
            WebsiteProviderButtons.IsEnabled = false;
            _pairingBusy = true;
            StatusText.Text = L("Complete sign-in in your browser. FPS Vault will detect it automatically…");
            _pairing.Status += OnPairingStatus;
            try
            {
                var error = await _pairing.SignInAsync(provider, _website, CancellationToken.None);
                if (error != null) { StatusText.Text = L(error) + " " + L("Manual key activation is still available."); }
                else
                {
                    bool imported = await _website.TryAutoActivatePurchasedLicenseAsync(_license, null, CancellationToken.None);
                    if (imported) CompleteWebsiteActivation();
                    else StatusText.Text = L(_website.LastActivationMessage);
                }
            }
            catch { StatusText.Text = L("Website sign-in could not be completed. Manual key activation is still available."); }
            finally
            {
                // Runs even when the sign-in throws, so the handler is detached and the busy flag
                // cleared before any later attempt.
                _pairing.Status -= OnPairingStatus;
                _pairingBusy = false;
                WebsiteProviderButtons.IsEnabled = true;
                if (IsVisible) WebsiteLoginBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reacts only to a real, non-demo license. The call is queued on the dispatcher so it runs
        /// on the UI thread.
        /// </summary>
        private void OnLicenseStateChanged()
        {
            if (!_license.IsLicensed || _license.IsDemoLicense) return;
            _ = Dispatcher.BeginInvoke(new Action(CompleteWebsiteActivation));
        }

        /// <summary>
        /// Can be reached from both button flows and from StateChanged, possibly more than once.
        /// The IsVisible check turns later calls into no-ops once the window is gone.
        /// </summary>
        private void CompleteWebsiteActivation()
        {
            if (!Dispatcher.CheckAccess()) { _ = Dispatcher.BeginInvoke(new Action(CompleteWebsiteActivation)); return; }
            if (!IsVisible) return;
            StatusText.Foreground = (Brush)FindResource("Accent");
            StatusText.Text = L("Purchased website license detected and activated.");
            Proceed = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Posted to the dispatcher because the message can arrive from a thread other than the UI
        /// thread.
        /// </summary>
        private void OnPairingStatus(string message) => Dispatcher.BeginInvoke(() => StatusText.Text = L(message));
    }
}
