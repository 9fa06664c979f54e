/*
 * Produces a repeatable pseudo-random sequence from one 64-bit seed, advancing the state before
 * mixing it on each call.
 */
using System;
using BaseLibrary.Collections;
using BaseLibrary.Math;
using System.Numerics;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>Deterministic 64-bit SplitMix generator.</summary>
internal struct DefectRandom
{
    private ulong state;
    public DefectRandom(ulong seed) { state = seed; }
    public ulong NextULong()
    {
        state += 0x9E3779B97F4A7C15UL;
        ulong z = state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
    /// <summary>
    /// Throws for n below 1; otherwise reduces the 64-bit output modulo n, so n = 1 always yields
    /// 0.
    /// </summary>
    public int NextInt(int n) { ArgumentOutOfRangeException.ThrowIfLessThan(n, 1); return (int)(NextULong() % (ulong)n); }
}
