/*
 * Holds plain security records: an audit entry for one action by an actor on a subject, and a
 * principal pairing a subject with its roles and directly granted permissions.
 */
using System;
using System.Collections.Generic;
using CalvoVan.Core.Enums;

namespace CalvoVan.Security.Authorization;

public sealed record AuditEvent
{
    public required Guid EventId { get; init; }
    public required DateTimeOffset TimestampUtc { get; init; }
    public required AuditAction Action { get; init; }
    public required string Subject { get; init; }
    public required string Actor { get; init; }
    public string? Target { get; init; }
    public string? RequestId { get; init; }
    public string? Details { get; init; }
    /// <summary>
    /// Stays false unless the creator sets it explicitly.
    /// </summary>
    public bool Succeeded { get; init; }
}

public sealed record SecurityPrincipal(string Subject, IReadOnlySet<SecurityRole> Roles, IReadOnlySet<SecurityPermission> DirectPermissions);
