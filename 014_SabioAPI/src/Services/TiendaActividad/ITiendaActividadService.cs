using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.TiendaActividad;

namespace SabioAPI.Services.TiendaActividad
{
    /// <summary>
    /// Lectura de la actividad de la tienda y del estado de los avisos. Lo que la anota en la
    /// tienda va en <see cref="ITiendaActividadRegistro"/>.
    /// </summary>
    public interface ITiendaActividadService
    {
        /// <summary>
        /// Resumen del período, con lo que trajo el anterior de igual largo para poner los cambios a
        /// la par. Con <paramref name="filtros"/> se limita a lo que menciona al filtro en su dato.
        /// </summary>
        Task<TiendaResumenDTO> ResumenAsync(DateTime? desde, DateTime? hasta,
            TiendaFiltrosDTO? filtros = null, CancellationToken ct = default);

        /// <summary>
        /// Gente conectada ahora, las visitas de las últimas horas y los eventos más recientes. Todo
        /// de una misma lectura, para que la página no arme tres esperas.
        /// </summary>
        Task<TiendaVivoDTO> VivoAsync(CancellationToken ct = default);

        /// <summary>Composición del período, gente nueva, vuelve y recupera.</summary>
        Task<TiendaClientesDTO> ClientesAsync(DateTime? desde, DateTime? hasta,
            TiendaFiltrosDTO? filtros = null, CancellationToken ct = default);

        /// <summary>La ficha de un cliente: quién es, su recorrido y qué compró en el período.</summary>
        Task<TiendaClienteFichaDTO> ClienteAsync(int cuenta, DateTime? desde, DateTime? hasta,
            CancellationToken ct = default);

        /// <summary>Una visita entera, página por página.</summary>
        Task<TiendaVisitaDetalleDTO> VisitaAsync(int numero, CancellationToken ct = default);

        /// <summary>Los artículos más mirados y vendidos del período.</summary>
        Task<TiendaArticulosDTO> ArticulosAsync(DateTime? desde, DateTime? hasta,
            TiendaFiltrosDTO? filtros = null, CancellationToken ct = default);

        /// <summary>Las búsquedas hechas en la tienda, las que dieron resultado para convertir y las otras.</summary>
        Task<TiendaBusquedasDTO> BusquedasAsync(DateTime? desde, DateTime? hasta,
            TiendaFiltrosDTO? filtros = null, CancellationToken ct = default);

        /// <summary>
        /// Los carritos armados, mandados o abandonados del período, más los de gente que ya hay en
        /// el ERP sin pedido detrás, para cobrarles lo que los dejó.
        /// </summary>
        Task<TiendaCarritosDTO> CarritosAsync(DateTime? desde, DateTime? hasta,
            TiendaFiltrosDTO? filtros = null, CancellationToken ct = default);

        /// <summary>
        /// Lo que pide el cliente del recordatorio de carrito mientras esté abierto. El aviso que lo
        /// llama no tiene otra forma de saber qué líneas siguen sin decidir de las que ya pasaron.
        /// </summary>
        Task<TiendaCarritoDetalleDTO> CarritoAsync(int cuenta, CancellationToken ct = default);

        /// <summary>
        /// El importe de lo que cada cliente todavía tiene en el carrito, para leerlo de un vistazo
        /// sin abrir uno por uno. El aviso lo muestra al costado de la caja ahora que el valor sale
        /// de la cuenta y no del número del carrito.
        /// </summary>
        Task<TiendaCarritosImportesDTO> ImportesAsync(List<int> cuentas, CancellationToken ct = default);

        /// <summary>
        /// Avisa esos artículos al cliente con el medio que elija, una sola vez. El plazo empieza
        /// a correr recién cuando el aviso sale, para que la espera sea de él y no del día en que
        /// cargaron.
        /// </summary>
        Task<ResponseModelDTO> RecordatorioAsync(int cuenta, TiendaRecordatorioRequestDTO pedido,
            CancellationToken ct = default);

        /// <summary>Las ventas del período agrupadas por vendedor, ordenadas por importe.</summary>
        Task<TiendaVendedoresDTO> VendedoresAsync(DateTime? desde, DateTime? hasta,
            TiendaFiltrosDTO? filtros = null, CancellationToken ct = default);

        /// <summary>Detalle de un vendedor: sus pedidos y sus alertas, dentro del mismo período.</summary>
        Task<TiendaVendedorDetalleDTO> VendedorAsync(short vendedor, DateTime? desde, DateTime? hasta,
            CancellationToken ct = default);

        /// <summary>
        /// Lo que se anotó, ya armado para leerlo: navegación, clics, altas y bajas del carrito,
        /// inicios de sesión y los vencimientos enteros que sumaron las visitas. Lo sensible sale
        /// filtrado, incluso en lo agregado.
        /// </summary>
        Task<TiendaRegistroDTO> RegistroAsync(DateTime? desde, DateTime? hasta, string? tipo, int? cuenta,
            int? visita, string? texto, int pagina, int tamanio, TiendaFiltrosDTO? filtros = null,
            CancellationToken ct = default);

        /// <summary>
        /// Los ajustes de enlace que se piden por HTTP, leídos del registro centralizado con los
        /// valores por defecto donde no haya nada cargado.
        /// </summary>
        Task<TiendaAjustesDTO> AjustesAsync(CancellationToken ct = default);

        /// <summary>Guarda los ajustes y devuelve lo que quedó andando.</summary>
        Task<TiendaAjustesDTO> GrabarAjustesAsync(TiendaAjustesDTO ajustes, CancellationToken ct = default);

        /// <summary>
        /// Lo que se elige en los cuadros del panel: las empresas a las que se sigue el envío y las
        /// opciones del envío cuando el link no manda ninguna.
        /// </summary>
        Task<TiendaOpcionesDTO> OpcionesAsync(CancellationToken ct = default);
    }
}
