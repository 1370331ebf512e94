namespace Lorsalin.Common.InstanceLayout;

/// <summary>One deployed category: its name, its version and its folder relative to the install dir.</summary>
public sealed record PoolPlacement(string Category, string Version, string Path);
