using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// Arranque de Búho v2: las conexiones (empresas del catálogo Settings:Empresas)
/// que la app puede mostrar al entrar. Solo lectura.
/// </summary>
public class BuhoArranqueService : BuhoServiceBase, IBuhoArranqueService
{
    private readonly IConfiguration _configuracion;

    public BuhoArranqueService(IHttpContextAccessor httpContextAccessor, IConfiguration configuracion)
        : base(httpContextAccessor)
    {
        _configuracion = configuracion;
    }

    /// <summary>
    /// Las empresas con Búho Picking habilitado y que no son solo de consola,
    /// ordenadas por nombre (las mismas que anuncia el descubrimiento en la red).
    /// </summary>
    public Task<BuhoArranqueDTO> ObtenerAsync()
    {
        if (SinSesion(out var error))
            return Task.FromResult(new BuhoArranqueDTO { Success = false, Error = error });
        try
        {
            return Task.FromResult(new BuhoArranqueDTO { Conexiones = BuhoDescubrimiento.Empresas(_configuracion) });
        }
        catch (Exception ex)
        {
            return Task.FromResult(FallaInesperada<BuhoArranqueDTO>(ex, "Arranque", "leer las conexiones"));
        }
    }
}
