/*
 * Address, byte width and value that Emulator rewrites before each frame.
 */
namespace TorriVex.Core;

public sealed record FrozenValue(uint Address, int Width, uint Value);
