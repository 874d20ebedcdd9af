/*
 * Gives the Faenas services a shared base that reads the caller's identity from the current HTTP
 * request and builds failed responses. GetAlias and GetUsuario read claims, and EsUsuarioRoot and
 * PuedeGrabarModuloAsync combine them into a write-permission check that takes its
 * ISistemaConfigService on each call. The Fallar helpers set Success to false, attach an error
 * built by ServiceErrorBase and return the same object, so a caller can return it directly.
 * FallarPorExcepcion first tries to turn database constraint names found in exception messages
 * into Spanish messages for the user.
 */
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Faenas;

public abstract class FaenasServiceBase : ServiceErrorBase
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    protected FaenasServiceBase(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Yields an empty string, never null, when there is no request, user or Alias claim, so
    /// callers test for emptiness.
    /// </summary>
    protected string GetAlias() =>
        _httpContextAccessor.HttpContext?.User?
            .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value
        ?? string.Empty;

    /// <summary>
    /// The UserId claim value goes through NNInt32 and the result is narrowed to short.
    /// </summary>
    protected short GetUsuario() =>
        (short)FuncionesComunes.NNInt32(
            _httpContextAccessor.HttpContext?.User?
                .Claims.FirstOrDefault(c => c.Type == "UserId")?.Value
        );

    protected bool EsUsuarioRoot()
    {
        var u = _httpContextAccessor.HttpContext?.User;
        if (u == null) return false;
        // Root is either the InternoRoot role or an EsRoot claim equal to "true" in any letter
        // case, so "TRUE" also counts.
        return u.IsInRole("InternoRoot")
            || string.Equals(u.FindFirst("EsRoot")?.Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    protected async Task<bool> PuedeGrabarModuloAsync(ISistemaConfigService sistemaConfig)
    {
        // Root skips the permission lookup. Otherwise an empty alias is refused without a query,
        // and the remaining case needs the FAEADMWR permission for that alias.
        if (EsUsuarioRoot()) return true;
        var aliasActual = GetAlias();
        if (string.IsNullOrEmpty(aliasActual)) return false;
        return await sistemaConfig.TienePermisoAsync(aliasActual, "FAEADMWR");
    }

    protected static T FallarUnauthorized<T>(T response, string mensaje) where T : ResponseModelDTO
    {
        response.Success = false;
        response.Error = CreateUnauthorizedError(mensaje);
        return response;
    }

    protected static T FallarParametro<T>(T response, string mensaje) where T : ResponseModelDTO
    {
        response.Success = false;
        response.Error = CreateParameterError(mensaje);
        return response;
    }

    protected static T FallarNotFound<T>(T response, string mensaje) where T : ResponseModelDTO
    {
        response.Success = false;
        response.Error = CreateNotFoundError(mensaje);
        return response;
    }

    protected static T FallarGenerico<T>(T response, string mensaje) where T : ResponseModelDTO
    {
        response.Success = false;
        // Always reports status 500 and passes no exception.
        response.Error = CreateGenericError(mensaje, null, 500);
        return response;
    }

    protected static T FallarPorExcepcion<T>(T response, Exception ex, string mensajeGenerico) where T : ResponseModelDTO
    {
        // A translated constraint becomes a parameter error without the exception. Any other
        // failure becomes a 500 error that carries ex and the caller's generic message.
        var traducido = TraducirRestriccion(ex);
        response.Success = false;
        response.Error = traducido != null
            ? CreateParameterError(traducido)
            : CreateGenericError(mensajeGenerico, ex, 500);
        return response;
    }

    /// <summary>
    /// Pairs a constraint-name fragment with its message. Fragments are tested in this order and
    /// the first match wins, so the order decides the result when a message names more than one
    /// constraint.
    /// </summary>
    private static readonly (string Fragmento, string Mensaje)[] MensajesRestriccion =
    [
        ("CK_FAE_PED_MULT3", "Las medias enteras y el cuarteado se piden de a tres."),
        ("CK_FAE_PED_COSTPUL", "El costillar tiene que igualar a las pulpas: son las dos mitades de la misma media."),
        ("CK_FAE_PED_CARE", "El Care con hueso más el Care sin hueso no pueden superar al costillar pedido."),
        ("CK_FAE_PED_NONEG", "Las cantidades del pedido no pueden ser negativas."),
        ("CK_FAE_PEDSTK_CANTID", "La cantidad pedida de un artículo de stock no puede ser negativa."),
        ("CK_FAE_PEDSTK_DIAENT", "El día de entrega tiene que ser de lunes a viernes."),
        ("UQ_FAE_PEDSTK", "Ese artículo ya está pedido para el mismo día de entrega."),
        ("UQ_FAE_PEDIDOS_PLANDEP", "La sucursal ya tiene un pedido cargado para esa faena."),
        ("UQ_FAE_BOCACFG_CUENTA", "Esa boca (cliente) ya está configurada."),
        ("UQ_FAE_PEDCAB", "Esa boca ya tiene un pedido para esa semana."),
        ("UQ_FAE_DISPGLO", "Esa forma ya está habilitada para ese día."),
        ("FK_FAE_BOCACFG_CUENTA", "La boca tiene que ser un cliente existente."),
        ("FK_FAE_FORPED_TIPDES", "El tipo de desposte de esa forma no existe."),
        ("UQ_FAE_PLAN_SEMDIA", "Ya existe una faena planificada para ese día de la semana."),
        ("UQ_FAE_SEMANAS_ANIOSEM", "Ya existe la semana operativa para ese año."),
        ("UNQ_FAE_SEMMED", "Esa boca ya tiene cupo de medias para esa semana."),
        ("CK_FAE_SEMMED_MED", "El cupo de medias pedidas no puede ser negativo."),
        ("FK_FAE_SEMMED_CAL", "La calidad del cupo no existe."),
        ("UQ_FAE_TROZADO_MEDIA", "La media ya tiene su trozado cargado."),
        ("CK_FAE_MEDIAS_DESTIN", "El destino de la media solo puede ser cuarteo o media entera."),
        ("CK_FAE_MEDIAS_TIPIFI", "La tipificación de la media solo puede ser NT o VQ."),
        ("CK_FAE_FAENAS_ESTADO", "El estado de la faena no es válido."),
        ("CK_FAE_DESP_DET_TIPO", "El renglón del desposte tiene que ser ingreso o egreso."),
        ("CK_FAE_STKSEM_XOR", "La fila de stock corresponde a un artículo o a una categoría colgada, no a las dos."),
    ];

    protected static string? TraducirRestriccion(Exception ex)
    {
        // The constraint name may appear only in an inner exception's message, so the whole chain
        // is joined. For example, an outer save error wrapping one that mentions UQ_FAE_PEDCAB
        // yields "Esa boca ya tiene un pedido para esa semana."
        var texto = string.Empty;
        for (Exception? e = ex; e != null; e = e.InnerException)
            texto += " " + e.Message;
        foreach (var (fragmento, mensaje) in MensajesRestriccion)
            if (texto.Contains(fragmento, StringComparison.OrdinalIgnoreCase))
                return mensaje;
        // Null tells FallarPorExcepcion to fall back to the generic message.
        return null;
    }
}
