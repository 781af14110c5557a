/*
 * Shows the Microsoft login page in a WebView2 inside a code-built WPF window and hands the
 * outcome to a TaskCompletionSource supplied by the caller. Once the control is ready, navigation
 * and source-change events pass each URL to CheckRedirect. CheckRedirect watches for the desktop
 * redirect URI, pulls the code or error from its query or fragment, completes the task and closes
 * the window. The _codeExtracted flag lets the first matching URL win and tells the Closed handler
 * whether the task still needs completing. The task therefore ends with a code, an exception, or
 * null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Media;

namespace DrataVan
{
    /// <summary>
    /// Modern WPF penceresi üzerinde Microsoft giriş portalını açar ve girişi otomatik yakalayan bir WebView2 içerir.
    /// </summary>
    public class MicrosoftLoginWindow : Window
    {
        private readonly CoreWebView2Environment _environment;
        /// <summary>
        /// The caller awaits this task. Every path here completes it through the Try methods, so a
        /// second completion attempt is ignored instead of throwing.
        /// </summary>
        private readonly TaskCompletionSource<string> _tcs;
        private readonly WebView2 _webView;
        /// <summary>
        /// Set before the task is completed, so a later navigation event or the Closed handler
        /// cannot replace the result.
        /// </summary>
        private bool _codeExtracted = false;

        public MicrosoftLoginWindow(CoreWebView2Environment environment, TaskCompletionSource<string> tcs)
        {
            _environment = environment;
            _tcs = tcs;

            Title = "Microsoft ile Giriş Yap - TalnoBex";
            Width = 520;
            Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResize;
            Background = new SolidColorBrush(Color.FromRgb(13, 17, 23));

            var grid = new Grid { Background = new SolidColorBrush(Color.FromRgb(13, 17, 23)) };

            // Yükleniyor metni
            var loadText = new TextBlock
            {
                Text = "Microsoft giriş ekranı yükleniyor...\nLütfen bekleyin.",
                Foreground = new SolidColorBrush(Color.FromRgb(160, 170, 190)),
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(loadText);

            _webView = new WebView2
            {
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(13, 17, 23)
            };
            // Both children share the grid's single cell, and the WebView, added later, is drawn
            // above the loading text.
            grid.Children.Add(_webView);

            Content = grid;

            Loaded += MicrosoftLoginWindow_Loaded;
            Closed += MicrosoftLoginWindow_Closed;
        }

        private async void MicrosoftLoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_webView == null) return;

            try
            {
                // CoreWebView2 exists only after this completes, and the settings, handlers and
                // navigation below all depend on it.
                await _webView.EnsureCoreWebView2Async(_environment);
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;

                _webView.CoreWebView2.NavigationStarting += (s, args) =>
                {
                    // Only this handler passes a cancel action, letting the redirect request be
                    // stopped before the page loads.
                    CheckRedirect(args.Uri, () => { args.Cancel = true; });
                };

                _webView.CoreWebView2.SourceChanged += (s, args) =>
                {
                    // SourceChanged cannot cancel anything; it re-checks the control's current
                    // Source in case the redirect URL is reported here.
                    CheckRedirect(_webView.Source?.ToString() ?? "");
                };

                // Giriş sayfasını yükle
                string loginUrl = MicrosoftAuthService.GetLoginUrl();
                _webView.CoreWebView2.Navigate(loginUrl);
            }
            catch (Exception ex)
            {
                // Initialization failures fault the task before Close runs, so the null result the
                // Closed handler then tries to set is ignored.
                _tcs.TrySetException(ex);
                Close();
            }
        }

        private void CheckRedirect(string uriStr, Action cancelAction = null)
        {
            if (_codeExtracted || string.IsNullOrEmpty(uriStr)) return;

            // The URL start is compared case-insensitively with the redirect URI that
            // MicrosoftAuthService sends; every other page passes through untouched.
            if (uriStr.StartsWith("https://login.live.com/oauth20_desktop.srf", StringComparison.OrdinalIgnoreCase))
            {
                // The flag is set first so that events raised by the cancel or by Close return at
                // the first check.
                _codeExtracted = true;
                cancelAction?.Invoke();

                try
                {
                    string code = ExtractParam(uriStr, "code");
                    string error = ExtractParam(uriStr, "error");

                    if (!string.IsNullOrEmpty(code))
                    {
                        _tcs.TrySetResult(code);
                    }
                    else if (!string.IsNullOrEmpty(error))
                    {
                        // error_description is preferred. When it is absent, ExtractParam returns
                        // null and the bare error value is shown.
                        string desc = ExtractParam(uriStr, "error_description") ?? error;
                        _tcs.TrySetException(new Exception($"Microsoft Giriş Hatası: {desc}"));
                    }
                    else
                    {
                        // A redirect carrying neither code nor error completes the task with null,
                        // the same result as closing the window.
                        _tcs.TrySetResult(null);
                    }
                }
                catch (Exception ex)
                {
                    _tcs.TrySetException(ex);
                }

                Close();
            }
        }

        /// <summary>
        /// Takes the text after the first ?, or after # when there is no ?, then splits it on &amp;
        /// and # so parameters in either part are found. For ...?code=A%2BB&amp;state=x, asking for
        /// code returns A+B, and a piece without = is skipped.
        /// </summary>
        private static string ExtractParam(string uriStr, string paramName)
        {
            int queryStartIndex = uriStr.IndexOf('?');
            if (queryStartIndex < 0) queryStartIndex = uriStr.IndexOf('#');
            if (queryStartIndex < 0) return null;

            var queries = uriStr.Substring(queryStartIndex + 1).Split(new[] { '&', '#' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var q in queries)
            {
                var parts = q.Split('=');
                if (parts.Length >= 2 && string.Equals(parts[0], paramName, StringComparison.OrdinalIgnoreCase))
                {
                    return Uri.UnescapeDataString(parts[1]);
                }
            }
            return null;
        }

        private void MicrosoftLoginWindow_Closed(object sender, EventArgs e)
        {
            // This runs only when no redirect was handled, so a user closing the window yields
            // null rather than an exception.
            if (!_codeExtracted)
            {
                _tcs.TrySetResult(null);
            }
        }
    }
}
