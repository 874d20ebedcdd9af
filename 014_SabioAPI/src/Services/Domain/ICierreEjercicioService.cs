using QuataTia.DTOs.Contabilidad;

namespace SabioAPI.Services.Domain;

/// <summary>Cierre Anual / Cambio de Ejercicio Contable (portación de prgConCireje).</summary>
public interface ICierreEjercicioService
{
    /// <summary>Config: para el ejercicio P (actual + 1).</summary>
    Task<CierreEjercicioConfigDTO> ObtenerConfigAsync();

    /// <summary>Procesa el cierre del ejercicio.</summary>
    Task<CierreEjercicioResponseDTO> ProcesarAsync(CierreEjercicioRequestDTO request);
}
