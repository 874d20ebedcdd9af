/*
 * Response model that sorts compared rows into four lists of the same row type: Coincide, Difiere,
 * FaltaEnErp and FaltaEnFisco.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosConciliacionDTO : ResponseModelDTO
{
    public List<ImpuestosConciliadaFilaDTO> Coincide { get; set; } = new();
    public List<ImpuestosConciliadaFilaDTO> Difiere { get; set; } = new();
    public List<ImpuestosConciliadaFilaDTO> FaltaEnErp { get; set; } = new();
    public List<ImpuestosConciliadaFilaDTO> FaltaEnFisco { get; set; } = new();
    /// <summary>
    /// FilasLeidas and FilasMalas are plain counts, set apart from the four lists and not derived
    /// from them.
    /// </summary>
    public int FilasLeidas { get; set; }
    public int FilasMalas { get; set; }
}
