/*
 * Data types for the update flow. SemVer parses and orders versions, ReleaseManifest carries the
 * signed release description from the server, and UpdateState holds settings and the replay floor
 * as JSON between runs. The remaining two classes carry check results and download progress back
 * to callers. UpdateState saves through a temporary file and skips saving after a locked read.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace KineticApp
{
    public sealed class SemVer : IComparable<SemVer>, IEquatable<SemVer>
    {
        /// <summary>
        /// Accepts an optional leading v, three numeric parts and an optional dot-separated
        /// prerelease after '-'. Build metadata with '+' does not match, so "1.2.3+build" is
        /// rejected.
        /// </summary>
        static readonly Regex Rx = new Regex(@"^v?(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z.-]+))?$", RegexOptions.Compiled);

        public int Major { get; private set; }
        public int Minor { get; private set; }
        public int Patch { get; private set; }
        public string PreRelease { get; private set; }

        public static bool TryParse(string input, out SemVer version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(input)) return false;
            Match m = Rx.Match(input.Trim());
            if (!m.Success) return false;
            int maj, min, pat;
            // Digits that match the pattern but overflow int, such as 99999999999.0.0, fail here
            // instead of throwing.
            if (!int.TryParse(m.Groups[1].Value, out maj) || !int.TryParse(m.Groups[2].Value, out min) ||
                !int.TryParse(m.Groups[3].Value, out pat))
                return false;
            // A missing prerelease becomes "" rather than null. The leading v is dropped, so
            // "v2.1.0" prints as "2.1.0".
            version = new SemVer
            {
                Major = maj, Minor = min, Patch = pat,
                PreRelease = m.Groups[4].Success ? m.Groups[4].Value : ""
            };
            return true;
        }

        public static SemVer Parse(string input)
        {
            SemVer v;
            if (!TryParse(input, out v)) throw new FormatException("Invalid SemVer: " + input);
            return v;
        }

        /// <summary>
        /// Compares major, minor and patch numerically, then the prerelease. A release outranks any
        /// prerelease with the same numbers, and identifiers are compared pair by pair with numbers
        /// ranking below text. A shorter list that is a prefix of the other ranks lower. Example:
        /// 1.0.0-alpha &lt; 1.0.0-alpha.1 &lt; 1.0.0-beta.2 &lt; 1.0.0-beta.11 &lt; 1.0.0. A null
        /// other ranks below any version.
        /// </summary>
        public int CompareTo(SemVer other)
        {
            if (other == null) return 1;
            int c;
            c = Major.CompareTo(other.Major); if (c != 0) return c;
            c = Minor.CompareTo(other.Minor); if (c != 0) return c;
            c = Patch.CompareTo(other.Patch); if (c != 0) return c;
            bool aPre = !string.IsNullOrEmpty(PreRelease), bPre = !string.IsNullOrEmpty(other.PreRelease);
            if (!aPre && !bPre) return 0;
            if (!aPre) return 1;
            if (!bPre) return -1;
            string[] a = PreRelease.Split('.'), b = other.PreRelease.Split('.');
            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                if (i >= a.Length) return -1;
                if (i >= b.Length) return 1;
                int ai, bi;
                bool aNum = int.TryParse(a[i], out ai), bNum = int.TryParse(b[i], out bi);
                if (aNum && bNum) { c = ai.CompareTo(bi); if (c != 0) return c; }
                else if (aNum != bNum) return aNum ? -1 : 1;
                else { c = string.CompareOrdinal(a[i], b[i]); if (c != 0) return c; }
            }
            return 0;
        }

        /// <summary>
        /// Equality is defined through CompareTo, so "v1.0.0" equals "1.0.0".
        /// </summary>
        public bool Equals(SemVer other) { return other != null && CompareTo(other) == 0; }
        public override bool Equals(object obj) { return Equals(obj as SemVer); }
        public override int GetHashCode() { return ToString().GetHashCode(); }

        public override string ToString()
        {
            return string.IsNullOrEmpty(PreRelease)
                ? string.Format("{0}.{1}.{2}", Major, Minor, Patch)
                : string.Format("{0}.{1}.{2}-{3}", Major, Minor, Patch, PreRelease);
        }
    }

    /// <summary>
    /// The public field names are the JSON keys for JavaScriptSerializer. The signed text uses its
    /// own fixed labels built from these values.
    /// </summary>
    public sealed class ReleaseManifest
    {
        public string version = "";
        public string channel = "stable";
        public string release_date = "";
        public string download_url = "";
        public string sha256 = "";
        public long package_size;
        public string signature = "";
        public string release_notes = "";
        public bool mandatory;
        /// <summary>
        /// Defaults apply when the JSON omits a key, so a missing min_supported_version means
        /// 2.0.0. A missing sequence means 0, which ValidateManifest rejects.
        /// </summary>
        public string min_supported_version = "2.0.0";
        /// <summary>Monotonic anti-rollback counter.</summary>
        public int sequence;
    }

    public sealed class UpdateState
    {
        /// <summary>
        /// Load turns any value other than beta into "stable".
        /// </summary>
        public string Channel = "stable";
        public bool AutoUpdateEnabled = true;
        public string LastCheckUtc = "";
        public string LastSuccessfulUpdateUtc = "";
        public string LastInstalledVersion = "";
        public string LastError = "";
        public string LastResultSummary = "";
        /// <summary>Version of a verified package waiting to be installed.</summary>
        public string DownloadedVersion = "";

        /// <summary>Highest manifest sequence this install has verified
        /// (survives restart).</summary>
        public int HighestSeenSequence;

        /// <summary>
        /// Set when the file exists but could not be read (locked), so Save leaves the stored
        /// sequence and settings as they are instead of writing these defaults over them.
        /// </summary>
        private bool _unread;

        public static string StatePath
        {
            get { return Path.Combine(BackupStore.DataDir, "updater_state.json"); }
        }

        /// <summary>
        /// A readable file returns its contents. An IOException, for example from a locked file,
        /// returns defaults marked unread. A missing file or any other failure, such as bad JSON,
        /// returns plain defaults that Save will write over the file.
        /// </summary>
        public static UpdateState Load(string overridePath = null)
        {
            string path = overridePath ?? StatePath;
            try
            {
                if (File.Exists(path))
                {
                    var ser = new JavaScriptSerializer();
                    var st = ser.Deserialize<UpdateState>(File.ReadAllText(path, Encoding.UTF8));
                    if (st != null)
                    {
                        if (!string.Equals(st.Channel, "beta", StringComparison.OrdinalIgnoreCase))
                            st.Channel = "stable";
                        return st;
                    }
                }
            }
            catch (IOException) { return new UpdateState { _unread = true }; }
            catch { }
            return new UpdateState();
        }

        public void Save(string overridePath = null)
        {
            string path = overridePath ?? StatePath;
            if (_unread) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var ser = new JavaScriptSerializer();
                // Writes a .tmp sibling first and then swaps it in, so a crash mid-write leaves
                // the old file intact instead of truncated. File.Replace needs the target to
                // exist, hence Move for the first save.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, ser.Serialize(this), Encoding.UTF8);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch { }
        }
    }

    public sealed class UpdateCheckResult
    {
        public UpdateCheckStatus Status;
        public string CurrentVersion = "";
        public string Message = "";
        public ReleaseManifest Manifest;
        public bool EffectiveMandatory;
    }

    public sealed class DownloadProgressInfo
    {
        public long BytesReceived;
        public long TotalBytes;
        /// <summary>
        /// Clamped to 100 because the download can run up to 1 KiB past the declared size, and 0
        /// when the total is unknown. Example: 2,500,000 of 5,000,000 gives 50.
        /// </summary>
        public double Percent
        {
            get { return TotalBytes > 0 ? Math.Min(100d, (BytesReceived * 100d) / TotalBytes) : 0d; }
        }
    }
}
