namespace PresenterWin;

public enum FirewallState { Ready, RulesMissing, PublicNetwork, ManagedNetwork, Unavailable }
