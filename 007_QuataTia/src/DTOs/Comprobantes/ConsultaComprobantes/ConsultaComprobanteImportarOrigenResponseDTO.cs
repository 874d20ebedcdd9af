/*
 * Data returned when importing from an origin comprobante, on top of ResponseModelDTO. It holds a
 * non-contable header, cart lines with articles, the origin's Compro and Nrocom, the payment form,
 * the delivery locality and an OrigenEsContable flag.
 */
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteImportarOrigenResponseDTO : ResponseModelDTO
{
    /// <summary>
    /// Has no initializer and stays null until set, while Lineas starts empty.
    /// </summary>
    public CabeceraComprobanteNoContableDTO Cabecera { get; set; }
    public string ComproOrigen { get; set; } = string.Empty;
    public short Forpag { get; set; }
    public List<LineaCarritoConArticuloDTO> Lineas { get; set; } = new();
    public string LocalidadEntrega { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string NrocomOrigen { get; set; } = string.Empty;
    public string ObsolmedornApartirDe { get; set; } = string.Empty;
    public bool OrigenEsContable { get; set; }
    public string Titula { get; set; } = string.Empty;
}
