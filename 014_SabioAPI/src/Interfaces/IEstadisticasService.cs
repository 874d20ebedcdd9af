using QuataTia.DTOs.Estadisticas;

namespace SabioAPI.Interfaces;

/// <summary>
/// Interfaz para el servicio de estadísticas.
/// Define los métodos que deben implementar las clases que proveen
/// datos estadísticos sobre pedidos, clientes e inventario.
/// </summary>
public interface IEstadisticasService
{
    /// <summary>
    /// Obtiene estadísticas de pedidos para un cliente específico.
    /// </summary>
    /// <param name="idCliente">ID del cliente</param>
    /// <param name="fuente">Fuente de datos</param>
    /// <returns>Datos estadísticos de pedidos del cliente</returns>
    Task<EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>> ObtenerEstadisticasPedidosClienteAsync(
        int idCliente,
        TipoFuenteVenta fuente = TipoFuenteVenta.Ambos);

    /// <summary>
    /// Obtiene ranking de mejores clientes de un vendedor
    /// </summary>
    /// <param name="idVendedor">ID del vendedor</param>
    /// <param name="limite">Número máximo de clientes a devolver (por defecto 10)</param>
    /// <param name="fuente">Fuente de datos</param>
    /// <returns>Lista de clientes rankeados</returns>
    Task<EstadisticasResponseDTO<List<RankingClienteDTO>>> ObtenerRankingClientesVendedorAsync(
        int idVendedor,
        int limite = 10,
        TipoFuenteVenta fuente = TipoFuenteVenta.Ambos);

    /// <summary>
    /// Obtiene estadísticas globales del sistema.
    /// </summary>
    /// <param name="fuente">Fuente de datos</param>
    /// <returns>Estadísticas globales del sistema</returns>
    Task<EstadisticasResponseDTO<EstadisticasGlobalesDTO>> ObtenerEstadisticasGlobalesAsync(
        TipoFuenteVenta fuente = TipoFuenteVenta.Ambos);

    /// <summary>
    /// Obtiene estadísticas de pedidos para un vendedor específico.
    /// </summary>
    /// <param name="idVendedor">ID del vendedor</param>
    /// <param name="fuente">Fuente de datos</param>
    /// <returns>Estadísticas de pedidos del vendedor</returns>
    Task<EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>> ObtenerEstadisticasVendedorAsync(
        int idVendedor,
        TipoFuenteVenta fuente = TipoFuenteVenta.Ambos);

    /// <summary>
    /// Obtiene estadísticas mensuales para un cliente específico.
    /// </summary>
    /// <param name="idCliente">ID del cliente</param>
    /// <param name="fuente">Fuente de datos</param>
    /// <returns>Estadísticas mensuales del cliente</returns>
    Task<EstadisticasResponseDTO<List<EstadisticaMensualDTO>>> ObtenerEstadisticasMensualesClienteAsync(
        int idCliente,
        TipoFuenteVenta fuente = TipoFuenteVenta.Ambos);

    /// <summary>
    /// Obtiene estadísticas mensuales para un vendedor específico.
    /// </summary>
    /// <param name="idVendedor">ID del vendedor</param>
    /// <param name="fuente">Fuente de datos</param>
    /// <returns>Estadísticas mensuales del vendedor</returns>
    Task<EstadisticasResponseDTO<List<EstadisticaMensualDTO>>> ObtenerEstadisticasMensualesVendedorAsync(
        int idVendedor,
        TipoFuenteVenta fuente = TipoFuenteVenta.Ambos);

    /// <summary>
    /// Obtiene estadísticas mensuales globales del sistema.
    /// </summary>
    /// <param name="fuente">Fuente de datos</param>
    /// <returns>Estadísticas mensuales globales</returns>
    Task<EstadisticasResponseDTO<List<EstadisticaMensualDTO>>> ObtenerEstadisticasMensualesGlobalesAsync(
        TipoFuenteVenta fuente = TipoFuenteVenta.Ambos);

    /// <summary>
    /// Obtiene estadísticas de ventas agrupadas por dimensión
    /// </summary>
    /// <param name="dimension">Dimensión de agrupación</param>
    /// <param name="fechaDesde">Fecha desde del rango</param>
    /// <param name="fechaHasta">Fecha hasta del rango</param>
    /// <param name="limite">Máximo de registros (default 20)</param>
    /// <returns>Lista de estadísticas de ventas agrupadas por la dimensión</returns>
    Task<EstadisticasResponseDTO<List<EstadisticasVentasDTO>>> ObtenerEstadisticasVentasAsync(
        string dimension,
        DateTime fechaDesde,
        DateTime fechaHasta,
        int limite = 20);

    /// <summary>
    /// Obtiene estadísticas de inventario y alertas de stock
    /// </summary>
    /// <param name="soloAlertas">Solo artículos con alertas</param>
    /// <param name="deposito">Filtrar por depósito</param>
    /// <param name="rubro">Filtrar por rubro/categoría</param>
    /// <param name="limite">Máximo de registros (default 50)</param>
    /// <returns>Lista de artículos con estadísticas de inventario</returns>
    Task<EstadisticasResponseDTO<List<EstadisticasInventarioDTO>>> ObtenerEstadisticasInventarioAsync(
        bool soloAlertas = false,
        int deposito = 0,
        int? rubro = null,
        int limite = 50);

    /// <summary>
    /// Obtiene estadísticas de clientes
    /// </summary>
    /// <param name="fechaDesde">Fecha desde para análisis de actividad</param>
    /// <param name="fechaHasta">Fecha hasta para análisis de actividad</param>
    /// <param name="vendedor">Filtrar por vendedor específico</param>
    /// <returns>Lista de clientes con sus estadísticas</returns>
    Task<EstadisticasResponseDTO<List<EstadisticasClientesDTO>>> ObtenerEstadisticasClientesAsync(
        DateTime fechaDesde,
        DateTime fechaHasta,
        int? vendedor = null);

    /// <summary>
    /// Ejecuta una estadística dinámica definida por el usuario
    /// </summary>
    /// <param name="request">Configuración de la estadística dinámica</param>
    /// <returns>Resultados dinámicos</returns>
    Task<EstadisticasResponseDTO<List<Dictionary<string, object>>>> EjecutarEstadisticaDinamicaAsync(
        EstadisticasDinamicaRequestDTO request);

    /// <summary>
    /// Invalida el caché de estadísticas para un patrón específico
    /// </summary>
    /// <param name="patron">Patrón del caché a invalidar</param>
    /// <returns>Task completado</returns>
    Task InvalidarCacheEstadisticasAsync(string patron);
}
