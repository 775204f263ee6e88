/*
 * Immutable records carry commands from the tool to the worker, events from the worker back to the
 * tool, and the start, move and chat details those messages hold.
 */
using System.Text.Json;

/// <summary>
/// Payload is left as raw JSON, unlike WorkerEvent, whose payload can be any object.
/// </summary>
internal sealed record WorkerCommand(string Type, JsonElement Payload);
internal sealed record WorkerEvent(string Type, object Payload);
internal sealed record StartRequest(string AccountId,string GatewayHost,int GatewayPort,byte Locale,string ClientVersionSource,int? ManualClientVersion,string MediaPk2Path,string ServerName,string Username,string Password,string SecondaryPassword,string CharacterName,int DebugLevel);
internal sealed record MoveRequest(ushort RegionId,short X,short Y,short Z);
internal sealed record ChatRequest(string Type,string Message,string Receiver);
