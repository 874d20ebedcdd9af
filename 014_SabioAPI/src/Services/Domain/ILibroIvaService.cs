using QuataTia.DTOs.Contabilidad;

namespace SabioAPI.Services.Domain;

/// <summary>Libro IVA Ventas y Resumen</summary>
public interface ILibroIvaService
{
    /// <summary>Config de checks + DropDowns del Libro IVA Ventas</summary>
    Task<LibroIvaConfigDTO> ObtenerConfigAsync();

    /// <summary>Consulta el Libro IVA Ventas</summary>
    Task<LibroIvaConsultaDTO> ConsultarAsync(LibroIvaFiltrosDTO filtros);

    /// <summary>Consulta el Libro IVA Resumen</summary>
    Task<LibroIvaResumenDTO> ConsultarResumenAsync(LibroIvaResumenFiltrosDTO filtros);

    /// <summary>Graba el cierre del IVA</summary>
    Task<LibroIvaCierreDTO> CerrarAsync(LibroIvaCierreRequestDTO request);
}
