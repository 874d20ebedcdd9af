using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Connection to Tiendanube through the OAuth approval flow, plus the integration's own
    /// activity log.
    /// </summary>
    public interface ITiendanubeService
    {
        /// <summary>
        /// Pregunta a Tiendanube si la tienda está conectada y, aparte, el plazo en el que se
        /// puede pedir el código de la próxima vez.
        /// </summary>
        /// <param name="urlApi">La URL de la API de este sitio, adonde vuelve el código.</param>
        Task<TiendanubeEstadoDTO> EstadoAsync(string urlApi, CancellationToken ct = default);

        /// <summary>
        /// Devuelve la dirección a la que se manda al dueño de la tienda para que apruebe la
        /// conexión. Es el primer paso y también el que vuelve a pedir el código.
        /// </summary>
        TiendanubeConectarDTO Conectar(string urlApi, string volver);

        /// <summary>
        /// Recibe la vuelta de Tiendanube tras la aprobación. Se cambia el código por el token
        /// y se guarda la conexión.
        /// </summary>
        Task<TiendanubeVuelta> VolverAsync(string code, string state, string error, string urlApi,
            CancellationToken ct = default);

        /// <summary>
        /// Se ofrece en la hoja de Tiendanube, que avisa si la cuenta conectada es la que él
        /// tiene. No cambia nada de la conexión. Si aun no hay nada conectado devuelve solo
        /// la dirección de conexión, sin llamar a Tiendanube.
        /// </summary>
        Task<TiendanubeConexionConfirmadaDTO> ConfirmarConexionAsync(string codigo, string urlApi,
            CancellationToken ct = default);

        /// <summary>
        /// Corta las llamadas del panel. Usa el interno para desautorizar la conexión del lado de
        /// Tiendanube y entonces también se cae lo que esté suscrito desde su app.
        /// </summary>
        Task<ResponseModelDTO> DesconectarAsync(CancellationToken ct = default);

        /// <summary>
        /// Trae si llego algo para avisar y, lo que se haya ido acumulando, los pedidos que se
        /// cobraron y los envios que se despacharon. Un aviso pide que el pedido quede rervisado.
        /// </summary>
        Task<TiendanubeConexionConfirmadaDTO> RevisarAvisosAsync(string urlApi, CancellationToken ct = default);

        /// <summary>
        /// Lo que se hizo por la integración, día por día. Sin día va el de hoy por la hora de
        /// Buenos Aires. Es nuestro registro, sin llamar a Tiendanube. Cada línea dice qué pasó,
        /// qué se tocó y si salió bien; lo de productos (imágenes, precios, formatos...) viene
        /// agrupado.
        /// </summary>
        TiendanubeActividadListaDTO Actividad(DateTime? dia);
    }
}
