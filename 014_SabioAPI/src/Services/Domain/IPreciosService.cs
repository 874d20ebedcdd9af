using Npgsql;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de cálculo de precios de artículos
    /// Implementa la lógica de CalculaPrecioArticulo.prg de Visual FoxPro
    /// </summary>
    public interface IPreciosService
    {
        /// <summary>
        /// Calcula el precio de un artículo según lista (VALU/NLIS), moneda y fecha
        /// Implementa la misma lógica que el procedimiento CalculaPrecioArticulo de VFP
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="codart">Código del artículo</param>
        /// <param name="valu">Valor 1=Lista, 2=Valoración, 3=Ambos</param>
        /// <param name="nlis">Número de lista (de VALU=1) o código de costeo (de VALU=2)</param>
        /// <param name="mone">Código de moneda (null = moneda del artículo)</param>
        /// <param name="fecVigencia">Fecha de vigencia para búsqueda (null = hoy)</param>
        /// <param name="preciosBase">Información base de precios (opcional, para optimización en cálculos masivos)</param>
        /// <returns>Precio calculado del artículo, redondeado a 5 decimales</returns>
        Task<decimal> CalcularPrecioArticuloAsync(
            SabioDbContext.SabioDbContext db,
            string codart,
            short valu,
            short? nlis,
            short? mone,
            DateTime? fecVigencia,
            Dictionary<string, DatosBasePrecio>? preciosBase = null);

        /// <summary>
        /// Obtiene los precios VIGENTES desde la vista v_preciolis en lote (BATCH) - matchea cSQL del VFP
        /// Busca el precio de lista vigente más reciente para cada artículo
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="codigosArticulos">Lista de códigos de artículo</param>
        /// <param name="numeroLista">Número de lista a consultar</param>
        /// <param name="fechaVigencia">Fecha para buscar precios vigentes</param>
        /// <returns>Diccionario con precio calculado por cada artículo</returns>
        /// <remarks>
        /// Solo retorna precios donde el artículo está habilitado (pre01_habil o pre02_habil = "S").
        /// La columna pre02 (IVA) NO tiene multiplicador en la lógica actual.
        /// </remarks>
        Task<Dictionary<string, decimal>> ObtenerPreciosListaVigentesAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigosArticulos,
            short numeroLista,
            DateTime fechaVigencia);

        /// <summary>
        /// Convierte un monto de una moneda a otra aplicando la tabla de conversión
        /// Si no encuentra conversión directa, intenta usar W$$ (moneda base) como intermediaria
        /// 
        /// BUGS DETECTADOS PERO NO CORREGIDOS (por compatibilidad con VFP):
        /// - BUG #1: VCAM = vcamori/vcamored (INVERTIDO) - Debería ser VCAM = vcamdes/vcamori
        /// - BUG #2: VCAM = VCAM/vcamored (DIVIDE) - Debería MULTIPLICAR directamente
        /// 
        /// Estos bugs pueden estar compensados en otros lados del código, por lo que se
        /// mantienen sin modificar para mantener consistencia con el sistema actual.
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="monto">Monto a convertir</param>
        /// <param name="monedaOrigen">Código de moneda origen</param>
        /// <param name="monedaDestino">Código de moneda destino</param>
        /// <param name="fecha">Fecha para buscar tipo de cambio (null = hoy)</param>
        /// <returns>Monto convertido</returns>
        Task<decimal> ConvertirMonedaAsync(SabioDbContext.SabioDbContext db, decimal monto, short monedaOrigen, short monedaDestino, DateTime? fecha = null);

        /// <summary>
        /// Obtiene información crítica de precios en lote
        /// Incluye: moneda, línea, subrubro, porcvalor, tasas (iibb, imp_in), fecha_act_cos, versión_actual, compra_empresa
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="codigosArticulos">Lista de códigos de artículo</param>
        /// <returns>Diccionario con información base de precios por cada artículo</returns>
        Task<Dictionary<string, DatosBasePrecio>> ObtenerDatosBasePreciosAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigosArticulos);

        /// <summary>
        /// Calcula los precios de múltiples artículos usando VALU, NLIS, MONE, FEC (matchea CalculaPrecioArticulo)
        /// Usa ObtenerPreciosListaVigentesAsync() para precios de lista, cálculo local para costos
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="codigosArticulos">Lista de códigos de artículo</param>
        /// <param name="valu">Valor 1=Lista, 2=Valoración, 3=Ambos</param>
        /// <param name="nlis">Número de lista (de VALU=1) o código de costeo (de VALU=2)</param>
        /// <param name="mone">Código de moneda (null = moneda del artículo)</param>
        /// <param name="fecVigencia">Fecha de vigencia (null = hoy)</param>
        /// <param name="preciosBase">Información base de precios (ya cargada)</param>
        /// <returns>Diccionario con precio calculado por cada artículo</returns>
        Task<Dictionary<string, decimal>> CalcularPreciosArticulosAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigosArticulos,
            short valu,
            short? nlis,
            short? mone,
            DateTime? fecVigencia,
            Dictionary<string, DatosBasePrecio> preciosBase);
        
        /// <summary>
        /// Calcula los descuentos normales para múltiples artículos
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="articulosInfo">Lista de tuplas (Codart, Rubro, Subrub, Marca, SinDto, Cantidad)</param>
        /// <param name="tipoDescuentoFiltro">Filtro de tipo de descuento (0=TODOS, 1=DESCUENTO, 2=RECARGO, 3=AMBOS)</param>
        /// <param name="nroCliente">Nro de cliente para obtener la categoría de descuento</param>
        /// <returns>Diccionario con resultado del descuento por cada artículo</returns>
        Task<Dictionary<string, ResultadoDescuento>> CalcularDescuentosArticulosAsync(
            SabioDbContext.SabioDbContext db,
            List<(string Codart, short Rubro, short Subrub, int Marca, short SinDto, decimal Cantidad)> articulosInfo,
            int nroCliente,
            short tipoDescuentoFiltro = 0);

        /// <summary>
        /// Calcula los descuentos por categoría para múltiples artículos
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="articulosInfo">Lista de tuplas (Codart, Rubro, Subrub, Marca, SinDto, Cantidad)</param>
        /// <param name="categoriaLista">Código de categoría de lista</param>
        /// <param name="tipoDescuentoFiltro">Filtro de tipo de descuento (0=TODOS, 1=DESCUENTO, 2=RECARGO, 3=AMBOS)</param>
        /// <returns>Diccionario con resultado del descuento por cada artículo</returns>
        Task<Dictionary<string, ResultadoDescuento>> CalcularDtoArticulosXCategoriaAsync(
            SabioDbContext.SabioDbContext db,
            List<(string Codart, short Rubro, short Subrub, int Marca, short SinDto, decimal Cantidad)> articulosInfo,
            short categoriaLista,
            short tipoDescuentoFiltro = 0);

        /// <summary>Precio de lista de cada unidad de los productos, con los descuentos de la cuenta.</summary>
        Task<List<PrecioUnidadArticulo>> GetPrecio(SabioDbContext.SabioDbContext db, List<Comunes.Models.Stock.Producto> productos, int nroCuenta);

        /// <summary>Precio de la lista número <paramref name="posicion"/> de cada producto (PCATALOGOFORZADO).</summary>
        Task<List<PrecioUnidadArticulo>> GetPrecioDirecto(string alias, List<Comunes.Models.Stock.Producto> productos, int posicion);
    }
}
