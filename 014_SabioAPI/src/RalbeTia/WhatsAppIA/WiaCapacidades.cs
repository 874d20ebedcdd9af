namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>
/// Constantes de capacidad del <c>agent.whatsapp-ia</c>. Van a <c>Program.cs</c> para
/// inscribir las tools opt-in: sin <see cref="Linea"/> en el manifiesto no hay catálogo,
/// el asistente no arranca y sólo queda el eco.
/// </summary>
public static class WiaCapacidades
{
    /// <summary>Capacidad obligatoria — cadena pública vendida.</summary>
    public const string Linea = "agent.whatsapp-ia";
}
