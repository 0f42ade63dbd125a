namespace SimOs.Core.Led.Profiles.Persistence
{
    /// <summary>
    /// Result of running the profile store migration.
    /// </summary>
    public sealed record ProfileStoreMigrationReport
    {
        /// <summary>The disposition of the run.</summary>
        public ProfileStoreMigrationOutcome Outcome { get; init; }

        /// <summary>Profiles carried over to the new store.</summary>
        public int MigratedCount { get; init; }

        /// <summary>Profiles that were given a new identifier.</summary>
        public int NewIdCount { get; init; }

        /// <summary>Legacy copies that were only backed up.</summary>
        public int BackedUpOnlyCount { get; init; }

        /// <summary>Profiles present in more than one copy with differing
        /// content.</summary>
        public System.Collections.Generic.IReadOnlyList<ProfileStoreDivergentCopy>
            DivergentCopies { get; init; } = System.Array.Empty<ProfileStoreDivergentCopy>();

        /// <summary>Copies that could not be parsed as a profile store.</summary>
        public System.Collections.Generic.IReadOnlyList<ProfileStoreUnparseableCopy>
            UnparseableCopies { get; init; } = System.Array.Empty<ProfileStoreUnparseableCopy>();

        /// <summary>Legacy copies that could not be read.</summary>
        public System.Collections.Generic.IReadOnlyList<string> UnreadFiles { get; init; }
            = System.Array.Empty<string>();

        /// <summary>The directory the legacy copies were backed up to, when
        /// one was written.</summary>
        public string? BackupDirectory { get; init; }

        /// <summary>Why migration could not proceed.</summary>
        public string? FailureReason { get; init; }

        /// <summary>Where a resume journal that could not be parsed was
        /// moved to, if one existed.</summary>
        public string? SetAsideJournalPath { get; init; }

        /// <summary>A separate problem with the directory's resume
        /// journal.</summary>
        public string? JournalProblem { get; init; }
    }
}
