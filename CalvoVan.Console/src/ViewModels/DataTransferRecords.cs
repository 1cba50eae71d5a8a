/*
 * Defines immutable sealed positional records that hold policy, command, audit, backup,
 * delivery-count and STUN/TURN server values for the console view models. Because they are
 * records, two instances compare equal by value.
 */
using System;

namespace CalvoVan.Console.ViewModels;

public sealed record ConsolePolicy(Guid PolicyId, string Name, long Version, string Action, string Target, string Status);
/// <summary>
/// The converter makes System.Text.Json read and write State as the CommandState member name rather
/// than its number.
/// </summary>
public sealed record ConsoleCommand(Guid CommandId, string Name, string Target, [property: System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<CalvoVan.Core.Enums.CommandState>))] CalvoVan.Core.Enums.CommandState State, string Result);
public sealed record ConsoleAuditEntry(DateTimeOffset TimestampUtc, string Action, string Actor, string Details);
public sealed record ConsoleBackupInfo(string FileName, string Path, long SizeBytes, DateTimeOffset CreatedAtUtc);
public sealed record ConsoleDeliveryStats(int Pending, int Delivered, int Failed);
public sealed record ConsoleStunTurn(Guid Id, string Uri, string Transport, string Username, string SecretRef, int Priority, string Scope, bool Enabled);
