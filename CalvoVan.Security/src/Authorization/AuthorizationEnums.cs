namespace CalvoVan.Security.Authorization;

/// <summary>All audit a human can be asked about, under one roof. Enumerable rather than free-form strings:
/// a GUI can show a human each action's name, and a typo cannot become a second kind of row.</summary>
public enum AuditAction
{
    // Authentication
    Login,
    Logout,
    PolicyPreview, PolicyChange, PolicyRollback,
    RemoteDiagnostic, RemoteCapture,
    // Data portability
    DataExport,
    AgentEnrollment, AgentRevoke,
    RoleChange, RetentionChange, InfrastructureChange,
    Update
}

public enum SecurityPermission
{
    ViewNodes,
    ViewDestinations,
    ViewProcessDetails,
    ViewIncidents,
    RunDiagnostics,
    RemoteCapture,
    ChangePolicy,
    SimulatePolicy,
    RollbackPolicy,
    ExportData,
    ChangeRetention,
    ManageInfrastructure,
    ManageAdministrators,
    ViewAudit
}
