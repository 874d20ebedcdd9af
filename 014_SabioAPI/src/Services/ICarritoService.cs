using QuataTia.DTOs.ComprobantesNoCon;

namespace SabioAPI.Services
{
    /// <summary>
    /// Methods that take nroCuenta default it to 0 and resolve the effective account through
    /// CuentaDeLaSesion.
    /// </summary>
    public interface ICarritoService
    {
        // Busca un comprobante no contable en carrito según filtros
        Task<ComprobanteNoContableEnCarritoDTO?> ObtenerComprobanteNoConEnCarrito(Dictionary<string, object?> filtros);

        // Agrega productos al carrito
        Task<CarritoCambio> AgregarProductosAlCarritoAsync(string codart, int cantidad, int nroCuenta = 0);

        // Actualiza productos en carrito
        Task<CarritoCambio> ActualizarProductoEnCarritoAsync(string codart, int cantidad, int nroCuenta = 0);

        // Elimina productos del carrito
        Task<bool> EliminarProductoDelCarritoAsync(string codart, int nroCuenta = 0);

        // Finaliza el pedido moviendo los productos del carrito a un comprobante de pedidos y lo borra del carrito
        Task<string> FinalizarPedidoDelCarrito(string compro, int nroCuenta = 0, string Observ = "", string Titula = "");

        /// <summary>
        /// Finaliza el pedido del carrito y devuelve, además del número de pedido,
        /// el detalle de los ítems con precio/importe que confirmó el server. El cliente
        /// arma su body desde lo que confirmó el server.
        /// <para>
        /// Con <paramref name="validarStockDisponible"/> en true el pedido sobre stock
        /// no-negativo se rechaza si el detalle se va de stock, listando lo excedido
        /// en la misma medida que la consulta de cuentas y el comprobante interno.
        /// </para>
        /// <para>
        /// <paramref name="retiraXMostrador"/> en true/false fija el override
        /// [RetiraXMostrador] antes de validar el stock: el cliente declara si retira
        /// en el depósito, y en true el detalle se valida contra el stock del depósito
        /// del cliente — el que va a buscar la mercadería.
        /// </para>
        /// </summary>
        Task<FinalizarPedidoCarritoResultDTO> FinalizarPedidoDelCarritoConDetalle(string compro, int nroCuenta = 0, string Observ = "", string Titula = "", bool validarStockDisponible = false, bool? retiraXMostrador = null);

        // Obtiene resumen del carrito (solo longitud)
        Task<CarritoResumenDTO> ObtenerResumenAsync(int nroCuenta = 0);

        // Devuelve la cuenta efectiva de la sesión actual si ya fue cargada, sino la cuenta
        // logueada del usuario, sino el parámetro indicado por quien llama.
        int CuentaDeLaSesion(int nroCuenta);
    }
}
