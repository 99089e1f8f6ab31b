/*
 * Hooks the itinerary feature into the host terminal application. A static constructor redirects
 * WebView2 assembly loads. Execute runs startup diagnostics, adds a toolbar button that loads the
 * user profile and opens the itinerary window, and subscribes to the host's ready event. Once
 * ready, outgoing commands, incoming responses and booking-file displays are forwarded to the one
 * Handler held in the handler field. Diagnostics and assembly resolution both catch their own
 * exceptions, so plugin start-up and normal CLR loading carry on when they fail.
 */
using WelviRio.Common;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Controls;
using Travelport.Smartpoint.Controls.Pnr;
using Travelport.Smartpoint.Helpers.Core;
using Travelport.Smartpoint.Helpers.PNR;
using Travelport.Smartpoint.Helpers.UI;

namespace WelviRio
{
    [SmartPointPlugin(Developer = "SYTAVEL Travel Systems",
    Company = "SYTAVEL Travel Systems - www.itinerary-vendor.example",
    Description = "PNR/BF Itinerary",
    Version = "1.16.0.0",
    Build = "Build version of Smartpoint application")]
    public class Plugin : HostPlugin
    {
        // task handler
        Handler handler;

        // Static constructor to register assembly resolve handler
        static Plugin()
        {
            // Registered in the static constructor so the resolver is in place before Execute or
            // any other instance member runs. It is never unregistered.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveWebView2Assembly;
        }

        /// <summary>
        /// Called by the host to start the plugin. Diagnostics run first and can block for a second
        /// when the logger is new. Then the toolbar button is built and registered, and the ready
        /// subscription and Handler creation come last.
        /// </summary>
        public override void Execute()
        {
            // Run assembly diagnostics on startup
            RunStartupDiagnostics();

            // add custom toolbar button to draggable toolbar on runtime
            SmartCustomToolbarButton customToolbarButton = new SmartCustomToolbarButton
            {
                Name = "CustomToolbarButton_Itinerary",
                View = "this\u00A0is\u00A0the\u00A0view\u00A0content",
            };
            // FindResource searches the button's resource scope and throws if the key is absent.
            // The as cast leaves Style null if the key resolves to something other than a Style.
            customToolbarButton.Style = customToolbarButton.FindResource("CustomToolbarButton") as System.Windows.Style;
            customToolbarButton.ButtonContentDefault = "Itinerary";
            // The selected state reuses the hover content the button already carries, so selected
            // and hover show the same thing.
            customToolbarButton.ButtonContentSelected = customToolbarButton.ButtonContentHover;
            // The profile load is awaited before the window opens. Both calls are static on
            // Handler, so a click does not depend on the handler field being set.
            customToolbarButton.Click += async (s, e) =>
            {
                await Handler.LoadUserProfile();
                Handler.OpenItineraryWindow();
            };
            customToolbarButton.ToolTip = "Open itinerary window";
            // The same button is added both to the draggable toolbar and to the window's
            // CustomToolbar collection.
            UIHelper.Instance.AddButtonToDraggableToolbar(UIHelper.Instance.CurrentSmartTerminalWindow, customToolbarButton, false);
            UIHelper.Instance.CurrentSmartTerminalWindow.CustomToolbar.Add(customToolbarButton);

            // Terminal and booking-file hooks wait for the host's ready signal. The handler field
            // must be assigned before those events fire, because the three forwarders call it
            // without a null check.
            CoreHelper.Instance.OnSmartpointReady += OnSmartpointReady;
            handler = new Handler();
        }

        private void OnSmartpointReady(object sender, CoreHelperEventArgs e)
        {
            // These subscriptions are added and never removed; each raise of the ready event
            // attaches another set of forwarders.
            CoreHelper.Instance.TerminalCommunication.OnTerminalPreSend += OnTerminalPreSend;
            CoreHelper.Instance.TerminalCommunication.OnTerminalPreResponse += OnTerminalPreResponse;
            PnrHelper.Instance.OnBookingFileDisplayed += OnBookingFileDisplayedHandler;

        }

        private void OnTerminalPreSend(object sender, TerminalEventArgs e)
        {
            handler.HandleInputCommand(e);
        }

        private void OnTerminalPreResponse(object sender, TerminalEventArgs e)
        {
            handler.HandleOutputCommand(e);
            
        }

        private void OnBookingFileDisplayedHandler(object sender, BookingFileDisplayedEventArgs e)
        {
            handler.HandlePNRViewerChange(e);
        }

        /// <summary>
        /// Resolves WebView2 assembly loading to ensure compatibility between SDK and Runtime versions.
        /// </summary>
        private static Assembly ResolveWebView2Assembly(object sender, ResolveEventArgs args)
        {
            try
            {
                // args.Name is a full display name (simple name plus Version, Culture and
                // PublicKeyToken). AssemblyName splits it so the simple name and Version can be
                // compared separately.
                var requested = new AssemblyName(args.Name);
                
                // Only handle WebView2 assemblies
                if (!requested.Name.StartsWith("Microsoft.Web.WebView2.", StringComparison.OrdinalIgnoreCase))
                    return null;

                // Try to find any loaded WebView2 assembly first
                var loaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, requested.Name, StringComparison.OrdinalIgnoreCase));

                // The lookup above matches on simple name only, so an already-loaded WebView2
                // assembly of any version is handed back for the request.
                if (loaded == null)
                {
                    // Try to load from the application base directory
                    string assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, requested.Name + ".dll");
                    
                    // With no copy beside the host executable there is nothing to substitute, so
                    // returning null lets the CLR's normal failure stand.
                    if (!File.Exists(assemblyPath))
                        return null;

                    var asmName = AssemblyName.GetAssemblyName(assemblyPath);
                    
                    // If requested version matches assembly version, the CLR already probed and failed; fall back to normal resolution
                    if (asmName.Version == requested.Version)
                        return null;
                    
                    // Load the available version
                    loaded = Assembly.Load(asmName);
                }
                    
                // Log the version resolution if logger is available
                if (PluginLogger.IsInitialized)
                {
                    // loaded is non-null here: it was either found among the loaded assemblies or
                    // just loaded from disk.
                    PluginLogger.Instance.Information("WebView2 resolve: requested {Requested}, using v{Resolved} from {Location}", 
                        args.Name, loaded.GetName().Version, loaded.Location);
                }
                    
                return loaded;
            }
            catch (Exception ex)
            {
                // If anything fails, don't interfere with normal assembly resolution
                System.Diagnostics.Debug.WriteLine($"SYTAVEL Itinerary Plugin: WebView2 resolve failed for {args.Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Runs assembly diagnostics and logs the results.
        /// This helps identify assembly loading issues from Smartpoint's environment.
        /// </summary>
        private void RunStartupDiagnostics()
        {
            // Every logger call below is guarded by IsInitialized. If the logger never comes up,
            // the report still reaches the separate diagnostic file and the debug output.
            try
            {
                System.Diagnostics.Debug.WriteLine("SYTAVEL Itinerary Plugin: Starting assembly diagnostics...");
                
                // Ensure logger is initialized first
                bool wasInitialized = PluginLogger.IsInitialized;
                // The sleep happens only when the logger was not initialized before this call. It
                // then blocks the thread running Execute for the full second, however fast
                // initialization finishes.
                if (!wasInitialized)
                {
                    // Force initialization by accessing the instance
                    var logger = PluginLogger.Instance;
                    System.Diagnostics.Debug.WriteLine("SYTAVEL Itinerary Plugin: PluginLogger initialization triggered");
                    
                    // Give it a moment to fully initialize
                    System.Threading.Thread.Sleep(1000);
                }

                System.Diagnostics.Debug.WriteLine($"SYTAVEL Itinerary Plugin: PluginLogger status - Initialized: {PluginLogger.IsInitialized}");

                // Log diagnostic session start
                if (PluginLogger.IsInitialized)
                {
                    PluginLogger.Instance.Information("=== ASSEMBLY DIAGNOSTICS SESSION START ===");
                }

                // Run diagnostics
                var diagnosticReport = AssemblyDiagnostics.RunDiagnostics();
                
                // Log results to main log
                if (PluginLogger.IsInitialized)
                {
                    PluginLogger.Instance.Information("Assembly Diagnostics Report Summary: {Summary}", diagnosticReport.GetSummary());
                    
                    // Errors are listed only when HasErrors is set and warnings only when
                    // HasIssues is set. The full report is logged in either case.
                    if (diagnosticReport.HasErrors)
                    {
                        foreach (var error in diagnosticReport.Errors)
                        {
                            PluginLogger.Instance.Error("Diagnostic Error: {Error}", error);
                        }
                    }
                    
                    if (diagnosticReport.HasIssues)
                    {
                        foreach (var warning in diagnosticReport.Warnings)
                        {
                            PluginLogger.Instance.Warning("Diagnostic Warning: {Warning}", warning);
                        }
                    }
                    
                    PluginLogger.Instance.Information("Full Diagnostic Report:\n{Report}", diagnosticReport.GetFullReport());
                }

                // Also log to separate diagnostic file
                AssemblyDiagnostics.AppendToDiagnosticLog(diagnosticReport);
                
                // Log to debug output
                System.Diagnostics.Debug.WriteLine($"SYTAVEL Itinerary Plugin: Diagnostics complete. {diagnosticReport.GetSummary()}");
                
                // This error notice depends only on the report, not on whether the logger is up.
                if (diagnosticReport.HasErrors)
                {
                    System.Diagnostics.Debug.WriteLine("SYTAVEL Itinerary Plugin: ERRORS detected during diagnostics!");
                }
            }
            catch (Exception ex)
            {
                // Don't let diagnostic failure stop plugin initialization
                System.Diagnostics.Debug.WriteLine($"SYTAVEL Itinerary Plugin: Diagnostics failed with exception: {ex.Message}");
                // The logger itself may be what failed, so IsInitialized is checked again before
                // logging the exception.
                if (PluginLogger.IsInitialized)
                {
                    PluginLogger.Instance.Error(ex, "Startup diagnostics failed");
                }
            }
        }
    }
}
