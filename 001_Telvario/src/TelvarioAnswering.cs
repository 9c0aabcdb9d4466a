/*
 * Immutable, value-compared record of answer modes with their required flags, an optional
 * millisecond delay, a ring source and alert text.
 */
namespace Telvario;

public sealed record class TelvarioAnswering(TelvarioAnswerMode AnswerMode, bool AnswerModeRequired, TelvarioAnswerMode PrivAnswerMode, bool PrivAnswerModeRequired, ulong? AnswerAfterMs, TelvarioRingSource RingSource, string AlertInfo);
