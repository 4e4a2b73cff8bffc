/*
 * Records for folders set aside and for a choice to move one: a folder carries its name, path,
 * creation time, check flags and the parts it lacks, and a move choice carries strings, flags and
 * three entry counts.
 */
using System;
using System.Collections.Generic;

namespace ZenviVia.Services;

public sealed record SetAsideFolder(
    string   Name,
    string   FullPath,
    DateTime CreatedUtc,
    bool     HoldsEncryptionInformation,
    bool     EncryptedWithoutInformation = false,
    bool     CouldNotCheck  = false, // its parts could not be verified
    bool     AsItIs         = false,
    bool     MayBePartial   = false)
{
    public IReadOnlyList<string> PartsNotHere { get; init; } = Array.Empty<string>();
}

public sealed record SetAsideMoveChoice(
    string Key,
    bool Reopen,
    string Stash,
    string Source,
    bool Restoring,
    int StashEntries,
    int SourceEntries,
    int DataFolderEntries);
