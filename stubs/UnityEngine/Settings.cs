// Stand-in for Unity's player settings: PlayerPrefs kept in a file, quality levels and a display's resolutions.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.txt";
        static Dictionary<string, int> prefs;

        static Dictionary<string, int> Prefs => prefs ??= System.IO.File.Exists(FileName)
            ? System.IO.File.ReadAllLines(FileName).Select(l => l.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]))
            : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue) => Prefs.TryGetValue(key, out int value) ? value : defaultValue;

        public static void SetInt(string key, int value)
        {
            Prefs[key] = value;
            // Each SetInt rewrites the file at once, while Unity writes PlayerPrefs to disk on
            // Save or on quitting.
            System.IO.File.WriteAllLines(FileName, Prefs.Select(p => p.Key + "=" + p.Value));
        }

        public static void DeleteAll()
        {
            Prefs.Clear();
            System.IO.File.Delete(FileName);
        }
    }

    public static class QualitySettings
    {
        public static readonly string[] names = { "Low", "Medium", "High", "Ultra" };
        static int level = 2;
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index) => level = index;
    }

    public struct RefreshRate
    {
        public double value;
        public RefreshRate(double value) => this.value = value;
        public override string ToString() => value.ToString();
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public Resolution(int width, int height, double hz) => (this.width, this.height, refreshRateRatio) = (width, height, new RefreshRate(hz));
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static readonly Resolution[] resolutions = { new Resolution(1280, 720, 60), new Resolution(1920, 1080, 60), new Resolution(2560, 1440, 144) };
        public static Resolution currentResolution => resolutions[1];
        /// <summary>
        /// These are plain writable fields here; in Unity they are read-only.
        /// </summary>
        public static int width = 1920, height = 1080;
        public static FullScreenMode fullScreenMode = FullScreenMode.FullScreenWindow;

        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        /// <summary>
        /// refreshRate is ignored here, while Unity applies it.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode mode, RefreshRate refreshRate) =>
            (Screen.width, Screen.height, fullScreenMode) = (width, height, mode);
    }
}
