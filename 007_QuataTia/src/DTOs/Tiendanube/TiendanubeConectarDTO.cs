using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Respuesta de arrancar la conexión con la cuenta de Tiendanube.
    /// </summary>
    public class TiendanubeConectarDTO : ResponseModelDTO
    {
        /// <summary>
        /// Url is where the user goes to authorize; null when it could not be built.
        /// </summary>
        public string? Url { get; set; }
    }
}
