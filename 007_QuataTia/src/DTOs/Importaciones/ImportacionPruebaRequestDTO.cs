/*
 * Request data holding a Cabecera that starts null, a CorrerScript flag, a SubidaId that defaults
 * to empty, and an optional VarTemp.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionPruebaRequestDTO
{
    public ImportacionCabeceraDTO Cabecera { get; set; }
    public bool CorrerScript { get; set; }
    public string SubidaId { get; set; } = string.Empty;
    public int? VarTemp { get; set; }
}
