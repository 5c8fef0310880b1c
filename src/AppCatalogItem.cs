/*
 * Holds one catalog application's descriptive data, installer source identifiers and per-item
 * state flags as public mutable fields, with no logic of its own.
 */
using System;

namespace KineticApp
{
    public sealed class AppCatalogItem
    {
        public string     Id;
        public string     Name;
        public string     Category;
        public string     Description;
        public string     WingetId;
        public string     ChocoPackage;
        public string     DirectUrl;
        public string     InstallerFileName;
        public string     SilentArgs;
        public bool       IsMsi;
        public string     SourceLabel;
        public bool       HasAutoOptimise;
        public bool       IsInstalled;
        public bool       IsSelected;
        public bool       IsRecommendedForHardware;
        /// <summary>
        /// This delegate field is null unless assigned, so callers must check it before invoking
        /// it.
        /// </summary>
        public Func<bool> DetectInstalled;
    }
}
