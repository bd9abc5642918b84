/*
 * Narrows down candidate addresses over repeated scans of the emulator's regions. Each call reads
 * every region and keeps the addresses whose value passes the comparison. That set replaces the
 * stored one for the next call.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace TorriVex.Core;

public sealed class MemorySearch
{
    private Dictionary<uint, uint> previous = new();
    public int Count => previous.Count;
    public MemoryHit[] Search(Emulator emulator, int width, string comparison, uint target, bool fresh)
    {
        var current = new Dictionary<uint, uint>();
        foreach (var region in emulator.Regions)
        {
            var bytes = emulator.ReadRegion(region);
            // Steps by width from each region's start, so width 2 tests only even offsets; widths
            // other than 1 and 2 read four bytes.
            for (var offset = 0; offset + width <= bytes.Length; offset += width)
            {
                var address = region.Start + (uint)offset;
                var value = width switch
                {
                    1 => bytes[offset],
                    2 => BitConverter.ToUInt16(bytes, offset),
                    _ => BitConverter.ToUInt32(bytes, offset)
                };
                // A non-fresh pass tests only survivors of the last pass; an address missing from
                // the last results compares against 0.
                if (!fresh && !previous.ContainsKey(address)) continue;
                var old = previous.GetValueOrDefault(address);
                var passes = comparison switch
                {
                    "Cambió" => value != old,
                    "No cambió" => value == old,
                    "Aumentó" => value > old,
                    "Disminuyó" => value < old,
                    _ => value == target
                };
                if (passes) current[address] = value;
            }
        }
        previous = current;
        // All survivors are kept for the next pass, but only the first 500 are returned.
        return current.Take(500).Select(p => new MemoryHit(p.Key, p.Value)).ToArray();
    }
}
