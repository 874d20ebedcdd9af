/*
 * Declares more cube design operations on ICubosService: saving and opening a design, creating
 * one, and fetching pivot and comparison data, most of them returning a value paired with an
 * optional error.
 */
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Cubos
{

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
