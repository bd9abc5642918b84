/*
 * Immutable records for a frame's pixels and size, a named memory range, and an address-value hit.
 */
namespace TorriVex.Core;

public sealed record VideoFrame(int[] Pixels, int Width, int Height, long Sequence);
public sealed record MemoryRegion(uint Start, int Length, string Name);
public sealed record MemoryHit(uint Address, uint Value);
