using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Código que se recibe al arrancar la conexión.
    /// </summary>
    public class TiendanubeConfirmarRequestDTO
    {
        /// <summary>
        /// Codigo is the authorization code received after connecting, sent back to confirm; null
        /// gets nothing confirmed.
        /// </summary>
        public string? Codigo { get; set; }
    }

    /// <summary>
    /// Si quedó conectada y, en caso de rebote, por qué.
    /// </summary>
    public class TiendanubeConexionConfirmadaDTO : ResponseModelDTO
    {
        /// <summary>
        /// Mensaje holds the rejection reason when the connection was bounced.
        /// </summary>
        public string? Mensaje { get; set; }
    }
}
