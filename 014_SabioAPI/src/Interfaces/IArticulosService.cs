using Comunes.Models.Stock.StockDtos;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Catalogo;
using QuataTia.DTOs.Stock.ConsultaElementos;

namespace SabioAPI.Interfaces
{
    /// <summary>
    /// Catalogue, images, item maintenance grid, stock queries and public B2B catalogue share this
    /// contract.
    /// </summary>
    public interface IArticulosService
    {
        /// <summary>
        /// Every argument is optional. With no arguments the call uses no filters, page 0, 100
        /// records per page and account 0, excludes pack codes and has no label. A caller that
        /// pages must pass the same nRegistros on every call, otherwise page boundaries shift. For
        /// example, page 2 at 100 records starts after 200 items, but at 50 records it starts after
        /// 100 items.
        /// </summary>
        Task<ProductoResponseDTO> ObtenerCatalogoAsync(
            FiltroArticulosModel filtros = null,
            int nroPagina = 0,
            int nRegistros = 100,
            int nroCuenta = 0,
            bool incluirCodigosPack = false,
            string? etiqueta = null);

        /// <summary>
        /// Busca un artículo por código en <c>InterlavCarritoT</c> usando
        /// <see cref="DataService.GetIndexOfCodigoBarraAsync(string, bool)"/>.
        /// Cuando <paramref name="incluirCodigosPack"/> es falso, solo se consideran hijos cuyo
        /// <c>ART_PACK_HIJOS.CODART = CODBARRA</c> está marcado como adicional en <c>NroOrden &lt;= 0</c>.
        /// </summary>
        Task<ArticuloCatalogoMatchDTO?> BuscarArticuloCatalogoPorCodigoAsync(
            string codigo,
            bool incluirCodigosPack = false);

        /// <summary>
        /// Imágenes asociadas a un artículo por código (ART_IMAGEN). Cada elemento incluye <c>tamanio</c> en bytes.
        /// </summary>
        Task<List<ImagenArticuloDTO>> ObtenerImagenesPorCodArtAsync(string codart);

        /// <summary>
        /// Catálogo público (home/listados anónimos). Solo incluye artículos con <c>ART_INTERLAV.PUBLICO_INTERNET = 1</c>.
        /// </summary>
        Task<List<ImagenArticuloDTO>> ObtenerImagenesCatalogoPublicoAsync(string alias, string codart);

        /// <summary>
        /// Bytes de una imagen sin autenticación, con las mismas reglas de visibilidad pública.
        /// </summary>
        Task<(byte[] ImageBytes, long Size)> LoadObtenerImagenConTamanioAsync(string alias, int nroImagen);

        /// <summary>
        /// Catálogo paginado del ABM de artículos con filtros compuestos, contadores por sección
        /// del <c>SCard.NavCard</c> (Artículos/Revisados/Por editar/Equivalencias) y catálogos de
        /// combos para sidebar (rubros, marcas, IVAs, depósitos, pasillos, etc.).
        /// </summary>
        Task<ObtenerArticulosABMResponseDTO> ObtenerArticulosABMAsync(ArticulosABMFiltrosDTO filtros);

        /// <summary>
        /// Materializa todos los artículos que cumplen los filtros (sin paginado) para enrollar a la
        /// plantilla Reporte de fastPURL. La proyección expone solo los campos que el formato de
        /// impresión consume y se ordena según la bandera <c>IncluirOrdenadoPorCodigo</c>
        /// (numérico antes que alfabético cuando está activa).
        /// </summary>
        Task<List<ArticuloABMListadoItemDTO>> ObtenerArticulosABMParaImprimirAsync(
            ArticulosABMFiltrosDTO filtros,
            int maxFilas = 5000);

        /// <summary>
        /// Consulta Elemento de la solapa Stock (<c>Frontend/Data/Repositories/StockRepository.ConsultarElementosAsync</c>).
        /// Devuelve registros paginados, totales y resúmenes (stock/valor por depósito y artículo).
        /// </summary>
        Task<ConsultaElementosResponseDTO> ConsultarStockElementosAsync(ConsultaElementosFiltrosDTO filtros);

        /// <summary>
        /// Variante de <see cref="ConsultarStockElementosAsync"/> que devuelve hasta 10.000 registros sin paginar
        /// para alimentar la exportación a Excel del front (<c>useExportarGrilla</c>).
        /// </summary>
        Task<ConsultaElementosResponseDTO> ConsultarStockElementosParaExportarAsync(ConsultaElementosFiltrosDTO filtros);

        /// <summary>
        /// Exporta la consulta de elementos de stock a PDF usando la plantilla FastReport instalada
        /// (<c>EncPhpReport4/consultaElementos4.frx</c> → fallback <c>consultaElementos.frx</c>).
        /// </summary>
        Task<byte[]> ExportarConsultaElementosPdfAsync(ConsultaElementosExportRequestDTO request);

        /// <summary>
        /// Ficha detallada del artículo: cabecera + campos paralelos (silos) + parámetros / balanzas /
        /// packs fraccionados? / composición (hijos COMPOSARIT) / sustitutos (EQUIVART) / códigos de
        /// barra / códigos especiales / códigos por cuenta / códigos alternativos / códigos alfa /
        /// códigos por marca / códigos de proveedor. Reusa
        /// <c>DataBase.ESP_OBTENER_CAMPOS_PARALELOS</c> (infraestructura legacy compartida).
        /// </summary>
        Task<ArticuloABMDetalleDTO?> ObtenerDetalleArticuloABMAsync(string codart);

        /// <summary>
        /// Precios del artículo en todas las listas de precios (<c>PrecioArt</c> + <c>ListaPreT</c>);
        /// las que no tienen fila en <c>PrecioArt</c> devuelven <c>tienePrecio = false</c>.
        /// </summary>
        Task<ArticuloABMListasDTO?> ObtenerListasArticuloABMAsync(string codart);

        /// <summary>
        /// Componentes del pack definidos en <c>COMPOSARIT</c> (<c>ART_PACK_HIJOS</c>): cabecera +
        /// items (CODART_HIJO, NRO_ORDEN, CANTIDAD, PRECIO_PREFERENCIAL). Si el artículo no es
        /// pack-madre retorna su cabecera con la lista vacía.
        /// </summary>
        Task<ArticuloABMComposicionDTO?> ObtenerComposicionArticuloABMAsync(string codart);

        /// <summary>
        /// Listado paginado del catálogo B2B. Reusa <see cref="DataService.GetInfoCatalogoAsync"/>
        /// (mismo query y mapeos que el catálogo general pero orientado a compradores de Internet,
        /// filtra arts inhabilitados del interlav) y aplica un post-filtro opcional por atributo de
        /// maestra v5 (<c>ATR_art_getAtribArray</c>) cuando <paramref name="marcaNumero"/> no es nulo.
        /// </summary>
        Task<(List<ArticuloPublicoDTO> Articulos, int TotalRegistros)> ObtenerCatalogoPublicoAsync(
            string alias,
            List<string> codarts,
            int page,
            int pageSize,
            string? queryFallback = null,
            int? marcaNumero = null);

        /// <summary>
        /// Productos destacados (PEDIDOS_FUNCIONES_CODIGOS.VENTA_WEB_DESTACADO_IDFUNCION = 1) para
        /// alimentar el carrousel del home y los destacados del ficha del producto. Reusa
        /// <c>FnInterlav_getPedidosFunciones</c> para resolver los codarts y luego aplica el mismo
        /// pipeline editorial que el listado general (folleto + paralelos + listas + atributos via
        /// <c>DataService.AplicarDatosEditorialesAArticulosAsync</c>).
        /// </summary>
        Task<List<ArticuloPublicoDTO>> ObtenerDestacadosPublicosAsync(string alias, int limite = 100);
    }
}
