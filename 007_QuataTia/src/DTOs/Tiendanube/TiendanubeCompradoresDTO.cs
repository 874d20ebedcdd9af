using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Un comprador de la tienda, para la ficha: lo básico y contra qué cuenta está asociado.
    /// </summary>
    public class TiendanubeCompradorDTO
    {
        /// <summary>
        /// Id is the store's 64-bit buyer id.
        /// </summary>
        public long Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Mail { get; set; }
        public string? Telefono { get; set; }
        /// <summary>Documento (DNI/CUIT) si la tienda lo tiene.</summary>
        public string? Documento { get; set; }
        /// <summary>
        /// Gastado is the total spent as reported by the store, kept as decimal for money.
        /// </summary>
        public decimal Gastado { get; set; }
        public DateTime? Alta { get; set; }
        /// <summary>Apodo de la cuenta de cliente en Sabio. Null = no esta asociado.</summary>
        public string? CuentaErp { get; set; }
        /// <summary>
        /// CuentaNumero holds a value even for unlinked buyers, so check CuentaErp for null to know
        /// whether an account is linked.
        /// </summary>
        public int CuentaNumero { get; set; }
    }

    /// <summary>
    /// Respuesta con los compradores pedidos.
    /// </summary>
    public class TiendanubeCompradoresDTO : ResponseModelDTO
    {
        /// <summary>
        /// Holds one page of buyers; HayMas and Total describe the full result set.
        /// </summary>
        public List<TiendanubeCompradorDTO> Compradores { get; set; } = new();
        /// <summary>True si habia mas para mostrar que lo que vino en este pedido.</summary>
        public bool HayMas { get; set; }
        /// <summary>Total de compradores que matchean la busqueda, asociados o no.</summary>
        public int Total { get; set; }
    }
}
