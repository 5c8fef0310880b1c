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
}
