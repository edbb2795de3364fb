/*
 * Immutable positional records report the outcome of each cloud AI call, pairing an Ok flag and
 * Error text with that call's payload.
 */
using System.Collections.Generic;

namespace Elrator.Core.AI;

public sealed record AiBalanceResult(bool Ok, int Credits, string ExpiresAt, bool CloudConfigured, string? Error = null);

public sealed record AiRedeemResult(bool Ok, int AddedCredits, string TierName, int NewCredits, string ExpiresAt, string? Error = null);

/// <summary>
/// AudioBytes is declared nullable, so a result can carry no audio.
/// </summary>
public sealed record AiTtsResult(bool Ok, byte[]? AudioBytes, string FileExt, string SpokenText, int NewCredits, string? Error = null);

public sealed record AiQuizGenResult(bool Ok, Models.QuizPackage? Package, int NewCredits, string? Error = null);

public sealed record AiDirectTestResult(bool Ok, List<string> Models, string? Error = null);
