// Stand-in for the Burn engine: it finds the bootstrapper application's factory as Burn does (the
// assembly's BootstrapperApplicationFactory attribute), starts the application through it, keeps the
// variables and the log, and answers Detect, Plan and Apply by raising the matching events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WixToolset.Mba.Core
{
    public sealed class StandInEngine : IEngine
    {
        private sealed class Command : IBootstrapperCommand
        {
            public LaunchAction Action { get; set; }
            public Display Display { get; set; }
            public RelationType Relation { get; set; }
            public ResumeType Resume { get; set; }
        }

        private BootstrapperApplication application;
        private LaunchAction plannedAction;
        private readonly HashSet<string> installedPackages = new HashSet<string>();

        /// <param name="packages">The bundle's chained packages, each executed by Apply.</param>
        /// <param name="relatedBundles">Related bundles that Detect reports: product code and relation.</param>
        public StandInEngine(IEnumerable<string> packages, IDictionary<string, RelationType> relatedBundles = null)
        {
            Packages = packages.ToList();
            RelatedBundles = relatedBundles ?? new Dictionary<string, RelationType>();
        }

        public List<string> Packages { get; }
        public IDictionary<string, RelationType> RelatedBundles { get; }
        public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> LogLines { get; } = new List<string>();
        public List<string> Calls { get; } = new List<string>();

        /// <summary>Status that Apply completes with (negative: an error HRESULT).</summary>
        public int ApplyStatus { get; set; }

        public int? ExitCode { get; private set; }

        /// <summary>Loads the application from its assembly and runs it for the command line's action and display.</summary>
        public int Run(Assembly bootstrapperAssembly, LaunchAction action, Display display, RelationType relation = RelationType.None)
        {
            var registration = bootstrapperAssembly.GetCustomAttribute<BootstrapperApplicationFactoryAttribute>()
                ?? throw new InvalidOperationException("The assembly names no bootstrapper application factory.");
            var factory = (BaseBootstrapperApplicationFactory)Activator.CreateInstance(registration.BootstrapperApplicationFactoryType);
            var command = new Command { Action = action, Display = display, Relation = relation };
            application = (BootstrapperApplication)factory.CreateApplication(this, command);
            application.Start();
            return ExitCode ?? 0;
        }

        public void Log(LogLevel level, string message) => LogLines.Add(level + ": " + message);

        /// <summary>
        /// Only records the exit code, which Run then returns; in Burn, Quit ends the engine's run
        /// with it.
        /// </summary>
        public void Quit(int exitCode)
        {
            Calls.Add("Quit");
            ExitCode = exitCode;
        }

        public void CloseSplashScreen() => Calls.Add("CloseSplashScreen");

        public void SetVariableString(string name, string value, bool formatted) => Variables[name] = value;

        public string GetVariableString(string name) => Variables.TryGetValue(name, out string value) ? value : string.Empty;

        /// <summary>
        /// Raises the detect events before this call returns, whereas Burn runs Detect, Plan and
        /// Apply on its own thread and the events arrive later.
        /// </summary>
        public void Detect(IntPtr hwndParent)
        {
            Calls.Add("Detect");
            foreach (KeyValuePair<string, RelationType> bundle in RelatedBundles)
            {
                application.OnDetectRelatedBundle(new DetectRelatedBundleEventArgs { ProductCode = bundle.Key, RelationType = bundle.Value, Version = "1.0.0.0" });
            }
            foreach (string package in Packages)
            {
                application.OnDetectPackageComplete(new DetectPackageCompleteEventArgs { PackageId = package, State = installedPackages.Contains(package) ? PackageState.Present : PackageState.Absent });
            }
            application.OnDetectComplete(new DetectCompleteEventArgs());
        }

        public void Plan(LaunchAction action)
        {
            Calls.Add("Plan " + action);
            plannedAction = action;
            foreach (string package in Packages)
            {
                // Only MSI package planning is raised, at the default UI level; Burn also raises
                // per-package plan begin and complete events.
                application.OnPlanMsiPackage(new PlanMsiPackageEventArgs { PackageId = package, UiLevel = INSTALLUILEVEL.Default });
            }
            application.OnPlanComplete(new PlanCompleteEventArgs());
        }

        public void Apply(IntPtr hwndParent)
        {
            Calls.Add("Apply");
            for (int i = 0; i < Packages.Count && ApplyStatus >= 0; i++)
            {
                application.OnExecutePackageBegin(new ExecutePackageBeginEventArgs { PackageId = Packages[i] });
                // Progress jumps straight to 100 for each package: two packages give an overall
                // 50, then 100. Burn reports progress while a package runs.
                application.OnExecuteProgress(new ExecuteProgressEventArgs { PackageId = Packages[i], ProgressPercentage = 100, OverallPercentage = (i + 1) * 100 / Packages.Count });
                application.OnExecutePackageComplete(new ExecutePackageCompleteEventArgs { PackageId = Packages[i] });
                if (plannedAction == LaunchAction.Uninstall || plannedAction == LaunchAction.UnsafeUninstall)
                {
                    installedPackages.Remove(Packages[i]);
                }
                else
                {
                    installedPackages.Add(Packages[i]);
                }
            }
            if (ApplyStatus < 0)
            {
                var error = new ErrorEventArgs { ErrorCode = ApplyStatus, ErrorMessage = "Apply failed: 0x" + ApplyStatus.ToString("X8") };
                application.OnError(error);
            }
            application.OnApplyComplete(new ApplyCompleteEventArgs { Status = ApplyStatus });
        }
    }
}
