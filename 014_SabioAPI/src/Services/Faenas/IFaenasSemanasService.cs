using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

// Las semanas y sus planes. Cada semana es un hueco por (día, familia) y ahí
// adentro entran varios orígenes.
public interface IFaenasSemanasService
{
    /// <summary>Las semanas que todavía no se cierran.</summary>
    Task<FaenasSemanasResponseDTO> ListarAsync();

    /// <summary>La semana elegida, creada si todavía no existía.</summary>
    Task<Fae_SemanasModel> ResolverAsync(SabioDbContext.SabioDbContext db, int semana, short usuario);

    /// <summary>
    /// Todos los huecos de una semana, partidos por la clasificación que los
    /// arma: por familia, por día o libres. Así una semana guardada se puede
    /// volver a armar como estaba.
    /// </summary>
    Task<List<Fae_Plan_FaenaModel>> ObtenerPlanesAsync(
        SabioDbContext.SabioDbContext db, Fae_SemanasModel semana);

    /// <summary>La semana tal como la devuelve cualquier edición.</summary>
    FaenaSemanaDTO Mapear(Fae_SemanasModel semana);

    /// <summary>Las semanas existentes con su estado.</summary>
    Task<FaenasSemanasResponseDTO> ListarExistentesAsync();

    /// <summary>
    /// La semana con el texto de cada día armado y el plan partido por
    /// clasificación.
    /// </summary>
    Task<FaenaSemanaCabeceraResponseDTO> ObtenerCabeceraAsync(int numero);

    /// <summary>
    /// Inserta o actualiza una semana con encabezado, huecos y cupos rechazados.
    /// Es atómica: si falta cualquier cupo o el registro está cerrado no toca
    /// nada.
    /// </summary>
    Task<FaenaAccionResponseDTO> GuardarSemanaAsync(FaenaSemanaGuardarRequestDTO request);

    /// <summary>Abre o cierra una semana. Guarda preservando lo cargado.</summary>
    Task<FaenaAccionResponseDTO> CambiarEstadoAsync(FaenaSemanaEstadoRequestDTO request);

    /// <summary>
    /// Elimina una semana anulando (nunca borrando) toda la definición: encabezado,
    /// huecos, asignaciones, culatas, cupos rechazados y estado por día. No
    /// importa el estado en que esté. Es atómica.
    /// </summary>
    Task<FaenaAccionResponseDTO> EliminarSemanaAsync(int numero);

    /// <summary>
    /// Guarda día por día los tipos de faena que llegan a cada familia y cuántas
    /// cabezas, con el resumen de lo que cada una va a pedir a sus curtidores.
    /// </summary>
    Task<FaenaAccionResponseDTO> GuardarOrigenesFaenaAsync(
        FaenaOrigenesGuardarRequestDTO request);

    /// <summary>
    /// Los orígenes de la faena y el pedido de cada familia, para que la pantalla
    /// de planificación levante al abrir la semana lo que ya se había cargado.
    /// </summary>
    Task<FaenaOrigenesResponseDTO> ObtenerOrigenesFaenaAsync(int numero);
}
