using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Project (obra) checks and movements for non-accounting vouchers.
/// </summary>
public interface IObrasNoConService
{
    Task<NoConObrasCuentaDTO> ObtenerObrasCuentaAsync(string alias, string codigoComprobante, int cuenta, int incluir);

    /// <summary>
    /// soloControlesDelBe defaults to false, so the full set of checks runs unless the caller asks
    /// otherwise.
    /// </summary>
    Task<ResultadoControlObra> ControlarAlGrabarAsync(string alias, ComprobanteConfigDTO config, GrabarNoConRequest request, List<GrabarNoConLineaDTO> lineas, bool soloControlesDelBe = false);

    /// <summary>
    /// Takes the caller's DbContext so the movement is written in that context; a null obra is
    /// accepted.
    /// </summary>
    Task GrabarMovObraAsync(SabioDbContext.SabioDbContext db, ComprobanteConfigDTO config, int nummov, int? obra);

    /// <summary>
    /// A null return means no warning.
    /// </summary>
    Task<string?> AvisarExcesoAsync(string alias, ComprobanteConfigDTO config, int numint, ExcesoObraAutorizado exceso);

    Task<Dictionary<int, short>> ListasRemitosSinObraAsync(string alias, IReadOnlyCollection<int> renglones);
}
