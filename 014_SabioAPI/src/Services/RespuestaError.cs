namespace SabioAPI.Services
{
    /// <summary>
    /// Cuerpo de una respuesta de error: el mensaje para el usuario, como "message" en el JSON
    /// (igual que las compuertas de ApiUseCaseAuthorization).
    /// </summary>
    public sealed class RespuestaError<T>
    {
        public RespuestaError(T message)
        {
            Message = message;
        }

        public T Message { get; }
    }
}
