namespace QuataTia.DTOs.DTOModels
{
    /// <summary>
    /// Body of an endpoint's refusal or failure: a single message (the endpoints pass the text
    /// they answer with, e.g. "No se pudo guardar el canal.").
    /// </summary>
    public class MensajeRespuestaGenericoDTO<T>
    {
        public MensajeRespuestaGenericoDTO(T mensaje)
        {
            Mensaje = mensaje;
        }

        public T Mensaje { get; set; }
    }
}
