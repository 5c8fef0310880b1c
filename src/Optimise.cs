/*
 * Plain data holders for an optimisation feature: tweak definitions, an audit result listing which
 * tweaks are new, updated or drifted, and a ledger mapping each tweak id to a revision number.
 * Tweaks are linked across these types by Id, which the audit's merge compares case-sensitively
 * and the ledger's dictionary compares ignoring case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;

namespace KineticApp
{
    public sealed class OptimisationTweakDef
    {
        public string Id = "";
        public string Title = "";
        public string Description = "";
        public int Revision = 1;
        public string AddedInVersion = "2.0.0";
        
        public int StageIndex;
        public bool NeedsExplorerRestart;
        /// <summary>
        /// Delegate that reports whether the tweak has drifted; nothing here sets it, so it may be
        /// null.
        /// </summary>
        public Func<bool> LiveDriftDetector;
    }

    public sealed class OptimisationAudit
    {
        public OptimisationHealthState State;
        public string LastOptimisedUtc = "";
        public string LastOptimisedAppVersion = "";
        public List<OptimisationTweakDef> NewOrUpdatedTweaks = new List<OptimisationTweakDef>();
        public List<OptimisationTweakDef> DriftedTweaks = new List<OptimisationTweakDef>();
        public int AppliedCount;
        public int TotalCount;

        /// <summary>
        /// Builds a new list on each read: new or updated tweaks first, then drifted ones whose Id
        /// is not already present, so a tweak in both lists appears once. For example, new {A,B}
        /// and drifted {B,C} give A,B,C.
        /// </summary>
        public List<OptimisationTweakDef> AllPendingTweaks
        {
            get
            {
                var all = new List<OptimisationTweakDef>(NewOrUpdatedTweaks);
                foreach (var d in DriftedTweaks)
                {
                    if (!all.Any(x => x.Id == d.Id)) all.Add(d);
                }
                return all;
            }
        }
    }

    public sealed class OptimisationLedgerData
    {
        public bool HasEverOptimised;
        public string LastOptimisedUtc = "";
        public string LastOptimisedAppVersion = "";
        /// <summary>
        /// Keys are tweak ids compared ignoring case, so "Foo" and "foo" share one entry.
        /// </summary>
        public Dictionary<string, int> AppliedRevisions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}
