namespace SabioAPI.Services.CRM;

/// <summary>
/// Catálogos que el resumen de tickets busca de una vez para todo el lote (estados y cuentas),
/// en vez de una consulta por ticket. Se llenan en <see cref="CrmTicketResumenQueryHelper"/>.
/// </summary>
public class CrmRelacionesBatchLookups
{
    public Dictionary<int, string> Estados { get; } = new();

    public Dictionary<int, (string? Nombre, string? Telefono)> Cuentas { get; } = new();
}
