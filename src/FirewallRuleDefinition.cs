namespace PresenterWin;

public sealed record FirewallRuleDefinition(string Name, string Description, int Protocol, int LocalPort);
