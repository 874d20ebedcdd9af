using System.Text.Json.Serialization;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Repartos;

namespace QuataTia.DTOs.Pedidos;

/// <summary>Filtros para la consulta de comprobantes.</summary>
public class ComprobantesFilterDTO
{
    public int Cliente { get; set; }

    /// <summary>
    /// The default 0 is left out when serializing, so a request with no state does not send Estado
    /// at all.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Estado { get; set; }

    /// <summary>
    /// The integer filters below use 0 as a default, which stands for no filter for that field.
    /// </summary>
    public int TipoComprobante { get; set; }
    public int UnidadNegocio { get; set; }
    public int NumeroAsiento { get; set; }
    public int Vendedor { get; set; }
    public int CentroCosto { get; set; }
    public int FormaPago { get; set; }
    public int Moneda { get; set; }
    public int Sucursal { get; set; }
    public int Provincia { get; set; }
    public int Actividad { get; set; }
    public int Categoria { get; set; }
    public int Transporte { get; set; }
    public int Chofer { get; set; }
    public int Vehiculo { get; set; }
    public int VendedorPertenencia { get; set; }
    /// <summary>
    /// Both defaults use the local clock when the object is created, giving a range from 30 days
    /// ago to now; a long-lived instance keeps the time it was created.
    /// </summary>
    public DateTime Desde { get; set; } = DateTime.Now.AddDays(-30);
    public DateTime Hasta { get; set; } = DateTime.Now;
    /// <summary>
    /// Empty strings rather than null, so the filter strings can always be read without null
    /// checks.
    /// </summary>
    public string Comprobante { get; set; } = "";
    public string Letra { get; set; } = "";
    public string PuntoVenta { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Articulo { get; set; } = "";
    public string Obsolmedorn { get; set; } = "";
}

/// <summary>Representa un detalle de un pedido de venta, incluyendo información del producto, cantidades y estado.</summary>
/// <remarks>Este DTO refleja los datos del detalle del pedido consultado en la API.</remarks>
public class DetallePedidoDTO
{
    /// <summary>Obtiene o establece el número interno unificado del detalle del pedido.</summary>
    /// <remarks>Este valor se obtiene del campo NumintPedid del detalle relacionado con el pedido.</remarks>
    public int Numint { get; set; }

    /// <summary>Obtiene o establece el valor que indica la posición del detalle en el comprobante.</summary>
    /// <remarks>El orden se obtiene del campo Orden de la tabla de Detalle de Pedido.</remarks>
    public int Orden { get; set; }

    /// <summary>Obtiene o establece la lista de números internos de productos serializados asociados al detalle.</summary>
    /// <remarks>
    /// Contiene identificadores NumintSeri que referencian productos serializados en el stock y permite asignar correlativos específicos a cada producto.
    /// </remarks>
    public List<int> productosSerializados { get; set; } = new();

    /// <summary>Obtiene o establece el número de serie asignado.</summary>
    /// <remarks>
    /// Este valor corresponde al correlativo asignado a un producto serializado.
    /// </remarks>
    public string? Serial { get; set; }

    /// <summary>Obtiene o establece la cantidad pedida al comprobante.</summary>
    /// <remarks>
    /// Refleja la cantidad solicitada inicialmente en el detalle del comprobante antes de correcciones.
    /// Proviene del campo CantPedid de la tabla de detalles del comprobante.
    /// </remarks>
    public int? CantPedida { get; set; }

    /// <summary>Obtiene o establece la cantidad de productos a preparar según lo registrado en el detalle del pedido.</summary>
    /// <remarks>Este valor corresponde al campo CantPrepa en la base de datos y refleja la cantidad pendiente de preparación.</remarks>
    public int? CantAPreparar { get; set; }

    /// <summary>Obtiene o establece la cantidad de unidades preparadas para la venta asociada al detalle del pedido.</summary>
    /// <remarks>Este valor se actualiza a medida que se van preparando las unidades de nuestros productos.</remarks>
    public int? CantPreparada { get; set; }

    /// <summary>Obtiene o establece el código del producto correspondiente al detalle del pedido.</summary>
    /// <remarks>El código se obtiene de la relación entre el artículo y el detalle del pedido.</remarks>
    public string? Codigo { get; set; }

    /// <summary>Obtiene o establece la descripción del producto en el detalle del pedido.</summary>
    /// <remarks>La descripción se obtiene desde la tabla de artículos y corresponde a los detalles del comprobante.</remarks>
    public string? Descri { get; set; }

    /// <summary>Obtiene o establece la ubicación del producto.</summary>
    /// <remarks>
    /// Esta propiedad contiene la dirección del código de la ubicación nueva.
    /// </remarks>
    public string? UbiProducto { get; set; }

    /// <summary>Obtiene o establece el número interno del encabezado del pedido facturado.</summary>
    public int? Pedido { get; set; }

    /// <summary>Obtiene o establece el estado del producto</summary>
    public string? Estado { get; set; }

    /// <summary>Obtiene o establece el código de la ubicación del producto.</summary>
    public string? CodigoUbi { get; set; }

    /// <summary>Obtiene o establece el número de hilo del producto</summary>
    public int? Hilo { get; set; }
}

/// <summary>Representa la respuesta de una consulta para obtener las cabeceras de los pedidos.</summary>
/// <remarks>Este DTO almacena la lista de pedidos obtenidos en la consulta.</remarks>
public class ObtenerCabeceraPedidosResponseDTO : ResponseModelDTO
{
    /// <summary>Obtiene o establece la colección de pedidos filtrados por número de comprobante.</summary>
    /// <remarks>Cada pedido contiene la información de su cabecera, incluyendo datos del cliente y detalles del comprobante.</remarks>
    public List<PedidoDTO>? Pedidos { get; set; }
}

/// <summary>Representa la respuesta de una consulta para obtener el detalle de un pedido, incluyendo sus productos y cantidades.</summary>
/// <remarks>Este DTO almacena la lista de productos asociados a un pedido específico.</remarks>
public class ObtenerDetallePedidoResponseDTO : ResponseModelDTO
{
    /// <summary>Obtiene o establece la colección de detalles del pedido.</summary>
    /// <remarks>Cada detalle incluye información del producto, cantidades y su estado dentro del pedido.</remarks>
    public List<DetallePedidoDTO> DetallePedido { get; set; } = new();
}

/// <summary>Representa la respuesta de una consulta para obtener el detalle de los seriales de historial de un producto, incluyendo sus cantidades y fechas asociadas.</summary>
/// <remarks>Este DTO almacena la lista de seriales asociados a un producto específico.</remarks>
public class ObtenerSerialesResponseDTO : ResponseModelDTO
{
    /// <summary>Obtiene o establece la colección de seriales de un producto.</summary>
    /// <remarks>Cada serial incluye información del producto, cantidades y fecha asociada dentro del historial de stock.</remarks>
    public List<SerialDTO> Seriales { get; set; } = new();
}

/// <summary>Representa un pedido con sus datos asociados.</summary>
/// <remarks>Este DTO se utiliza para transportar información de los pedidos obtenidos en consultas.</remarks>
public class PedidoDTO
{
    /// <summary>Obtiene o establece el número interno del pedido.</summary>
    /// <remarks>Este identificador se utiliza para referencias internas dentro del sistema.</remarks>
    public int? Numint { get; set; }

    /// <summary>Obtiene o establece la fecha en que se registró el pedido.</summary>
    /// <remarks>Se extrae del campo Fecha del comprobante relacionado con el pedido.</remarks>
    public DateTime? Fecha { get; set; }

    /// <summary>Obtiene o establece la hora en que se registró el pedido.</summary>
    /// <remarks>Se extrae del campo Hora del comprobante relacionado con el pedido.</remarks>
    public DateTime? Hora { get; set; }

    /// <summary>Obtiene o establece la clave del tipo de comprobante del pedido.</summary>
    /// <remarks>Este valor corresponde al campo Compro y se usa para identificar el tipo de comprobante.</remarks>
    public string? Compro { get; set; }

    /// <summary>Obtiene o establece el número del comprobante asociado al pedido.</summary>
    /// <remarks>
    /// Corresponde al campo Nrocom del comprobante.
    /// </remarks>
    public string? Nrocom { get; set; }

    /// <summary>Obtiene o establece la cantidad total de líneas en el pedido.</summary>
    /// <remarks>La cantidad de líneas se obtiene mediante un conteo en la base de datos.</remarks>
    public int? Lineas { get; set; }

    /// <summary>Obtiene o establece la suma de la cantidad de productos en el pedido.</summary>
    /// <remarks>El valor de productos se obtiene mediante la suma de CantAPreparar en la tabla DetallePedido.</remarks>
    public int? Productos { get; set; }

    /// <summary>Obtiene o establece el estado del pedido.</summary>
    /// <remarks>
    /// Este campo indica la situación actual del pedido.
    /// </remarks>
    public string? Estado { get; set; }
}

/// <summary>Resumen del estado de entrega de un comprobante de venta.</summary>
public class PedidoEntregaResumenDTO
{
    /// <summary>Número interno del comprobante.</summary>
    public int Numint { get; set; }

    /// <summary>Unidades pedidas.</summary>
    public decimal Pedido { get; set; }

    /// <summary>Unidades ya entregadas.</summary>
    public decimal Entregado { get; set; }

    /// <summary>Unidades que faltan entregar (pedido no servido).</summary>
    public decimal Falta { get; set; }

    /// <summary>Renglones con faltante pendiente.</summary>
    public int ArticulosConFalta { get; set; }
}

/// <summary>Request para el batch de estado de entregas de varios pedidos de venta.</summary>
public class PedidosEntregasRequestDTO
{
    /// <summary>Numints de los comprobantes de venta a consultar.</summary>
    public List<int> Numints { get; set; } = new();
}

/// <summary>Respuesta con el estado de entrega agrupado por comprobante de venta.</summary>
public class PedidosEntregasResponseDTO : ResponseModelDTO
{
    /// <summary>Estado de entrega de los comprobantes consultados.</summary>
    public List<PedidoEntregaResumenDTO> Pedidos { get; set; } = new();
}

/// <summary>Renglón del pedido (unidades servidas vs faltan) usado en el detalle de entregas.</summary>
public class PedidoRenglonEntregaDTO
{
    /// <summary>Código del artículo principal del renglón.</summary>
    public string CodArt { get; set; } = string.Empty;

    /// <summary>Descripción del artículo principal del renglón.</summary>
    public string Descripcion { get; set; } = string.Empty;

    /// <summary>Unidades pedidas en el renglón del comprobante de venta.</summary>
    public decimal Pedido { get; set; }

    /// <summary>Unidades ya entregadas según los servicios de hoja de ruta.</summary>
    public decimal Entregado { get; set; }

    /// <summary>Unidades faltantes (pedido no servido) en el renglón.</summary>
    public decimal Falta { get; set; }

    /// <summary>Si hay stock para el faltante; null si no aplica.</summary>
    public bool? HayStock { get; set; }
}

/// <summary>Un servicio de hoja de ruta vinculado al comprobante del pedido.</summary>
public class PedidoEntregaDTO
{
    /// <summary>Fecha de realización del servicio de hoja de ruta.</summary>
    public DateTime Fecha { get; set; }

    /// <summary>Unidades entregadas según la hoja de ruta vinculada al pedido.</summary>
    public decimal Unidades { get; set; }

    /// <summary>Tipo de comprobante de la hoja de ruta.</summary>
    public string Compro { get; set; } = string.Empty;

    /// <summary>Número de comprobante de la hoja de ruta.</summary>
    public string Nrocom { get; set; } = string.Empty;
}

/// <summary>Detalle de un pedido de venta: estado consolidado, renglones y hojas de ruta vinculadas.</summary>
public class PedidoEntregasResponseDTO : ResponseModelDTO
{
    /// <summary>Resumen del estado de entrega del pedido consultado.</summary>
    public PedidoEntregaResumenDTO Resumen { get; set; } = new();

    /// <summary>Renglones del pedido con artículo principal, servidas y faltan por renglón.</summary>
    public List<PedidoRenglonEntregaDTO> Renglones { get; set; } = new();

    /// <summary>Hojas de ruta que entregaron unidades del pedido.</summary>
    public List<PedidoEntregaDTO> Entregas { get; set; } = new();
}

public class PedidoViewDTO
{
    /// <summary>
    /// Asient arrives as text; Asiento below converts it to a number.
    /// </summary>
    public string Compro { get; set; } = string.Empty;
    public string NroCom { get; set; } = string.Empty;
    /// <summary>
    /// Lowercase name: default System.Text.Json keeps it as-is, so renaming it changes the JSON
    /// key.
    /// </summary>
    public string comprobantePDF { get; set; } = string.Empty;

    public DateTime FecVen { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    public decimal Saldo { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Contra { get; set; } = string.Empty;
    public string NomEst { get; set; } = string.Empty;
    public string Signo { get; set; } = string.Empty;
    public string NomDep { get; set; } = string.Empty;
    public string Observ { get; set; } = string.Empty;
    public string Asient { get; set; } = string.Empty;

    /// <summary>
    /// Text that is not a number gives 0, and then CodigoEntrega is empty.
    /// </summary>
    public int Asiento => int.TryParse(Asient, out var a) ? a : 0;
    /// <summary>
    /// A code is produced only when Asiento is positive and NomEst names a delivery state.
    /// </summary>
    public string CodigoEntrega => Asiento > 0 && CodigoEntregaHelper.EsNombreEstadoEntrega(NomEst)
        ? CodigoEntregaHelper.DesdeNumint(Asiento) : string.Empty;   // solo hay código si el estado es de entrega

    /// <summary>
    /// Never serialized; the server fills it after the query for its own use.
    /// </summary>
    [JsonIgnore]
    public PedidoEntregaResumenDTO? Entrega { get; set; } // el avance de la entrega en unidades

    /// <summary>
    /// Null when Entrega has not been loaded, which is not the same as no shortfall.
    /// </summary>
    [JsonIgnore]
    public decimal? Faltante => Entrega?.Falta; // con cuánto no se cubrió lo pedido
}

/// <summary>Representa la información de seriales asociados a productos y comprobantes.</summary>
/// <remarks>Este DTO almacena datos relacionados con seriales, incluyendo número interno, código del artículo y existencias.</remarks>

public class SerialDTO
{
    /// <summary>Obtiene o establece el número interno del serial.</summary>
    /// <remarks>Corresponde al campo NROSER en la tabla HISTSERI y se utiliza como identificador único dentro del sistema.</remarks>
    public int NROSER { get; set; }

    /// <summary>Obtiene o establece el código del artículo al que está asociado el serial.</summary>
    /// <remarks>Corresponde al campo CODART en la tabla ARTIC y se relaciona con el DetallePedido cuando el artículo esta serializado.</remarks>
    public string? CODART { get; set; }

    /// <summary>Obtiene o establece el disponible en el stock del producto.</summary>
    /// <remarks>Corresponde al campo STKFIS en la tabla STOCK y se refiere al disponible en el stock del artículo.</remarks>
    public decimal STKFIS { get; set; }

    /// <summary>Obtiene o establece el serial asociado al producto.</summary>
    /// <remarks>Corresponde al campo SERIAL en la tabla SERIAL y se utiliza como identificador para el seguimiento de los productos.</remarks>
    public string? SERIAL { get; set; }
}
