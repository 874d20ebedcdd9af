/*
 * One audit-row record: only Obsolmedorn is required, and the other four default to null.
 */
namespace SabioAPI.Interfaces;

public sealed record LogAuditoriaFila(string Obsolmedorn, int? Pknume = null, string? Pktext = null, string? Winnet = null, string? Winuse = null);
