/*
 * Carries one live FPS snapshot from GetLatest to the HUD.
 */
namespace KineticApp {
    public sealed class LiveFpsReading {
        public bool HasGame;
        public string AppName;
        public double Fps;
        public double Low1Fps;
        public double AvgFrameTimeMs;
    }
}
