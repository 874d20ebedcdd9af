using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Cubos
{
    /// <summary>
    /// Actual and Anterior are null when a period has no value for the measure.
    /// </summary>
    public sealed record CuboComparacionMedida(string Nombre, string Formato, double? Actual, double? Anterior);
    /// <summary>
    /// SinDiseno marks a result built without a saved design; Motivo carries the explanation text.
    /// </summary>
    public sealed record CuboComparacion(IReadOnlyList<CuboComparacionMedida> Medidas, string Motivo,
        bool SinDiseno, CuboProgresoDTO Progreso);

    public interface ICubosService
    {
        Task<string?> GuardarDisenoCubo(string pReport);
        Task<(string? JsonData, ErrorModelDTO? Error)> AbrirDisenoCubo();
        Task<(string? DisenoDesdeBd, ErrorModelDTO? Error)> ObtenerDisenoCuboUseCase10();
        Task<(string? Mensaje, int Numero, ErrorModelDTO? Error)> CrearDisenoCubo();
        Task<(CuboPivotPayload? Data, ErrorModelDTO? Error)> DatosCubo();
        Task<CuboComparacion?> DatosCuboComparativa();
    }
}
