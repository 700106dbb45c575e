namespace PresenterWin;

public sealed record FirewallElevationResult(bool Success, bool Cancelled, string? Error = null);
