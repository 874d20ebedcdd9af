namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Límites del circuito comprobantes↔IA.
/// </summary>
internal static class ComprobantesIaLimites
{
    /// <summary>Ítems máximos por pre-carga del circuito comprobantes↔IA.</summary>
    public const int TopeCircuito = 500;
}

/// <summary>
/// Portal del cliente que pide los ítems: define a qué cuentas se limita
/// (<see cref="ComprobantesIa.Alcance"/>). IA consulta el contexto antes de llamar a las tools.
/// </summary>
public enum RolPortal
{
    /// <summary>
    /// Portal roles set which accounts the items are limited to. Reordering changes the underlying
    /// values of any that were persisted.
    /// </summary>
    Cliente,    // las cuentas de la cuenta principal y sus vinculadas
    Proveedor,  // las que le facturan a la principal
    Vendedor,   // las de los clientes que atiende
}
