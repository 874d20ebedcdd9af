/*
 * Result of a bulk collection, extending ResponseModelDTO with per-line rows, Ok and Mal counts, a
 * message and the registers' state.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasCobrarMasivoResponseDTO : ResponseModelDTO
{
    public CajasInicialDTO Cajas { get; set; } = new();
    public int Mal { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public int Ok { get; set; }
    public List<CajasCobrarMasivoRenglonDTO> Renglones { get; set; } = new();
}
