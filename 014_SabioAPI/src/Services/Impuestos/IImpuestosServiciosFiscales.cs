using QuataTia.DTOs.Impuestos;
using SabioDbContext;

namespace SabioAPI.Services.Impuestos;

/// <summary>
/// Consultas impositivas: servicios SOAP y padrones ARBA.
/// </summary>
public interface IImpuestosServiciosFiscales
{
    /// <summary>
    /// Llama al servicio y devuelve el resultado de la prueba.
    /// </summary>
    Task<ImpuestosConexionDTO> ProbarAsync(SabioDbContext.SabioDbContext db, string alias, string servicio, CancellationToken ct = default);

    /// <summary>Constatación en línea.</summary>
    Task<ImpuestosConstatacionDTO> ConstatarAsync(SabioDbContext.SabioDbContext db, string alias, ImpuestosConstatarRequestDTO pedido, CancellationToken ct = default);

    /// <summary>
    /// ConsultaApocrifos: true apócrifo, false no apócrifo, null sin respuesta.
    /// </summary>
    Task<(bool? Apocrifo, string Detalle)> ConsultarApocrifoAsync(SabioDbContext.SabioDbContext db, string alias, string cuit, CancellationToken ct = default);

    /// <summary>Las notificaciones SER/SIRE, por página.</summary>
    Task<ImpuestosComunicacionesDTO> ComunicacionesAsync(SabioDbContext.SabioDbContext db, string alias, DateTime desde, DateTime hasta, int pagina, CancellationToken ct = default);

    /// <summary>F2005: alta del certificado.</summary>
    Task<ImpuestosCertificadoDTO> EmitirF2005Async(SabioDbContext.SabioDbContext db, string alias, ImpuestosF2005RequestDTO pedido, CancellationToken ct = default);

    /// <summary>Anulación de un certificado F2005 por número y código.</summary>
    Task<ImpuestosCertificadoDTO> AnularF2005Async(SabioDbContext.SabioDbContext db, string alias, string certificado, string codigo, CancellationToken ct = default);

    /// <summary>Las alícuotas de ARBA de un CUIT a una fecha.</summary>
    Task<(List<ImpuestosAlicuotaDTO> Alicuotas, string Aviso)> ArbaAlicuotasAsync(string cit, string cuitAgente, string cuitConsultado, DateTime fecha, bool testing, CancellationToken ct = default);
}
