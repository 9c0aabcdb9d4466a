/*
 * Immutable, value-compared record pairing a SIP code and a Q.850 code with a text.
 */
namespace Telvario;

public sealed record class TelvarioEndCause(uint Sip, uint Q850, string Text);
