// Placeholders for the classes and members of issues 3-8 that MainWindow and its views call,
// so the MainWindow issue (9) builds while those issues land. Each one is deleted when its real
// class reaches main. Never a final state.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace KineticApp
{
    // ---- issue 3: Performance Lab views ----
    public sealed class PerformanceLabView : Grid, IDisposable
    {
        public PerformanceLabView(HardwareProfile hw, Func<AuthSession> getSession, Action<string, double> toast, CompeteView competeView = null) { throw new NotImplementedException("placeholder: issue 3"); }
        public void SetActive(bool active) { throw new NotImplementedException("placeholder: issue 3"); }
        public LiveHardwareSnapshot LatestSnapshot { get { throw new NotImplementedException("placeholder: issue 3"); } }
        public NetworkBenchmarkRecord LatestNetwork { get { throw new NotImplementedException("placeholder: issue 3"); } }
        public void Dispose() { throw new NotImplementedException("placeholder: issue 3"); }
    }

    public sealed class CompeteView : Grid
    {
        public CompeteView(HardwareProfile hw, Func<AuthSession> getSession, Action<string, double> toast, bool embeddedInLab = false) { throw new NotImplementedException("placeholder: issue 3"); }
        public CompetePrivacySettings CurrentPrivacy { get { throw new NotImplementedException("placeholder: issue 3"); } }
        public void OnActivated() { throw new NotImplementedException("placeholder: issue 3"); }
    }

    // ---- issue 4: community profiles view ----
    public sealed class CommunityProfilesView : Grid
    {
        public CommunityProfilesView(HardwareProfile hw, bool safePreviewMode, Func<AuthSession> getSession, Action<string, double> toast) { throw new NotImplementedException("placeholder: issue 4"); }
        public void OnActivated() { throw new NotImplementedException("placeholder: issue 4"); }
    }

    // ---- issue 6: Autopilot hub view ----
    public sealed class AutopilotHubView : Grid, IDisposable
    {
        public AutopilotHubView(HardwareProfile hw, bool safePreviewMode, Func<LiveHardwareSnapshot> getSnap, Func<NetworkBenchmarkRecord> getNet, Action<string, double> toast) { throw new NotImplementedException("placeholder: issue 6"); }
        public UIElement CreateAutopilotPanel() { throw new NotImplementedException("placeholder: issue 6"); }
        public UIElement CreateTechnicianPanel() { throw new NotImplementedException("placeholder: issue 6"); }
        public UIElement CreateCrashPanel() { throw new NotImplementedException("placeholder: issue 6"); }
        public void Dispose() { throw new NotImplementedException("placeholder: issue 6"); }
    }


    // ---- issue 5: update client members MainWindow calls ----
    public static partial class UpdateManager
    {
        public static Task<ReleaseManifest> CheckLatestManifestAsync(UpdateState state) { throw new NotImplementedException("placeholder: issue 5"); }
        public static Task<string> DownloadPackageAsync(ReleaseManifest manifest, Action<long, long> progress, CancellationToken ct) { throw new NotImplementedException("placeholder: issue 5"); }
        public static string PrepareUpdate(ReleaseManifest manifest, string zipPath, bool silent) { throw new NotImplementedException("placeholder: issue 5"); }
    }

    public sealed partial class UpdateState
    {
        public string DownloadedVersion; // placeholder: issue 5
    }

    // ---- issue 7: the winget source field ----
    public sealed partial class AppCatalogItem
    {
        public string WingetId; // placeholder: issue 7
    }

    // ---- issue 7: hardware, apps and drivers ----
    public static class HardwareDetector
    {
        public static HardwareProfile LoadCachedOrQuick() { throw new NotImplementedException("placeholder: issue 7"); }
        public static HardwareProfile Detect() { throw new NotImplementedException("placeholder: issue 7"); }
    }

    public sealed class AppsAndDriversEngine
    {
        public AppsAndDriversEngine(HardwareProfile hw) { throw new NotImplementedException("placeholder: issue 7"); }
        public List<AppCatalogItem> Items { get { throw new NotImplementedException("placeholder: issue 7"); } }
        public void RefreshStatus() { throw new NotImplementedException("placeholder: issue 7"); }
        public void InstallAndOptimiseBatch(List<AppCatalogItem> batch, bool dryRunPreview, bool isAdmin, Action<double, string> progress) { throw new NotImplementedException("placeholder: issue 7"); }
        public static void EnsureChocolateyReady(bool a, bool isAdmin) { throw new NotImplementedException("placeholder: issue 7"); }
    }

    public static class WingetInstaller
    {
        public static string Install(string wingetId) { throw new NotImplementedException("placeholder: issue 7"); }
        public static string BundleIdForWinget(string wingetId) { throw new NotImplementedException("placeholder: issue 7"); }
    }

    public sealed class GpuDriverPlan
    {
        public bool IsSupported;
        public string Vendor;
        public string GpuName;
        public string RecommendedVersion;
        public string ScriptCommand;
        public string ScriptArguments;
    }

    public static class GpuDriverEngine
    {
        public static GpuDriverPlan GetConfiguredPlan() { throw new NotImplementedException("placeholder: issue 7"); }
        public static int RunInstallScript(GpuDriverPlan plan) { throw new NotImplementedException("placeholder: issue 7"); }
        public static int InstallViaWinget(string id) { throw new NotImplementedException("placeholder: issue 7"); }
        public static string GetInstalledDriverVersion() { throw new NotImplementedException("placeholder: issue 7"); }
        public static void OpenVendorUpdatePage(GpuDriverPlan plan) { throw new NotImplementedException("placeholder: issue 7"); }
        public static void ApplyGpuDisplayPerformanceProfile(string vendor) { throw new NotImplementedException("placeholder: issue 7"); }
        public static int ApplyOfficialAppDriverSettings(string appId) { throw new NotImplementedException("placeholder: issue 7"); }
        public static (int, int) ApplyAllInstalledAppsDriverSettings() { throw new NotImplementedException("placeholder: issue 7"); }
    }

    // ---- issue 8: optimisation pipeline, repair, restore points, settings ----
    public sealed class AutoOptimiseEngine
    {
        public void ExecutePipeline(HardwareProfile hw, bool execute, Action<int, double, string> progressCb, CancellationToken ct) { throw new NotImplementedException("placeholder: issue 8"); }
        public void ExecuteDeltaPipeline(HardwareProfile hw, List<OptimisationTweakDef> pending, bool execute, Action<int, double, string> progressCb, CancellationToken ct) { throw new NotImplementedException("placeholder: issue 8"); }
    }

    public enum RepairStatus { Success, RebootRequired, ResourceLocked, Failed }

    public sealed class SystemRepairResult
    {
        public int Progress;
        public string StatusText;
        public bool Success;
        public RepairStatus RepairStatus;
        public string ErrorMessage;
    }

    public static class PerformanceEngine
    {
        public static Task<SystemRepairResult> RunSystemIntegrityRepairAsync(IProgress<SystemRepairResult> progress) { throw new NotImplementedException("placeholder: issue 8"); }
        public static string ExecutePowerShellSilent(string script, TimeSpan timeout) { throw new NotImplementedException("placeholder: issue 8"); }
    }

    public static class RestorePointService
    {
        public static Task<string> CreateRestorePointAsync802() { throw new NotImplementedException("placeholder: issue 8"); }
    }

    public static class AppSettings
    {
        public static int GetInt(string name, int def) { throw new NotImplementedException("placeholder: issue 8"); }
        public static void SetString(string name, string value) { throw new NotImplementedException("placeholder: issue 8"); }
        public static void SaveAllNow() { throw new NotImplementedException("placeholder: issue 8"); }
    }

    public static class KineticNotifier
    {
        public static void Info(string title, string message) { throw new NotImplementedException("placeholder: issue 8"); }
    }
}
