/*
 * Outcome of a root-removal request, with per-row results, the logins that still hold root, counts
 * of use cases granted and of blocked ones skipped, status flags and a message.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioQuitarRootResultDTO
{
    public bool Aplicado { get; set; }
    public List<UsuarioQuitarRootFilaDTO> Filas { get; set; } = new();
    public string GrupoNombre { get; set; } = string.Empty;
    public bool HayBorrador { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public List<string> RootsQueQuedan { get; set; } = new();
    public bool Success { get; set; }
    public int UseCasesBloqueadosOmitidos { get; set; }
    public int UseCasesOtorgados { get; set; }
}
