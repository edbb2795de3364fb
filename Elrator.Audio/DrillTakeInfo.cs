/*
 * Describes one saved practice recording by its file path, file name, creation time and size in
 * bytes.
 */
using System;

namespace Elrator.Audio
{
    public sealed record DrillTakeInfo(string FilePath, string FileName, DateTime CreatedAt, long SizeBytes);
}
