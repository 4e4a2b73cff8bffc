/*
 * Immutable record pairing a line with its assumption line and delta flag.
 */
namespace ZenviVia.Core;

public sealed record FutureEchoModel(string Line, string AssumptionLine, bool IsDelta);
