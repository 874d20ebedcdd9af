using QuataTia.DTOs;
using QuataTia.DTOs.Estadisticas.Mov;

namespace SabioAPI.Services;

public partial class EstadisticasMovService
{
    /// <summary>
    /// A failed result. OrdenDesconexion is set only when the company cannot be identified.
    /// </summary>
    private static EstadisticasMovConsultaResponseDTO ErrorConsulta(string error, bool conOrdenDesconexion = false) =>
        new()
        {
            Success = false,
            Error = error,
            OrdenDesconexion = conOrdenDesconexion
        };
}
