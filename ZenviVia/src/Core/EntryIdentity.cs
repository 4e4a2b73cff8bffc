namespace ZenviVia.Core;

/// A filesystem entry's identity: <see cref="Volume"/> and <see cref="Index"/> identify the file on its
/// volume, and <see cref="ResolvedPath"/> is its resolved path spelling.
public readonly record struct EntryIdentity(ulong Volume, ulong Index, string ResolvedPath);
