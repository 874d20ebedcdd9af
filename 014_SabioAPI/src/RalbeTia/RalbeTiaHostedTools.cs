namespace SabioAPI.RalbeTia;

/// <summary>
/// Las tools que aloja el proveedor del modelo: la búsqueda web que agrega el cliente de Anthropic
/// y la lectura web que BusquedaDeCodigo reconoce en sus respuestas. Ninguna tool local de la
/// plataforma se le pasa al agente con esos nombres.
/// </summary>
public static class RalbeTiaHostedTools
{
    public static IReadOnlyList<string> BlocklistNames { get; } = ["web_search", "web_fetch"];
}
