using QuataTia.DTOs.Contabilidad;

namespace SabioAPI.Services.Domain;

/// <summary>Conciliación ARCA / ADHOC vs comprobantes (portación de prgConInfAcbEnt).</summary>
public interface IConciliacionArcaService
{
    /// <summary>Procesa un archivo de ARCA/ADHOC y concilia contra la contabilidad en el rango.</summary>
    Task<ConciliacionArcaResultadoDTO> ConciliarAsync(Stream archivo, string nombreArchivo, DateTime fechaDesde, DateTime fechaHasta, short tipo);
}
