namespace QuataTia.DTOs.MercadoLibre;

public class MercadoLibreCatalogosDTO
{
    public string Cajas { get; set; } = string.Empty;
    public bool ComprobantesCobro { get; set; }
    public bool ComprobantesFactura { get; set; }
    public bool ComprobantesNotaCredito { get; set; }
    public bool ComprobantesPedido { get; set; }
    public string CuentasBancarias { get; set; } = string.Empty;
    public List<MercadoLibreOpcionDTO> CuentasConsumidorFinal { get; set; } = new();
    public string Depositos { get; set; } = string.Empty;
    public string FormasPago { get; set; } = string.Empty;
    public string Listas { get; set; } = string.Empty;
    public string Marcas { get; set; } = string.Empty;
    public string PedidoPorDefecto { get; set; } = string.Empty;
    public string Reglas { get; set; } = string.Empty;
    public string ReglasComprobantes { get; set; } = string.Empty;
    public string Rubros { get; set; } = string.Empty;
    public string Subrubros { get; set; } = string.Empty;
    public bool Vendedores { get; set; }
}
