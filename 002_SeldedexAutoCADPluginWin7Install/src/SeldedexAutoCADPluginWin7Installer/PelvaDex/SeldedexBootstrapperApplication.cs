/*
 * Drives a WiX Burn install, repair, modify or uninstall of the AutoCAD plugin from a custom
 * bootstrapper UI, or silently when Burn runs it without UI or on behalf of a related bundle. Run
 * subscribes to engine events and starts Detect; OnDetectComplete then checks the environment and
 * either shows the license page or, in quiet mode, cleans up and re-detects. Before installing,
 * older installs are removed on a worker thread and Detect runs a second time, with
 * planInstallAfterCleanup routing that pass straight to Plan. OnPlanComplete calls Apply, and
 * OnApplyComplete ends the run. Engine and worker callbacks reach the window only through the
 * captured dispatcher, and exitCode is what Run hands to Quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using WixToolset.Mba.Core;

namespace PelvaDex
{
    public sealed class SeldedexBootstrapperApplication : BootstrapperApplication
    {
        /// <summary>
        /// The "Local\" prefix puts the mutex in the current session's namespace, so setups in
        /// other sessions do not see it.
        /// </summary>
        private const string SingleInstanceMutexName = "Local\\SeldedexAutoCADPluginSetup_B88E4F3B_9D90_42E7_90B1_87D064DC80C7";
        private const string ProductDisplayName = "Seldedex AutoCAD Plugin";
        private const string UninstallRootSubKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string InstallerDependenciesSubKey = "SOFTWARE\\Classes\\Installer\\Dependencies";
        /// <summary>
        /// Exit code given to Quit when the user declines the uninstall confirmation.
        /// </summary>
        private const int ErrorInstallUserExit = 1602;
        private readonly IEngine burnEngine;
        private readonly IBootstrapperCommand command;
        /// <summary>
        /// Stays null in quiet mode; UpdateProgress and ShowError check it before touching UI.
        /// </summary>
        private InstallerWindow window;
        /// <summary>
        /// Hidden zero-size window that exists only so quiet runs have a window handle for Detect
        /// and Apply.
        /// </summary>
        private Window quietWindow;
        /// <summary>
        /// Captured in Run on the thread that later calls Dispatcher.Run; every UI update and
        /// shutdown request is posted through it.
        /// </summary>
        private Dispatcher dispatcher;
        private Mutex singleInstanceMutex;
        /// <summary>
        /// Owner handle passed to every Detect and Apply call, from either the real or the quiet
        /// window.
        /// </summary>
        private IntPtr windowHandle;
        /// <summary>
        /// Passed to Quit when the dispatcher loop ends. OnApplyComplete stores the apply status
        /// here, and ShowError raises 0 to 1 but keeps any nonzero value.
        /// </summary>
        private int exitCode;
        private bool detectComplete;
        /// <summary>
        /// Set just before the second Detect, so the next OnDetectComplete plans the install
        /// instead of showing the license page again.
        /// </summary>
        private bool planInstallAfterCleanup;
        /// <summary>
        /// Null until an environment detect has run; several checks treat null as "nothing to
        /// validate or clean up" and return success.
        /// </summary>
        private InstallerEnvironment installerEnvironment;
        /// <summary>
        /// Product codes of related bundles seen during Detect for an install. Case-insensitive, so
        /// codes that differ only in letter case are stored once.
        /// </summary>
        private readonly HashSet<string> relatedBundleProductCodesForCleanup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public SeldedexBootstrapperApplication(IEngine engine, IBootstrapperCommand command) : base(engine)
        {
            this.burnEngine = engine;
            this.command = command;
        }

        protected override void Run()
        {
            // The command line settings are logged first because they decide quiet mode, the
            // single-instance guard and the requested action.
            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: launching bootstrapper. Action=" + this.command.Action + ", Display=" + this.command.Display + ", Relation=" + this.command.Relation + ", Resume=" + this.command.Resume + ".");

            // Only interactive, non-uninstall runs take the mutex. If another instance holds it,
            // the run quits with code 1 before any engine events are subscribed.
            if (this.ShouldUseSingleInstanceGuard() && !this.TryAcquireSingleInstance())
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: another setup instance is already running.");
                this.ShowAlreadyRunningMessage();
                this.burnEngine.Quit(1);
                return;
            }

            // Must be captured before any handler that posts to the dispatcher can run, and on
            // this thread, because Dispatcher.Run below pumps it.
            this.dispatcher = Dispatcher.CurrentDispatcher;

            try
            {
                // Subscribing before the first Detect ensures no detect callbacks are missed.
                this.SubscribeToEngineEvents();

                if (this.ShouldRunQuietly())
                {
                    this.RunQuietly();
                    return;
                }

                // The window is created but not shown. It only appears once OnDetectComplete or
                // ShowError calls ShowWindowIfNeeded.
                this.window = new InstallerWindow();
                this.window.InstallRequested += this.OnInstallRequested;
                // Closing the window ends the message loop, so Run returns and quits with whatever
                // exitCode holds at that moment.
                this.window.Closed += delegate(object sender, EventArgs args)
                {
                    this.dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                };

                // EnsureHandle creates the native window without showing it, giving Detect an
                // owner handle while the window is still hidden.
                this.windowHandle = new WindowInteropHelper(this.window).EnsureHandle();
                this.burnEngine.CloseSplashScreen();
                this.burnEngine.Detect(this.windowHandle);
                // Blocks until some handler calls BeginInvokeShutdown: the window closing, a
                // finished apply in quiet mode, a declined uninstall, or a quiet-mode error.
                Dispatcher.Run();
                this.burnEngine.Quit(this.exitCode);
            }
            finally
            {
                // Runs on the same thread that acquired the mutex, which ReleaseMutex requires.
                this.ReleaseSingleInstance();
            }
        }

        private void RunQuietly()
        {
            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: running bootstrapper without visible UI.");
            // The far off-screen position, zero size, no border and no taskbar entry keep this
            // window from being seen or activated.
            this.quietWindow = new Window();
            this.quietWindow.Width = 0;
            this.quietWindow.Height = 0;
            this.quietWindow.Left = -32000;
            this.quietWindow.Top = -32000;
            this.quietWindow.WindowStyle = WindowStyle.None;
            this.quietWindow.ShowInTaskbar = false;
            this.quietWindow.ShowActivated = false;

            this.windowHandle = new WindowInteropHelper(this.quietWindow).EnsureHandle();
            this.burnEngine.Detect(this.windowHandle);
            // The loop ends when OnApplyComplete or ShowError requests shutdown. CloseSplashScreen
            // is not called on this path.
            Dispatcher.Run();
            this.burnEngine.Quit(this.exitCode);
        }

        /// <summary>
        /// Installs every engine callback this class handles. Run calls it once, before the first
        /// Detect.
        /// </summary>
        private void SubscribeToEngineEvents()
        {
            this.DetectRelatedBundle += this.OnDetectRelatedBundle;
            this.DetectPackageComplete += this.OnDetectPackageComplete;
            this.DetectRelatedMsiPackage += this.OnDetectRelatedMsiPackage;
            this.DetectComplete += this.OnDetectComplete;
            this.PlanComplete += this.OnPlanComplete;
            this.PlanMsiPackage += this.OnPlanMsiPackage;
            this.ApplyComplete += this.OnApplyComplete;
            this.ExecutePackageBegin += this.OnExecutePackageBegin;
            this.ExecuteProgress += this.OnExecuteProgress;
            this.ExecutePackageComplete += this.OnExecutePackageComplete;
            this.Error += this.OnError;
        }

        /// <summary>
        /// Raised by the window after the license page. It records the chosen scope and license
        /// acceptance, picks which progress page to show, and hands cleanup to a worker thread so
        /// the UI stays responsive.
        /// </summary>
        private void OnInstallRequested(object sender, InstallScopeEventArgs args)
        {
            this.SetInstallScopeVariables(args.Scope);

            // Chooses between the "removing existing" and the plain preparing page, using the same
            // conditions that PrepareExistingInstallations tests.
            if (this.ExistingInstallationDetected())
            {
                this.window.ShowRemoveExistingProgressPage("Removing existing Seldedex AutoCAD Plugin installation...");
            }
            else
            {
                this.window.ShowProgressPage("Preparing installation...");
            }

            this.PrepareExistingInstallationsAsync();
        }

        /// <summary>
        /// Plans whatever GetRequestedAction returns, so an unrecognized command line action is
        /// planned as Install. OnPlanComplete continues from here.
        /// </summary>
        private void StartPlan()
        {
            LaunchAction action = this.GetRequestedAction();
            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: planning action " + action + ".");
            this.burnEngine.Plan(action);
        }

        /// <summary>
        /// Removes earlier installs before a new install: related bundles recorded during Detect,
        /// then whatever InstallerEnvironment reports. It re-detects the environment afterwards. It
        /// returns false only after ShowError, which has already set the exit code and either shown
        /// the error page or requested shutdown, so callers just stop.
        /// </summary>
        private bool PrepareExistingInstallations()
        {
            if (this.installerEnvironment == null)
            {
                return true;
            }

            try
            {
                if (this.relatedBundleProductCodesForCleanup.Count > 0 || this.installerEnvironment.ExistingWixOrMsiInstalled || this.installerEnvironment.PreviousInnoInstalled)
                {
                    this.UpdateProgress(10, "Uninstalling existing Seldedex AutoCAD Plugin...");
                    this.UninstallDetectedRelatedBundles();
                    this.installerEnvironment.UninstallExistingInstallations(this.burnEngine);
                    this.UpdateProgress(70, "Existing installation removed. Preparing the new installation...");
                }
                else
                {
                    this.UpdateProgress(10, "Preparing the new installation...");
                }
                // Refreshed after cleanup so later checks see the state after the removal, not
                // before it.
                this.installerEnvironment = InstallerEnvironment.Detect(this.burnEngine);
                return true;
            }
            catch (Exception ex)
            {
                this.ShowError("Setup could not remove the previous Seldedex AutoCAD Plugin installation. Please uninstall it from Control Panel, then run setup again. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the cleanup on a thread-pool thread. On success it posts back to the UI thread to
        /// reset the progress page and start the second Detect pass. On failure nothing is posted,
        /// because ShowError has already handled the UI.
        /// </summary>
        private void PrepareExistingInstallationsAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                if (!this.PrepareExistingInstallations())
                {
                    return;
                }

                this.dispatcher.BeginInvoke(new Action(delegate()
                {
                    if (this.window != null)
                    {
                        this.window.ShowProgressPage("Preparing installation...");
                    }
                    this.RedetectThenInstall();
                }));
            });
        }

        /// <summary>
        /// Shows a modal Yes/No box; any answer other than Yes counts as a refusal.
        /// </summary>
        private bool ConfirmUninstall()
        {
            MessageBoxResult result = MessageBox.Show(
                "Are you sure you want to completely remove Seldedex AutoCAD Plugin and all of its components?",
                "Seldedex AutoCAD Plugin Uninstall",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The uninstall-side counterpart of PrepareExistingInstallations. It removes only the
        /// earlier installs InstallerEnvironment reports as PreviousInnoInstalled before the
        /// plugin's own uninstall is planned. Returns false after ShowError.
        /// </summary>
        private bool CleanupRelatedInstallationsBeforeUninstall()
        {
            if (this.installerEnvironment == null)
            {
                return true;
            }

            try
            {
                if (this.installerEnvironment.PreviousInnoInstalled)
                {
                    this.UpdateProgress(5, "Removing previous Seldedex AutoCAD Plugin installation...");
                    this.installerEnvironment.UninstallPreviousInnoVersions(this.burnEngine);
                }

                return true;
            }
            catch (Exception ex)
            {
                this.ShowError("Setup could not remove a previous Seldedex AutoCAD Plugin installation. Please remove it manually from Control Panel, then run uninstall again. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True when there are recorded related bundles, or the environment reports an existing
        /// WiX/MSI or earlier install. Always false before the environment has been detected.
        /// </summary>
        private bool ExistingInstallationDetected()
        {
            return this.installerEnvironment != null && (this.relatedBundleProductCodesForCleanup.Count > 0 || this.installerEnvironment.ExistingWixOrMsiInstalled || this.installerEnvironment.PreviousInnoInstalled);
        }

        /// <summary>
        /// Detect must run again after cleanup so Burn sees the updated package state. The flag
        /// tells OnDetectComplete to go straight to planning.
        /// </summary>
        private void RedetectThenInstall()
        {
            this.planInstallAfterCleanup = true;
            this.burnEngine.Detect(this.windowHandle);
        }

        private void SetInstallScopeVariables(InstallScope scope)
        {
            // Engine variables for the install packages. The final false passes the values as
            // literal strings, not formatted ones.
            this.burnEngine.SetVariableString("SELDEDEX_INSTALL_SCOPE", scope == InstallScope.AllUsers ? "AllUsers" : "CurrentUser", false);
            this.burnEngine.SetVariableString("SELDEDEX_LICENSEACCEPTED", "1", false);
        }

        /// <summary>
        /// Publishes the detected environment as engine variables. Example: a version entry with
        /// Year 2024 that is installed sets AUTOCAD2024_INSTALLED to "1".
        /// </summary>
        private void SetInstallerEnvironmentVariables(InstallerEnvironment environment)
        {
            if (environment == null)
            {
                return;
            }

            this.burnEngine.SetVariableString("AUTOCAD_ANY_INSTALLED", ToMsiBoolean(environment.AnyAutoCADInstalled), false);
            this.burnEngine.SetVariableString("AUTOCAD_IS_RUNNING", ToMsiBoolean(environment.AutoCADIsRunning), false);
            this.burnEngine.SetVariableString("INNO_UNINSTALL_FOUND", ToMsiBoolean(environment.PreviousInnoInstalled), false);
            this.burnEngine.SetVariableString("ALL_USERS_SCOPE_ALLOWED", ToMsiBoolean(environment.AllUsersScopeAllowed), false);
            // Inverted: this variable is "1" when no plugin footprint was found.
            this.burnEngine.SetVariableString("SELDEDEX_IGNORE_STALE_WIX_UPGRADE", ToMsiBoolean(!environment.PluginFootprintDetected), false);

            foreach (InstallerEnvironment.AutoCADVersionState version in environment.AutoCADVersions)
            {
                this.burnEngine.SetVariableString("AUTOCAD" + version.Year + "_INSTALLED", ToMsiBoolean(version.Installed), false);
            }
        }

        /// <summary>
        /// Maps true to "1" and false to an empty value, so false leaves the variable unset in
        /// MSI-style conditions.
        /// </summary>
        private static string ToMsiBoolean(bool value)
        {
            return value ? "1" : string.Empty;
        }

        /// <summary>
        /// Central decision point after each Detect, checked in order: uninstall, the second pass
        /// after cleanup, then the first install pass. A negative status is treated as failure and
        /// shown in hex, so -1 appears as FFFFFFFF.
        /// </summary>
        private void OnDetectComplete(object sender, DetectCompleteEventArgs args)
        {
            this.detectComplete = args.Status >= 0;
            if (!this.detectComplete)
            {
                this.ShowError("Setup could not inspect the current installation state. Error: 0x" + args.Status.ToString("X8"));
                return;
            }

            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: detect complete.");

            LaunchAction requestedAction = this.GetRequestedAction();
            // Uninstall is checked before the planInstallAfterCleanup flag, so a run that removes
            // the plugin never takes the install path.
            if (IsUninstallAction(requestedAction))
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: uninstall requested; skipping license UI.");
                this.installerEnvironment = InstallerEnvironment.Detect(this.burnEngine);
                this.SetInstallerEnvironmentVariables(this.installerEnvironment);

                if (this.installerEnvironment.AutoCADIsRunning)
                {
                    this.ShowError("AutoCAD is currently running. Please close AutoCAD, then run setup again.");
                    return;
                }

                // Set for every uninstall before planning, quiet or interactive.
                this.burnEngine.SetVariableString("INSTALLALLAUTOCADBUNDLES", "1", false);
                if (this.ShouldRunQuietly())
                {
                    if (!this.CleanupRelatedInstallationsBeforeUninstall())
                    {
                        return;
                    }
                    this.StartPlan();
                }
                else
                {
                    // The confirmation box and the page change must run on the UI thread, while
                    // the cleanup that follows is pushed to the thread pool. StartPlan is then
                    // posted back to the dispatcher.
                    this.dispatcher.BeginInvoke(new Action(delegate()
                    {
                        if (!this.ConfirmUninstall())
                        {
                            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: uninstall canceled by user.");
                            this.exitCode = ErrorInstallUserExit;
                            this.dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                            return;
                        }

                        this.window.ShowUninstallProgressPage("Preparing to uninstall...");
                        this.ShowWindowIfNeeded();
                        ThreadPool.QueueUserWorkItem(delegate(object _)
                        {
                            if (!this.CleanupRelatedInstallationsBeforeUninstall())
                            {
                                return;
                            }

                            this.dispatcher.BeginInvoke(new Action(this.StartPlan));
                        });
                    }));
                }
                return;
            }

            // Second pass after cleanup: the flag is cleared first so any later Detect is not
            // mistaken for this pass. The environment is checked again because the cleanup may
            // have changed it.
            if (this.planInstallAfterCleanup)
            {
                this.planInstallAfterCleanup = false;
                this.installerEnvironment = InstallerEnvironment.Detect(this.burnEngine);
                this.SetInstallerEnvironmentVariables(this.installerEnvironment);

                if (!this.ValidateInstallEnvironment())
                {
                    return;
                }

                this.StartPlan();
                return;
            }

            // Repair and Modify skip this validation and go straight to the license page or quiet
            // cleanup below.
            if (requestedAction == LaunchAction.Install)
            {
                this.installerEnvironment = InstallerEnvironment.Detect(this.burnEngine);
                this.SetInstallerEnvironmentVariables(this.installerEnvironment);

                if (!this.ValidateInstallEnvironment())
                {
                    return;
                }
            }

            if (this.ShouldRunQuietly())
            {
                // Quiet installs always use the AllUsers scope and run cleanup synchronously on
                // the callback thread, because there is no window to keep responsive.
                this.SetInstallScopeVariables(InstallScope.AllUsers);
                if (!this.PrepareExistingInstallations())
                {
                    return;
                }

                this.RedetectThenInstall();
            }
            else
            {
                this.dispatcher.BeginInvoke(new Action(delegate()
                {
                    this.window.ShowLicensePage();
                    this.ShowWindowIfNeeded();
                }));
            }
        }

        /// <summary>
        /// Logs every related bundle. It records a product code for later cleanup only during an
        /// install, only for a cleanup relation, and only when the code is non-blank.
        /// </summary>
        private void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs args)
        {
            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: detected related bundle " + args.ProductCode + " version " + args.Version + " relation " + args.RelationType + ".");
            if (this.GetRequestedAction() == LaunchAction.Install && IsCleanupRelation(args.RelationType) && !String.IsNullOrWhiteSpace(args.ProductCode))
            {
                this.relatedBundleProductCodesForCleanup.Add(args.ProductCode);
            }
        }

        private void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs args)
        {
            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: detected package " + args.PackageId + " state " + args.State + ".");
        }

        /// <summary>
        /// Logging only. For the plugin's two MSI package ids it adds a note and nothing else, so
        /// related MSI detection never changes the plan.
        /// </summary>
        private void OnDetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs args)
        {
            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: detected related MSI package " + args.PackageId + " product " + args.ProductCode + " version " + args.Version + " operation " + args.Operation + ".");
            if (args.PackageId != "SeldedexAutoCADPluginMsiPerUser" && args.PackageId != "SeldedexAutoCADPluginMsiPerMachine")
            {
                return;
            }

            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: related MSI detection is ignored for install blocking; visible bundle/product detection is authoritative.");
        }

        /// <summary>
        /// Blocks an install when no supported AutoCAD is found or AutoCAD is running. A null
        /// environment passes. On failure ShowError has already run.
        /// </summary>
        private bool ValidateInstallEnvironment()
        {
            if (this.installerEnvironment == null)
            {
                return true;
            }

            if (!this.installerEnvironment.AnyAutoCADInstalled)
            {
                this.ShowError("AutoCAD 2021, 2022, 2023, 2024, 2025, 2026, or 2027 was not detected. Please install AutoCAD first, then run setup again.");
                return false;
            }

            if (this.installerEnvironment.AutoCADIsRunning)
            {
                this.ShowError("AutoCAD is currently running. Please close AutoCAD, then run setup again.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Apply starts only after a non-negative plan status. The progress bar is reset to 0 with
        /// an action-specific message first.
        /// </summary>
        private void OnPlanComplete(object sender, PlanCompleteEventArgs args)
        {
            if (args.Status < 0)
            {
                this.ShowError("Setup could not prepare the installation. Error: 0x" + args.Status.ToString("X8"));
                return;
            }

            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: plan complete, applying.");
            this.UpdateProgress(0, GetApplyProgressMessage(this.GetRequestedAction()));
            this.burnEngine.Apply(this.windowHandle);
        }

        /// <summary>
        /// Suppresses the MSI's own UI for every MSI package, while leaving Burn's external UI
        /// handler enabled.
        /// </summary>
        private void OnPlanMsiPackage(object sender, PlanMsiPackageEventArgs args)
        {
            args.UiLevel = INSTALLUILEVEL.None;
            args.DisableExternalUiHandler = false;
        }

        private void OnApplyComplete(object sender, ApplyCompleteEventArgs args)
        {
            // Stored before the status check, so a negative apply status becomes the process exit
            // code and ShowError keeps it rather than replacing it with 1.
            this.exitCode = args.Status;
            if (args.Status < 0)
            {
                this.ShowError("Setup ended prematurely because of an error. Error: 0x" + args.Status.ToString("X8"));
                return;
            }

            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: apply complete.");

            // Quiet runs have no finish page, so the loop is ended directly and Run quits with the
            // apply status.
            if (this.ShouldRunQuietly())
            {
                this.dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                return;
            }

            this.dispatcher.BeginInvoke(new Action(delegate()
            {
                if (IsUninstallAction(this.GetRequestedAction()))
                {
                    this.window.ShowUninstallFinishPage();
                }
                else
                {
                    this.window.ShowFinishPage();
                }
            }));
        }

        /// <summary>
        /// Each package starts the bar at 0; OnExecuteProgress then drives it with the overall
        /// percentage.
        /// </summary>
        private void OnExecutePackageBegin(object sender, ExecutePackageBeginEventArgs args)
        {
            this.UpdateProgress(0, GetPackageProgressVerb(this.GetRequestedAction()) + " " + GetPackageProgressName(args.PackageId) + "...");
        }

        private void OnExecuteProgress(object sender, ExecuteProgressEventArgs args)
        {
            this.UpdateProgress(args.OverallPercentage, GetPackageProgressVerb(this.GetRequestedAction()) + " " + GetPackageProgressName(args.PackageId) + "...");
        }

        private void OnExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs args)
        {
            if (args.Status < 0)
            {
                this.burnEngine.Log(LogLevel.Error, "Seldedex AutoCAD Plugin: package failed: " + args.PackageId + ", 0x" + args.Status.ToString("X8"));
            }
        }

        /// <summary>
        /// Logs every engine error and answers it with Ok, so no prompt is shown.
        /// </summary>
        private void OnError(object sender, WixToolset.Mba.Core.ErrorEventArgs args)
        {
            this.burnEngine.Log(LogLevel.Error, "Seldedex AutoCAD Plugin: " + args.ErrorMessage);
            args.Result = Result.Ok;
        }

        /// <summary>
        /// Callable from any thread: the update is posted to the dispatcher, and it does nothing in
        /// quiet mode or while there is no window.
        /// </summary>
        private void UpdateProgress(int percentage, string message)
        {
            if (this.ShouldRunQuietly() || this.window == null)
            {
                return;
            }

            this.dispatcher.BeginInvoke(new Action(delegate()
            {
                this.window.UpdateProgress(percentage, message);
            }));
        }

        /// <summary>
        /// Shared failure path. Example: exitCode 0 becomes 1, while an apply status stored earlier
        /// is kept. With no window, or in quiet mode, it ends the loop; otherwise it shows the
        /// error page and brings the hidden window up.
        /// </summary>
        private void ShowError(string message)
        {
            this.exitCode = this.exitCode == 0 ? 1 : this.exitCode;
            this.burnEngine.Log(LogLevel.Error, "Seldedex AutoCAD Plugin: " + message);

            if (this.ShouldRunQuietly() || this.window == null)
            {
                this.dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                return;
            }

            this.dispatcher.BeginInvoke(new Action(delegate()
            {
                this.window.ShowErrorPage(message);
                this.ShowWindowIfNeeded();
            }));
        }

        private void ShowWindowIfNeeded()
        {
            if (this.window != null && !this.window.IsVisible)
            {
                this.window.Show();
            }
        }

        /// <summary>
        /// Passes through Uninstall, UnsafeUninstall, Repair and Modify; every other command line
        /// action is treated as Install.
        /// </summary>
        private LaunchAction GetRequestedAction()
        {
            if (this.command.Action == LaunchAction.Uninstall || this.command.Action == LaunchAction.UnsafeUninstall || this.command.Action == LaunchAction.Repair || this.command.Action == LaunchAction.Modify)
            {
                return this.command.Action;
            }

            return LaunchAction.Install;
        }

        private static bool IsUninstallAction(LaunchAction action)
        {
            return action == LaunchAction.Uninstall || action == LaunchAction.UnsafeUninstall;
        }

        private static string GetApplyProgressMessage(LaunchAction action)
        {
            if (IsUninstallAction(action))
            {
                return "Uninstalling Seldedex AutoCAD Plugin...";
            }

            if (action == LaunchAction.Repair)
            {
                return "Repairing Seldedex AutoCAD Plugin...";
            }

            if (action == LaunchAction.Modify)
            {
                return "Updating Seldedex AutoCAD Plugin...";
            }

            return "Extracting files, installing prerequisites, and installing plugin files.";
        }

        private static string GetPackageProgressVerb(LaunchAction action)
        {
            if (IsUninstallAction(action))
            {
                return "Uninstalling";
            }

            if (action == LaunchAction.Repair)
            {
                return "Repairing";
            }

            if (action == LaunchAction.Modify)
            {
                return "Updating";
            }

            return "Installing";
        }

        /// <summary>
        /// The package id "WebView2Runtime", matched case-insensitively, gets a readable name; any
        /// other package is reported under the product name.
        /// </summary>
        private static string GetPackageProgressName(string packageId)
        {
            if (string.Equals(packageId, "WebView2Runtime", StringComparison.OrdinalIgnoreCase))
            {
                return "Microsoft Edge WebView2 Runtime";
            }

            return ProductDisplayName;
        }

        /// <summary>
        /// Copies and clears the recorded set before processing, so a code is handled at most once
        /// per recording. A later Detect may add codes again. Bundles with no cached executable,
        /// and the bundle currently running, are skipped.
        /// </summary>
        private void UninstallDetectedRelatedBundles()
        {
            if (this.relatedBundleProductCodesForCleanup.Count == 0)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: no related bundle cleanup is required.");
                return;
            }

            List<string> productCodes = new List<string>(this.relatedBundleProductCodesForCleanup);
            this.relatedBundleProductCodesForCleanup.Clear();

            foreach (string productCode in productCodes)
            {
                string cachedBundle = this.FindCachedBundle(productCode);
                if (String.IsNullOrWhiteSpace(cachedBundle))
                {
                    this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: related bundle " + productCode + " was detected, but its cached executable was not found.");
                    continue;
                }

                if (this.IsCurrentBundle(cachedBundle))
                {
                    this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: skipping current bundle during related bundle cleanup: " + cachedBundle);
                    continue;
                }

                this.RunQuietBundleUninstall(cachedBundle, productCode);
            }
        }

        /// <summary>
        /// Searches the per-user cache root first, then the machine-wide one, under a folder named
        /// after the product code. The expected executable name is preferred; otherwise the first
        /// .exe that Directory.GetFiles returns is used. Returns null if neither root has a match.
        /// </summary>
        private string FindCachedBundle(string productCode)
        {
            foreach (string packageCacheRoot in GetPackageCacheRoots())
            {
                string cachedBundleDirectory = Path.Combine(packageCacheRoot, productCode);
                string cachedBundle = Path.Combine(cachedBundleDirectory, "Seldedex AutoCAD Plugin.exe");
                if (File.Exists(cachedBundle))
                {
                    return cachedBundle;
                }

                if (Directory.Exists(cachedBundleDirectory))
                {
                    string[] files = Directory.GetFiles(cachedBundleDirectory, "*.exe");
                    if (files.Length > 0)
                    {
                        return files[0];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Yields the per-user and machine-wide "Package Cache" roots, in that order, which sets
        /// FindCachedBundle's search order.
        /// </summary>
        private static IEnumerable<string> GetPackageCacheRoots()
        {
            string[] candidates = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Package Cache"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache")
            };

            foreach (string candidate in candidates)
            {
                if (!String.IsNullOrWhiteSpace(candidate))
                {
                    yield return candidate;
                }
            }
        }

        /// <summary>
        /// Compares full paths, ignoring case, against the path of the running bundle process. Any
        /// failure is logged and treated as "not current", so cleanup goes ahead.
        /// </summary>
        private bool IsCurrentBundle(string cachedBundle)
        {
            try
            {
                string currentBundle = this.burnEngine.GetVariableString("WixBundleSourceProcessPath");
                return !String.IsNullOrWhiteSpace(currentBundle) && String.Equals(Path.GetFullPath(currentBundle), Path.GetFullPath(cachedBundle), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not compare related bundle path. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Despite the name, the cached bundle is never executed: only its registration keys and
        /// its cache folder are deleted.
        /// </summary>
        private void RunQuietBundleUninstall(string cachedBundle, string productCode)
        {
            this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: removing related bundle registration " + productCode + " without launching cached bundle " + cachedBundle);
            this.RemoveRelatedBundleRegistration(productCode);
            this.RemoveCachedBundleDirectory(cachedBundle, productCode);
        }

        /// <summary>
        /// Six deletion attempts: uninstall and dependency keys under HKCU and HKLM, then the same
        /// two keys under every hive listed in HKEY_USERS. Each failure is logged and the remaining
        /// attempts still run.
        /// </summary>
        private void RemoveRelatedBundleRegistration(string productCode)
        {
            this.DeleteRegistrySubKeyTree(Registry.CurrentUser, UninstallRootSubKey + "\\" + productCode, "current-user related bundle uninstall registration");
            this.DeleteRegistrySubKeyTree(Registry.LocalMachine, UninstallRootSubKey + "\\" + productCode, "machine related bundle uninstall registration");
            this.DeleteRegistrySubKeyTree(Registry.CurrentUser, InstallerDependenciesSubKey + "\\" + productCode, "current-user related bundle dependency registration");
            this.DeleteRegistrySubKeyTree(Registry.LocalMachine, InstallerDependenciesSubKey + "\\" + productCode, "machine related bundle dependency registration");
            this.DeleteUsersRegistrySubKeyTree(UninstallRootSubKey + "\\" + productCode, "user related bundle uninstall registration");
            this.DeleteUsersRegistrySubKeyTree(InstallerDependenciesSubKey + "\\" + productCode, "user related bundle dependency registration");
        }

        /// <summary>
        /// Tries every subkey name of HKEY_USERS as a user hive prefix. Only a failure to enumerate
        /// is caught here; errors on individual keys are logged inside DeleteRegistrySubKeyTree.
        /// </summary>
        private void DeleteUsersRegistrySubKeyTree(string subKey, string description)
        {
            try
            {
                using (RegistryKey users = Registry.Users)
                {
                    foreach (string userSid in users.GetSubKeyNames())
                    {
                        this.DeleteRegistrySubKeyTree(users, userSid + "\\" + subKey, description + " for " + userSid);
                    }
                }
            }
            catch (System.Security.SecurityException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not inspect user registry for " + description + ". " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not inspect user registry for " + description + ". " + ex.Message);
            }
            catch (IOException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not inspect user registry for " + description + ". " + ex.Message);
            }
        }

        private void DeleteRegistrySubKeyTree(RegistryKey root, string subKey, string description)
        {
            try
            {
                // Passing false means a missing key raises no error, so the "removed" line below
                // is also logged when the key did not exist.
                root.DeleteSubKeyTree(subKey, false);
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: removed " + description + ".");
            }
            catch (ArgumentException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not remove " + description + ". " + ex.Message);
            }
            catch (IOException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not remove " + description + ". " + ex.Message);
            }
            catch (System.Security.SecurityException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not remove " + description + ". " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not remove " + description + ". " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes a folder only if its name equals the product code, so an executable found in
        /// some other folder never leads to a recursive delete of that folder.
        /// </summary>
        private void RemoveCachedBundleDirectory(string cachedBundle, string productCode)
        {
            try
            {
                string directory = Path.GetDirectoryName(cachedBundle);
                if (String.IsNullOrWhiteSpace(directory) || !String.Equals(Path.GetFileName(directory), productCode, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                    this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: removed related bundle cache directory " + directory + ".");
                }
            }
            catch (ArgumentException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not remove related bundle cache. " + ex.Message);
            }
            catch (IOException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not remove related bundle cache. " + ex.Message);
            }
            catch (NotSupportedException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not remove related bundle cache. " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not remove related bundle cache. " + ex.Message);
            }
        }

        /// <summary>
        /// The related-bundle relations that trigger cleanup during install; Detect, Dependent,
        /// Chain and None relations are not recorded.
        /// </summary>
        private static bool IsCleanupRelation(RelationType relationType)
        {
            return relationType == RelationType.Upgrade || relationType == RelationType.Addon || relationType == RelationType.Patch || relationType == RelationType.DependentAddon || relationType == RelationType.DependentPatch || relationType == RelationType.Update;
        }

        private static bool IsSuccessfulUninstallExitCode(int exitCode)
        {
            return exitCode == 0 || exitCode == 3010 || exitCode == 1605 || exitCode == 1614;
        }

        /// <summary>
        /// Tries once without waiting. An abandoned mutex counts as acquired, since the caller then
        /// owns it. If the mutex cannot be created at all, the failure is logged and true is
        /// returned, so setup runs unguarded.
        /// </summary>
        private bool TryAcquireSingleInstance()
        {
            try
            {
                Mutex mutex = new Mutex(false, SingleInstanceMutexName);
                try
                {
                    if (!mutex.WaitOne(0, false))
                    {
                        mutex.Dispose();
                        return false;
                    }

                    this.singleInstanceMutex = mutex;
                    return true;
                }
                catch (AbandonedMutexException)
                {
                    this.singleInstanceMutex = mutex;
                    return true;
                }
            }
            catch (Exception ex)
            {
                this.burnEngine.Log(LogLevel.Standard, "Seldedex AutoCAD Plugin: could not create setup single-instance mutex. " + ex.Message);
            }

            return true;
        }

        private bool ShouldUseSingleInstanceGuard()
        {
            return !this.ShouldRunQuietly() && !IsUninstallAction(this.GetRequestedAction());
        }

        /// <summary>
        /// ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        /// that is ignored, and the handle is disposed and cleared either way.
        /// </summary>
        private void ReleaseSingleInstance()
        {
            if (this.singleInstanceMutex == null)
            {
                return;
            }

            try
            {
                this.singleInstanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            finally
            {
                this.singleInstanceMutex.Dispose();
                this.singleInstanceMutex = null;
            }
        }

        private void ShowAlreadyRunningMessage()
        {
            if (this.ShouldRunQuietly())
            {
                return;
            }

            MessageBox.Show(
                "Another Seldedex AutoCAD Plugin setup is already running.\n\nPlease finish or cancel the existing setup before starting a new one.",
                "Seldedex AutoCAD Plugin Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Quiet when Burn asks for no UI or an embedded UI, or when this bundle was launched
        /// through any relation to another bundle.
        /// </summary>
        private bool ShouldRunQuietly()
        {
            return this.command.Display == Display.None || this.command.Display == Display.Embedded || this.command.Relation != RelationType.None;
        }
    }
}
