namespace BellaLor.Core.Extraction;

/// <summary>One file of a driver archive: its path and its CRC-32.</summary>
public readonly record struct ArchiveEntry(string Path, uint Crc32);
