namespace EvdeVex.Core.Legacy;

/// <summary>One sign of an older Genesis install: what was found, and where.</summary>
public sealed record LegacyInstallSignal(string Description, string Location);
