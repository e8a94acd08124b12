/*
 * Declares an immutable record of nine integers with value equality.
 */
namespace Crosscurrent.Extract.Music;

public sealed record Zone(int T, int Sw, int Wa, int Note, int A, int D, int S, int R, int Pan);
