/*
 * Immutable download progress snapshot with bytes done and total, rate, timestamps, file name and
 * phase.
 */
using System;

namespace LorroVel;

public sealed record DownloadVerification(long BytesDone, long TotalBytes, double BytesPerSecond, DateTimeOffset StartedUtc, DateTimeOffset UpdatedUtc, string? FileName = null, string? Phase = "file");
