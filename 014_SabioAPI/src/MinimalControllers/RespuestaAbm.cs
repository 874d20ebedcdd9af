namespace SabioAPI.MinimalControllers
{
    /// <summary>
    /// Body of the ABM endpoints' answers: whether the operation went through and the message
    /// that tells it (e.g. (true, "Registro creado exitosamente") or (false, the refusal)).
    /// </summary>
    public class RespuestaAbm<TExito, TMensaje>
    {
        public RespuestaAbm(TExito success, TMensaje mensaje)
        {
            Success = success;
            Mensaje = mensaje;
        }

        public TExito Success { get; set; }
        public TMensaje Mensaje { get; set; }
    }
}
