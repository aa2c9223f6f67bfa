using System;

namespace LorroVel;

/// <summary>One selectable backup entry: id, source device, timestamp and file count.</summary>
public sealed record ProgressChoice(string Id, string Device, DateTimeOffset When, int Files);
