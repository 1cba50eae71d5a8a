namespace CalvoVan.Agent.Enforcement;

/// <summary>
/// What happened to one flow, recorded and reported. <see cref="Allowed"/>
/// covers flows the policy admitted; the others are enforcement outcomes.
/// </summary>
public enum EnforcementAction
{
    Allowed,
    Blocked,
    Alerted,
    Terminated,
}
