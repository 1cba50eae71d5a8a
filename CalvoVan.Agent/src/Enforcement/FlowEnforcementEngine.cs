using CalvoVan.Agent.Policy;

namespace CalvoVan.Agent.Enforcement;

/// <summary>Enforces the active policy on this computer's flows.</summary>
public sealed class FlowEnforcementEngine
{
    private readonly PolicyApplicationService _policy;
    private readonly ILogger<FlowEnforcementEngine> _logger;

    /// <summary>Creates the engine over the policy it enforces.</summary>
    public FlowEnforcementEngine(PolicyApplicationService policy, ILogger<FlowEnforcementEngine> logger)
    {
        _policy = policy;
        _logger = logger;
    }
}
