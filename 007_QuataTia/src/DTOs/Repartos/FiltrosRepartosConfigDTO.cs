/*
 * Bundles the option lists for reparto filters. None is initialized, so each list is null until
 * assigned.
 */
using QuataTia.DTOs.Configuration;

namespace QuataTia.DTOs.Repartos;

public class FiltrosRepartosConfigDTO
{
    public List<FiltroOpcionDTO> Estados { get; set; }
    /// <summary>
    /// Vehiculos and Localidades use the subtypes that add Pestot/Voltot or Provincia.
    /// </summary>
    public List<FiltroVehiculoOpcionDTO> Vehiculos { get; set; }
    public List<FiltroOpcionDTO> Zonas { get; set; }
    public List<FiltroOpcionDTO> Provincias { get; set; }
    public List<FiltroLocalidadOpcionDTO> Localidades { get; set; }
    public List<FiltroOpcionDTO> Vendedores { get; set; }
    public List<FiltroOpcionDTO> Transportes { get; set; }
    public List<FiltroOpcionDTO> Repartidores { get; set; }
}
