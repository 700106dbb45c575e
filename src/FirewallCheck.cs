namespace PresenterWin;

public sealed record FirewallCheck(FirewallState State, string? Detail = null);
