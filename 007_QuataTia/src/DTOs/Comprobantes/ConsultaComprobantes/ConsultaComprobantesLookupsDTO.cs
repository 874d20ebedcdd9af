/*
 * Option lists for filling the comprobante query filters, plus flags for
 * ContabilidadPresupuestaria and PuedeCambiarSucursal. Every list except Comprobantes is nullable,
 * so a consumer must handle a null list as well as an empty one. Comprobantes starts empty, and
 * EstadosWms may also be null.
 */
using QuataTia.DTOs.Configuration;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobantesLookupsDTO
{
    public List<FiltroOpcionDTO>? Actividades { get; set; }
    public List<FiltroOpcionDTO>? Categorias { get; set; }
    public List<FiltroOpcionDTO>? CentrosCosto { get; set; }
    public bool ContabilidadPresupuestaria { get; set; }
    public List<FiltroComprobanteOpcionDTO> Comprobantes { get; set; } = new();
    public List<FiltroOpcionDTO>? Depositos { get; set; }
    public List<FiltroOpcionDTO>? Estados { get; set; }
    public ConsultaComprobantesEstadosWmsDTO? EstadosWms { get; set; }
    public List<FiltroOpcionDTO>? FormasPago { get; set; }
    public List<FiltroOpcionDTO>? Monedas { get; set; }
    public List<FiltroOpcionDTO>? Provincias { get; set; }
    public bool PuedeCambiarSucursal { get; set; }
    public List<FiltroOpcionDTO>? Sucursales { get; set; }
    public List<FiltroOpcionDTO>? Tipos { get; set; }
    public List<FiltroOpcionDTO>? Transportes { get; set; }
    public List<FiltroOpcionDTO>? UnidadesNegocio { get; set; }
    public List<FiltroOpcionDTO>? Vendedores { get; set; }
}
