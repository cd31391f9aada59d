/*
 * Result of ConfigUpdater.TryUpdateSwsIniAsync: whether sws.ini changed and whether a restart is
 * needed, plus the number of changed keys and one reason string per changed key.
 */
using System;
using System.Collections.Generic;

namespace Secure_Web_Solo_26._01.Helpers
{
    public enum UpdateResult
    {
        NoUpdate = 0,
        UpdatedLive = 1,
        UpdatedRestartNeeded = 2
    }

    public sealed class UpdateOutcome
    {
        public UpdateResult Result { get; init; } = UpdateResult.NoUpdate;
        public int ChangedKeys { get; init; } = 0;

        public IReadOnlyList<string> RestartReasons { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> LiveReasons { get; init; } = Array.Empty<string>();
    }
}
