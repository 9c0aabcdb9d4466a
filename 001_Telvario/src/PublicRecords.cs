/*
 * Immutable records for results: a DNS lookup answer paired with its record strings, and one
 * conference member's talking, mute and gain state.
 */
using System;
using System.Collections.Generic;

namespace Telvario;

public sealed record TelvarioLookup(TelvarioDnsAnswer Answer, IReadOnlyList<string> Records)
{
	/// <summary>
	/// Shared empty results: Nothing and Failed differ only in their Answer, and both carry an
	/// empty record list.
	/// </summary>
	public static TelvarioLookup Nothing { get; } = new(TelvarioDnsAnswer.Nothing, Array.Empty<string>());
	public static TelvarioLookup Failed { get; } = new(TelvarioDnsAnswer.Failed, Array.Empty<string>());
};

public sealed record TelvarioConferenceMember(ulong Member, bool Talking, bool MutedInput, bool MutedOutput, uint GainInput, uint GainOutput);
