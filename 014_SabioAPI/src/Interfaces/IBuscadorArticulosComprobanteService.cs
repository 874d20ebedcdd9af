namespace SabioAPI.Interfaces;

/// <summary>
/// Runs a single query and returns one unpaged result, kept apart from the multi-field voucher
/// search.
/// </summary>
public interface IBuscadorArticulosComprobanteService
{
    /// <summary>
    /// Buscador de ARTÍCULOS de un comprobante por descripción o código. Una sola
    /// consulta y un único resultado (sin paginar), separado del buscador multicampo: junta
    /// el membrete de la caja MovimientosCajaDetalle (columnas reales NetoNetoFin/AlicuotaIVA),
    /// las etiquetas del criterio desde <c>Etiquetas</c> y el nombre de la familia desde
    /// <c>FamiliasDeArticulos.Descrip</c> (la relación es la PK <c>Detalle2.codFamilia</c> → <c>Familias</c>).
    /// </summary>
    Task<QuataTia.DTOs.Comprobantes.Buscador.BuscadorArticulosComprobanteResponseDTO> BuscarAsync(
        QuataTia.DTOs.Comprobantes.Buscador.BuscadorArticulosComprobanteRequestDTO request);
}
