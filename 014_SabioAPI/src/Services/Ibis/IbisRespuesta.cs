namespace SabioAPI.Services.Ibis
{
    /// <summary>
    /// Lo que un servicio Ibis devuelve al controlador: el status HTTP
    /// y el cuerpo que se debe devolver con él.
    /// </summary>
    public sealed record IbisRespuesta(int Estado, object? Cuerpo)
    {
        /// <summary>
        /// Resultado bueno: el cuerpo se devuelve tal cual, con status 200
        /// salvo que se indique otro.
        /// </summary>
        public static IbisRespuesta Bien(object? cuerpo = null, int estado = 200)
        {
            // Neither estado nor cuerpo is checked; a null cuerpo or a non-2xx estado passes
            // through unchanged.
            return new IbisRespuesta(estado, cuerpo);
        }

        /// <summary>Lo que Ibis manda cuando falla llamada a la funcion.</summary>
        public static IbisRespuesta Falla(int estado, string mensaje, string? campo = null)
        {
            // The failure body is always an IbisFallaDTO, so callers get one error shape; campo
            // stays null when no single field is at fault.
            return new IbisRespuesta(estado, new QuataTia.DTOs.Ibis.IbisFallaDTO
            {
                Mensaje = mensaje,
                Campo = campo
            });
        }
    }
}
