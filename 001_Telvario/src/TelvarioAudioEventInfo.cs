/*
 * Immutable record of an audio change and its origin, where role, direction and device may be
 * null.
 */
namespace Telvario;

public sealed record class TelvarioAudioEventInfo(TelvarioAudioChange Change, TelvarioAudioOrigin Origin, TelvarioAudioRole? Role, TelvarioAudioDirection? Direction, uint? Device);
