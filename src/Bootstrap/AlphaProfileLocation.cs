/*
 * Works out where the game's profile is stored, below persistentDataPath/IxlaLixTactics. Outside
 * QA the profile lives in LocalSave. A QA build instead reads a slot name from
 * QAProfiles/selected-profile.txt and falls back to alpha-quality when the file or root is absent.
 * Any other read or validation failure is recorded in SelectionError rather than thrown.
 * ChoiceRequired and RequiresComplete describe the chosen slot for callers, and SelectPublished
 * rewrites the selection file to name another published slot.
 */
namespace IxlaLix.Tactics.Bootstrap
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// QA profile path policy: production's LocalSave is observed but never
    /// relocated, loaded or overwritten. The QA build uses its own slot.
    /// </summary>
    public sealed class AlphaProfileLocation
    {
        public string OriginalDirectory { get; }
        public string QaRoot { get; }
        public string DirectoryPath { get; }
        public bool IsQa { get; }
        public bool RequiresComplete { get; }

        /// <summary>
        /// True only in QA, when the selection could not be read, or when the chosen slot does not
        /// exist yet while LocalSave still holds profile-v1.json or its backup. For example, a
        /// fresh QA install beside an existing production profile reports that a choice is
        /// required.
        /// </summary>
        public bool ChoiceRequired
        {
            get
            {
                return this.IsQa &&
                    (this.SelectionError.Length > 0 ||
                        (!Directory.Exists(this.DirectoryPath) &&
                            (File.Exists(Path.Combine(this.OriginalDirectory, "profile-v1.json")) ||
                                File.Exists(Path.Combine(this.OriginalDirectory, "profile-v1.backup.json")))));
            }
        }

        public string SelectionError { get; } = string.Empty;

        public AlphaProfileLocation(string persistentDataPath, bool isQa)
        {
            string root = Path.Combine(
                Path.GetFullPath(persistentDataPath),
                "IxlaLixTactics");
            this.OriginalDirectory = Path.Combine(root, "LocalSave");
            this.QaRoot = Path.Combine(root, "QAProfiles");
            this.IsQa = isQa;
            // Default slot, kept when no selection file or slot root exists.
            string selected = "alpha-quality";
            if (isQa)
            {
                try
                {
                    AlphaProfileSafety.RejectLink(this.OriginalDirectory);
                    AlphaProfileSafety.RejectLink(this.QaRoot);
                    AlphaProfileSafety.RejectLink(Path.Combine(this.QaRoot, "selected-profile.txt"));
                    // The file text is validated unchanged, so a trailing newline or space makes
                    // the name invalid and sets SelectionError.
                    selected = ValidateName(File.ReadAllText(Path.Combine(this.QaRoot, "selected-profile.txt")));
                    AlphaProfileSafety.RejectLink(Path.Combine(this.QaRoot, selected));
                }
                catch (FileNotFoundException)
                {
                    // No selection yet: the default slot is used.
                }
                catch (DirectoryNotFoundException)
                {
                    // No slot root yet: the default slot is used.
                }
                catch (Exception exception)
                    when (exception is IOException || exception is UnauthorizedAccessException ||
                        exception is InvalidDataException)
                {
                    // FileNotFoundException and DirectoryNotFoundException derive from
                    // IOException, so the earlier clauses must come first for them to mean "no
                    // selection yet" rather than an error.
                    this.SelectionError =
                        "QA profile selection is unreadable or invalid. No profile was loaded or overwritten. Preserve selected-profile.txt and reopen the matching build: " + exception.Message;
                }
            }

            this.DirectoryPath = isQa
                ? Path.Combine(this.QaRoot, selected)
                : this.OriginalDirectory;
            // Set only for a QA slot directory that already exists.
            this.RequiresComplete = isQa && Directory.Exists(this.DirectoryPath);
        }

        /// <summary>
        /// Fixture constructor: the given directory is used directly, with a sibling ".original"
        /// path and its parent as QaRoot. IsQa is false, so SelectPublished throws and
        /// ChoiceRequired is false.
        /// </summary>
        private AlphaProfileLocation(string explicitDirectory)
        {
            this.DirectoryPath = Path.GetFullPath(explicitDirectory);
            this.OriginalDirectory = this.DirectoryPath + ".original";
            this.QaRoot = Path.GetDirectoryName(this.DirectoryPath);
            this.IsQa = false;
            this.RequiresComplete = false;
        }

        public static AlphaProfileLocation ExplicitFixture(string directory)
        {
            return new AlphaProfileLocation(directory);
        }

        /// <summary>
        /// Only builds a path; nothing is created here. "recovered-" plus 32 hex digits is 42
        /// characters and passes ValidateName.
        /// </summary>
        public string NewRecoveryDirectory()
        {
            return Path.Combine(this.QaRoot, "recovered-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Atomically points a QA build at an already published, complete direct
        /// slot. It can never select the production LocalSave directory.
        /// </summary>
        public void SelectPublished(string directory)
        {
            if (!this.IsQa)
            {
                throw new InvalidOperationException("QA profile selection is unavailable in this configuration.");
            }

            string fullDirectory = Path.GetFullPath(directory);
            AlphaProfileSafety.RejectLink(this.QaRoot);
            AlphaProfileSafety.RejectLink(fullDirectory);
            AlphaProfileSafety.RejectLink(Path.Combine(this.QaRoot, "selected-profile.txt"));
            // The parent must equal QaRoot (compared case-insensitively), and the slot must
            // contain the alpha-profile-complete marker, so nested paths and incomplete slots are
            // refused.
            if (!StringComparer.OrdinalIgnoreCase.Equals(Path.GetDirectoryName(fullDirectory), this.QaRoot) ||
                !File.Exists(Path.Combine(fullDirectory, "alpha-profile-complete")))
            {
                throw new InvalidDataException("Only a completely published direct QA slot may be selected.");
            }

            string selected = ValidateName(Path.GetFileName(fullDirectory));
            AlphaProfileSafety.AtomicMetadata(Path.Combine(this.QaRoot, "selected-profile.txt"), selected);
        }

        /// <summary>
        /// Accepts 1 to 64 characters drawn from ASCII letters, digits, hyphen and underscore.
        /// "alpha-quality" passes, while "../x", an empty name or a name ending in a newline throw
        /// InvalidDataException. With dots and slashes excluded, a name cannot point outside
        /// QaRoot.
        /// </summary>
        public static string ValidateName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 64 || name.Any(character =>
                    !((character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') ||
                        (character >= '0' && character <= '9') || character == '-' || character == '_')))
            {
                throw new InvalidDataException(
                    "QA profile name must contain only 1–64 ASCII letters, digits, hyphens or underscores.");
            }

            return name;
        }
    }
}
