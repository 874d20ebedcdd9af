namespace Comunes
{
    /// <summary>La respuesta de un pedido con su resultado y el mensaje que explica por qué.</summary>
    public record RespuestaConMensaje<T, M>(T Resultado, M Mensaje);
}
