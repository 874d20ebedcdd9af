using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using static Comunes.MyLogger;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// Base de los servicios de la API v2 de Búho: lee quién está logueado del
/// token y entrega el cajón de error del formato común.
/// </summary>
public abstract class BuhoServiceBase : ServiceErrorBase
{
    /// <summary>
    /// Held for the service's lifetime; the current request is read through it on every access, so
    /// Alias and Usuario always reflect the request in progress.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    protected BuhoServiceBase(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// El alias del usuario (lo que va a la auditoría), sacado del token.
    /// </summary>
    protected string Alias => _httpContextAccessor.HttpContext?.User?.Claims
        .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// El número de usuario, sacado del token (0 si no viene).
    /// </summary>
    protected short Usuario
    {
        get
        {
            // Missing context, missing claim or a non-numeric value all end as null here, and
            // TryParse turns them into 0.
            var numero = _httpContextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value;

            // A value outside the short range, such as "40000", also fails TryParse and yields 0,
            // which SinSesion treats as no session.
            return short.TryParse(numero, out var u) ? u : (short)0;
        }
    }

    /// <summary>
    /// El error de negocio esperable, en el cajón del formato común.
    /// Lo inesperado (base ocupada, servidor lento) lo traduce
    /// FallaInesperada.
    /// </summary>
    protected static ErrorModelDTO Error(string codigo, string mensaje, int status)
    {
        return new ErrorModelDTO
        {
            ErrorTitle = codigo,
            Detail = mensaje,
            StatusCode = status
        };
    }

    /// <summary>
    /// Atajo para devolver una respuesta en falla, con el cajón puesto.
    /// </summary>
    protected static T Falla<T>(string codigo, string mensaje, int status)
        where T : IResponseModelDTO, new()
    {
        // T needs a parameterless constructor so each caller gets its own response type with
        // Success false and the error filled in.
        var respuesta = new T();
        respuesta.Success = false;
        respuesta.Error = Error(codigo, mensaje, status);
        return respuesta;
    }

    /// <summary>
    /// Lo que va en el catch de cada método de los Service de Búho V2.
    /// Siempre deja anotado el error en el log y devuelve:
    ///
    /// - si es un bloqueo o deadlock de Firebird o Postgres → "BASE_OCUPADA",
    ///   para que el móvil avise sin tener que escribir el texto a mano;
    /// - si el servidor no responde a tiempo → "SERVIDOR_LENTO";
    /// - cualquier otra cosa → "ERROR_INTERNO" con el mensaje para el
    ///   usuario o, si no hay, el aviso genérico.
    /// </summary>
    /// <param name="ex">La excepción que se atrapó.</param>
    /// <param name="contexto">
    /// Un rótulo corto del método, que es lo que queda anotado en el log
    /// para saber de dónde vino.
    /// </param>
    /// <param name="accion">
    /// Cómo se nombra lo que se estaba por hacer, para cuando sale
    /// "No se pudo &lt;acción&gt;. Probá de nuevo.".
    /// </param>
    protected static T FallaInesperada<T>(Exception ex, string contexto, string accion)
        where T : IResponseModelDTO, new()
    {
        // Logged before any mapping, so lock conflicts and timeouts also leave a trace with the
        // context label.
        logger.Error(ex, "BuhoV2 {Contexto}", contexto);

        // Computed up front but only used in the ERROR_INTERNO branch; the lock and timeout
        // branches always use their fixed texts.
        var texto = ServiceErrorBase.ObtenerMensajeUsuario(ex);

        // Bloqueo de la base: otro operario está grabando sobre lo mismo.
        if (ex is FbException fb && (fb.ErrorCode == 335544336 /* TRANSACTION_DEADLOCK */
                                  || fb.ErrorCode == 335544345 /* LOCK_CONFLICT */)
            || ex is PostgresException pg && (pg.SqlState == "40P01"      /* deadlock_detected */
                                           || pg.SqlState == "55P03"))    /* lock_not_available */
        {
            // Both Firebird codes and both Postgres SQLSTATEs map to 409, so the app can offer a
            // retry without parsing driver messages.
            return Falla<T>("BASE_OCUPADA",
                "Otro operario está grabando sobre lo mismo. Probá de nuevo en unos segundos.", 409);
        }

        // OperationCanceledException also covers TaskCanceledException, so a cancelled request
        // reports SERVIDOR_LENTO with 504, not ERROR_INTERNO.
        if (ex is TimeoutException or OperationCanceledException)
        {
            return Falla<T>("SERVIDOR_LENTO",
                "El servidor tardó demasiado en responder. Probá de nuevo.", 504);
        }

        // El mensaje para el usuario si lo hay; si no, el aviso genérico.
        return Falla<T>("ERROR_INTERNO",
            string.IsNullOrWhiteSpace(texto)
                ? $"No se pudo {accion}. Probá de nuevo."
                : texto,
            500);
    }

    /// <summary>
    /// Llamado antes de tocar nada: si el token no trae alias o el número de
    /// usuario no es positivo, devuelve true con el error de sesión vencida.
    /// </summary>
    protected bool SinSesion(out ErrorModelDTO error)
    {
        // The error is always assigned, because out parameters must be set; callers only use it
        // when this returns true.
        error = Error("SESION_VENCIDA", "Tu sesión venció. Volvé a ingresar.", 401);
        // Usuario is 0 when the claim is missing or unparsable, so "<= 0" catches both cases as
        // well as negative numbers.
        return string.IsNullOrEmpty(Alias) || Usuario <= 0;
    }

    /// <summary>
    /// Lee el depósito, el punto de venta y el nombre del usuario. El nombre
    /// puede traer espacios de relleno, por eso se recorta. Sin datos,
    /// devuelve null.
    /// </summary>
    protected static async Task<(short Deposito, short Ptovta, string Nombre)?> DatosUsuarioAsync(SabioDbContext.SabioDbContext db, short usuario)
    {
        var fila = await db.Usuarios.AsNoTracking()
            .Where(x => x.Numero == usuario)
            .Select(x => new { x.Deposi, x.Ptovta, x.Nombre })
            .FirstOrDefaultAsync();

        // Ptovta null becomes 0 and Nombre null becomes empty, so callers only need to check the
        // whole tuple for null.
        return fila == null
            ? null
            : (fila.Deposi, fila.Ptovta ?? 0, (fila.Nombre ?? string.Empty).Trim());
    }

    /// <summary>
    /// Corre una transacción de base de datos dentro de la estrategia de
    /// ejecución del contexto, que puede reintentar ante fallas transitorias.
    /// Antes de cada intento limpia el ChangeTracker, para no arrastrar
    /// entidades de un intento anterior, y al terminar siempre libera la
    /// transacción. El cuerpo recibe la transacción y hace commit al final.
    /// </summary>
    public static Task<T> EnTransaccionAsync<T>(
        SabioDbContext.SabioDbContext db,
        Func<IDbContextTransaction?, Task<T>> trabajo)
    {
        // The strategy may run the lambda more than once, so everything the body does must be
        // repeatable from scratch.
        var estrategia = db.Database.CreateExecutionStrategy();
        return estrategia.ExecuteAsync(async () =>
        {
            // Clearing first means a retry does not save entities left over from the failed
            // attempt alongside the new ones.
            db.ChangeTracker.Clear();
            var tx = await db.Database.BeginTransactionAsync();
            try
            {
                // The body must commit itself; disposing an uncommitted transaction rolls it back,
                // so returning without commit discards the work.
                return await trabajo(tx);
            }
            finally
            {
                if (tx != null)
                    await tx.DisposeAsync();
            }
        });
    }

    /// <summary>
    /// Parte un texto en sus partes: corta por los separadores (';' si no se
    /// dan), recorta espacios, descarta vacíos, pasa a mayúsculas y se queda
    /// con la forma única de cada uno.
    /// </summary>
    protected static List<string> Lista(string texto, params char[] separadores)
    {
        // With no separators given the split uses ';'; for example, " a; b ;;A" becomes ["A",
        // "B"].
        var corte = separadores.Length == 0 ? new[] { ';' } : separadores;

        // Null input becomes an empty list; Distinct runs after upper-casing, so "a" and "A" count
        // as one entry.
        return (texto ?? string.Empty)
            .Split(corte, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToUpperInvariant())
            .Where(x => x.Length > 0)
            .Distinct()
            .ToList();
    }

}
