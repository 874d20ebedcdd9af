namespace Comunes
{
    /// <summary>La respuesta de un pedido que sólo devuelve su resultado (por ejemplo, si se hizo).</summary>
    public record Respuesta<T>(T Resultado);
}
