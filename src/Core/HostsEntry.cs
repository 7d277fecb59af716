namespace FentaNor.Core;

/// <summary>
/// Uma linha do arquivo <c>hosts</c>: um IP e o nome por que esse IP responde.
/// </summary>
public record HostsEntry(string Ip, string Host);
