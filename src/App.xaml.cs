/*
 * Prepares the local data folder under the user's local application data before the web-based
 * window needs it. It enables extra TLS protocols for outgoing web requests, ensures a Start menu
 * shortcut, unpacks the embedded WebView2 loader and points WebView2 at it, then unpacks the
 * embedded web interface archive into wwwroot. Every step shares one try block, so any failure is
 * only written to the console and startup continues with whatever is already on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace DrataVan
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // The flags are OR-ed into the current value, so protocols already enabled stay
                // enabled; any exception is swallowed so startup never stops here.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }

            base.OnStartup(e);
            EnsureResources();
        }

        private static void EnsureResources()
        {
            try
            {
                var appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrataVan");
                if (!Directory.Exists(appFolder)) Directory.CreateDirectory(appFolder);

                // This runs inside the same try block as the extraction, so an exception thrown
                // here skips both the loader and web interface steps for this run.
                StartMenuShortcutHelper.EnsureStartMenuShortcut(appFolder);

                var assembly = Assembly.GetExecutingAssembly();

                // 1. Extract WebView2Loader.dll
                var dllDestPath = Path.Combine(appFolder, "WebView2Loader.dll");
                var dllResourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(r => r.EndsWith("WebView2Loader.dll", StringComparison.OrdinalIgnoreCase));

                // The loader is copied only when no copy exists yet, so an existing file in the
                // folder is kept even after the assembly changes.
                if (dllResourceName != null && !File.Exists(dllDestPath))
                {
                    using (var stream = assembly.GetManifestResourceStream(dllResourceName))
                    {
                        if (stream != null)
                        {
                            using (var fileStream = File.Create(dllDestPath))
                            {
                                stream.CopyTo(fileStream);
                            }
                        }
                    }
                }

                if (File.Exists(dllDestPath))
                {
                    // WebView2 must be given the loader folder before any WebView2 environment is
                    // created; the call is skipped when the file could not be written.
                    CoreWebView2Environment.SetLoaderDllFolderPath(appFolder);
                }

                // 2. Extract wwwroot.zip
                var wwwrootPath = Path.Combine(appFolder, "wwwroot");
                var zipResourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(r => r.EndsWith("embedded_wwwroot.zip", StringComparison.OrdinalIgnoreCase));

                if (zipResourceName != null)
                {
                    var versionFile = Path.Combine(appFolder, "version.txt");
                    var currentVersion = assembly.GetName().Version?.ToString() ?? "2.0.0.0";
                    bool shouldExtract = !Directory.Exists(wwwrootPath) || !File.Exists(Path.Combine(wwwrootPath, "index.html"));

                    if (File.Exists(versionFile))
                    {
                        string savedVersion = File.ReadAllText(versionFile).Trim();
                        if (savedVersion != currentVersion)
                        {
                            shouldExtract = true;
                        }
                    }
                    else
                    {
                        shouldExtract = true;
                    }

                    if (shouldExtract)
                    {
                        if (!Directory.Exists(wwwrootPath)) Directory.CreateDirectory(wwwrootPath);

                        using (var zipStream = assembly.GetManifestResourceStream(zipResourceName))
                        {
                            if (zipStream != null)
                            {
                                using (var zip = new ZipArchive(zipStream))
                                {
                                    foreach (var entry in zip.Entries)
                                    {
                                        var destPath = Path.Combine(wwwrootPath, entry.FullName);
                                        var destDir = Path.GetDirectoryName(destPath);

                                        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                                        {
                                            Directory.CreateDirectory(destDir);
                                        }

                                        // Entries with an empty Name are directory entries and
                                        // only get their folder created above; every file entry
                                        // overwrites any existing copy.
                                        if (!string.IsNullOrEmpty(entry.Name))
                                        {
                                            entry.ExtractToFile(destPath, overwrite: true);
                                        }
                                    }
                                    // The stamp is written only after every entry has been
                                    // extracted, so an exception partway through leaves the old or
                                    // missing stamp and the next start tries again.
                                    File.WriteAllText(versionFile, currentVersion);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[App] Resource init warning: " + ex.Message);
            }
        }
    }
}
