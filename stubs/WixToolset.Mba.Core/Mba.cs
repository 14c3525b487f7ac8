// Stand-in for WixToolset.Mba.Core: the types of Burn's managed bootstrapper-application API that the
// Seldedex bootstrapper uses. The engine itself is StandInEngine (Engine.cs).
using System;

namespace WixToolset.Mba.Core
{
    public enum LogLevel { None, Standard, Verbose, Debug, Error }

    public enum LaunchAction { Unknown, Help, Layout, UnsafeUninstall, Uninstall, Cache, Install, Modify, Repair, UpdateReplace, UpdateReplaceEmbedded }

    public enum Display { Unknown, Embedded, None, Passive, Full }

    public enum RelationType { None, Detect, Upgrade, Addon, Patch, DependentAddon, DependentPatch, Update, ChainPackage }

    public enum ResumeType { None, Invalid, Interrupted, Reboot, Suspend, Arp }

    public enum PackageState { Unknown, Obsolete, Absent, Present, Superseded }

    public enum RelatedOperation { None, Downgrade, MinorUpdate, MajorUpgrade, Remove, Install, Repair }

    public enum Result { Error = -1, None, Ok, Cancel, Abort, Retry, Ignore, Yes, No, Close, Help, TryAgain, Continue }

    [Flags]
    public enum INSTALLUILEVEL { NoChange = 0, Default = 1, None = 2, Basic = 3, Reduced = 4, Full = 5 }

    /// <summary>Names the factory class in the bootstrapper's assembly; Burn finds the application through it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class BootstrapperApplicationFactoryAttribute : Attribute
    {
        public BootstrapperApplicationFactoryAttribute(Type bootstrapperApplicationFactoryType)
        {
            BootstrapperApplicationFactoryType = bootstrapperApplicationFactoryType;
        }

        public Type BootstrapperApplicationFactoryType { get; }
    }

    public interface IBootstrapperCommand
    {
        LaunchAction Action { get; }
        Display Display { get; }
        RelationType Relation { get; }
        ResumeType Resume { get; }
    }

    public interface IEngine
    {
        void Log(LogLevel level, string message);
        void Quit(int exitCode);
        void CloseSplashScreen();
        void Detect(IntPtr hwndParent);
        void Plan(LaunchAction action);
        void Apply(IntPtr hwndParent);
        void SetVariableString(string name, string value, bool formatted);
        string GetVariableString(string name);
    }

    public interface IBootstrapperApplication
    {
    }

    public abstract class BaseBootstrapperApplicationFactory
    {
        protected abstract IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand command);

        /// <summary>
        /// Unlike the library's factory, which builds the engine and command from the native
        /// arguments Burn passes in, this stub receives both ready-made and only forwards them to
        /// Create.
        /// </summary>
        internal IBootstrapperApplication CreateApplication(IEngine engine, IBootstrapperCommand command)
        {
            return Create(engine, command);
        }
    }

    public class StatusEventArgs : EventArgs
    {
        public int Status { get; internal set; }
    }

    public class DetectRelatedBundleEventArgs : EventArgs
    {
        public string ProductCode { get; internal set; }
        public RelationType RelationType { get; internal set; }
        public string Version { get; internal set; }
    }

    public class DetectPackageCompleteEventArgs : StatusEventArgs
    {
        public string PackageId { get; internal set; }
        public PackageState State { get; internal set; }
    }

    public class DetectRelatedMsiPackageEventArgs : EventArgs
    {
        public string PackageId { get; internal set; }
        public string ProductCode { get; internal set; }
        public string Version { get; internal set; }
        public RelatedOperation Operation { get; internal set; }
    }

    public class DetectCompleteEventArgs : StatusEventArgs
    {
    }

    public class PlanCompleteEventArgs : StatusEventArgs
    {
    }

    public class PlanMsiPackageEventArgs : EventArgs
    {
        public string PackageId { get; internal set; }
        public INSTALLUILEVEL UiLevel { get; set; }
        public bool DisableExternalUiHandler { get; set; }
    }

    public class ApplyCompleteEventArgs : StatusEventArgs
    {
    }

    public class ExecutePackageBeginEventArgs : EventArgs
    {
        public string PackageId { get; internal set; }
    }

    public class ExecuteProgressEventArgs : EventArgs
    {
        public string PackageId { get; internal set; }
        public int ProgressPercentage { get; internal set; }
        public int OverallPercentage { get; internal set; }
    }

    public class ExecutePackageCompleteEventArgs : StatusEventArgs
    {
        public string PackageId { get; internal set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public string PackageId { get; internal set; }
        public int ErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
        public Result Result { get; set; }
    }

    /// <summary>The application's side of Burn: the events the engine raises, and Run, which the engine calls.</summary>
    public abstract class BootstrapperApplication : IBootstrapperApplication
    {
        protected readonly IEngine engine;

        protected BootstrapperApplication(IEngine engine)
        {
            this.engine = engine;
        }

        public event EventHandler<DetectRelatedBundleEventArgs> DetectRelatedBundle;
        public event EventHandler<DetectPackageCompleteEventArgs> DetectPackageComplete;
        public event EventHandler<DetectRelatedMsiPackageEventArgs> DetectRelatedMsiPackage;
        public event EventHandler<DetectCompleteEventArgs> DetectComplete;
        public event EventHandler<PlanCompleteEventArgs> PlanComplete;
        public event EventHandler<PlanMsiPackageEventArgs> PlanMsiPackage;
        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete;
        public event EventHandler<ExecutePackageBeginEventArgs> ExecutePackageBegin;
        public event EventHandler<ExecuteProgressEventArgs> ExecuteProgress;
        public event EventHandler<ExecutePackageCompleteEventArgs> ExecutePackageComplete;
        public event EventHandler<ErrorEventArgs> Error;

        protected abstract void Run();

        internal void Start() => Run();

        /// <summary>
        /// In the library these raisers are protected virtual, so an application can override them;
        /// in this stub they are internal and non-virtual, and each one only invokes its event if
        /// it has handlers.
        /// </summary>
        internal void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args) => DetectRelatedBundle?.Invoke(this, args);
        internal void OnDetectPackageComplete(DetectPackageCompleteEventArgs args) => DetectPackageComplete?.Invoke(this, args);
        internal void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args) => DetectRelatedMsiPackage?.Invoke(this, args);
        internal void OnDetectComplete(DetectCompleteEventArgs args) => DetectComplete?.Invoke(this, args);
        internal void OnPlanComplete(PlanCompleteEventArgs args) => PlanComplete?.Invoke(this, args);
        internal void OnPlanMsiPackage(PlanMsiPackageEventArgs args) => PlanMsiPackage?.Invoke(this, args);
        internal void OnApplyComplete(ApplyCompleteEventArgs args) => ApplyComplete?.Invoke(this, args);
        internal void OnExecutePackageBegin(ExecutePackageBeginEventArgs args) => ExecutePackageBegin?.Invoke(this, args);
        internal void OnExecuteProgress(ExecuteProgressEventArgs args) => ExecuteProgress?.Invoke(this, args);
        internal void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args) => ExecutePackageComplete?.Invoke(this, args);
        internal void OnError(ErrorEventArgs args) => Error?.Invoke(this, args);
    }
}
