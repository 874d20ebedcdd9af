/*
 * Saves the Comprobantes circuit text into the REGLACOMPR parameter row, with helpers for
 * building, copying and mapping comprobante and use-case records and for loading the CAE
 * certificate. The save resolves the caller's alias from the JWT, checks the modify-parameters
 * permission and the length limit, and only then opens a tenant-specific context. It writes
 * Texto1, invalidates the cached configuration for that alias, and inserts a log entry, in that
 * order. Other helpers parse the semicolon-separated behaviour list, read GEN_TAL sequence values
 * over one connection, and load a PFX by trying several passwords in turn.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using Comunes;
using SabioAPI.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Text.RegularExpressions;

namespace SabioAPI.Services;

/// <summary>
/// Operaciones de administración del módulo Comprobantes (Configuración) contra Sabio.
/// El circuito del módulo vive en el parámetro REGLACOMPR (campo Texto1). La grabación
/// requiere el permiso MODIPARAME y deja registro en <c>Logs</c>.
/// </summary>
public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
{
    /// <inheritdoc />
    public async Task<ComprobanteOpResultDTO> GrabarCircuitoAsync(string circuito, CancellationToken cancellationToken = default)
    {
        // The alias selects the tenant database and is the subject of the permission check, so a
        // missing alias ends the call before any database work.
        var alias = TryGetAliasFromJwt();
        if (string.IsNullOrEmpty(alias))
        {
            return Fallo(CreateUnauthorizedError());
        }

        var tiene = await _sistemaConfigService.TienePermisoAsync(alias, PermisoModiParametros);
        if (!tiene)
        {
            return Fallo(SinPermiso(PermisoModiParametros, "cambiar el circuito de comprobantes"));
        }

        // The length check runs after the permission check, so a caller without permission gets
        // the permission error even for oversized text, and oversized text never reaches the
        // database.
        if (circuito.Length > TopeCircuito)
        {
            return Fallo(CreateParameterError(
                $"El circuito quedó en {circuito.Length} caracteres y el tope es {TopeCircuito}."));
        }

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);

        try
        {
            // When no REGLACOMPR row exists, one is created for the number of the first company
            // the query returns; if Empresas is empty, that is the default value of the number's
            // type.
            var parametro = await db.Parametros.FirstOrDefaultAsync(x => x.Codigo == CircuitoCodigo, cancellationToken);
            if (parametro is null)
            {
                var empresaActiva = await db.Empresas.Select(e => e.Numero).FirstOrDefaultAsync(cancellationToken);
                parametro = new ParametrosModel
                {
                    Empres = empresaActiva,
                    Codigo = CircuitoCodigo,
                    Descri = "Regla de Uso de Comprobantes",
                    Numer1 = 0m,
                    Numer2 = 0m,
                    Boole1 = false
                };
                db.Parametros.Add(parametro);
            }

            // The whole circuit text replaces Texto1 on both new and existing rows; nothing is
            // merged with the previous value.
            parametro.Texto1 = circuito;
            await db.SaveChangesAsync(cancellationToken);

            // Invalidation follows SaveChanges so that later reads of the configuration see the
            // new circuit; the log entry is written last.
            await _sistemaConfigService.InvalidarConfiguracionAsync(alias);
            await TryInsertLogAsync(db, PermisoModiParametros, $"Circuito de comprobantes: {circuito}", CircuitoCodigo, cancellationToken);
            return ComprobanteOpResultDTO.Ok();
        }
        catch (Exception ex)
        {
            // This handler covers the lookup, the save, the invalidation and the log insert, so a
            // failure after SaveChanges still returns a failed result although the new circuit is
            // already stored.
            MyLogger.logger.Error(ex, nameof(GrabarCircuitoAsync));
            return Fallo(CreateGenericError("No se pudo grabar el circuito", ex, TopeCircuito));
        }
    }


    /// <summary>
    /// Lee los valores de GEN_TAL* de varios talonarios en una sola conexión.
    /// Solo se devuelven los valores mayores que cero.
    /// </summary>
    private async Task<Dictionary<short, int>> LeerGenTalBatchAsync(
        SabioDbContext.SabioDbContext db,
        IEnumerable<short> numeros,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<short, int>();
        // Duplicates are removed so each sequence is read once; an empty input returns an empty
        // dictionary without touching the connection.
        var distintos = numeros.Distinct().ToList();
        if (distintos.Count == 0)
        {
            return result;
        }

        var conn = db.Database.GetDbConnection();
        // This flag records whether this method opened the connection. Only then does it close it,
        // so a connection the caller already had open stays open afterwards.
        var owned = false;
        if (conn.State != ConnectionState.Open)
        {
            await conn.OpenAsync(cancellationToken);
            owned = true;
        }

        try
        {
            foreach (var n in distintos)
            {
                var v = await ReadGenTalAsync(db, n, cancellationToken);
                // Sequences reading zero (an invalid name or a missing sequence) or a negative
                // value are left out, so a missing key means no positive value was found.
                if (v > 0)
                {
                    result[n] = v;
                }
            }
        }
        finally
        {
            if (owned)
            {
                await conn.CloseAsync();
            }
        }

        return result;
    }

    /// <summary>Valor del "comportamiento" <paramref name="clave"/> dentro de la lista compuesta (A;B=2;C).</summary>
    /// <returns>null si la clave no está; "SI" si figura sin valor; si no, el valor que sigue al =.</returns>
    private static string? LeerValorCompor(string? compor, string clave)
    {
        if (string.IsNullOrWhiteSpace(compor))
        {
            return null;
        }

        // Example: for compor "A; B=2 ;C" and clave "b", the parts are "A", "B=2" and "C"; "B=2"
        // has '=' at position 1, its code "B" matches ignoring case, and "2" is returned. Clave
        // "C" returns "SI".
        foreach (var parte in compor.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // An entry that starts with '=' has pos 0, so the whole entry, such as "=5", is
            // treated as the code.
            var pos = parte.IndexOf('=');
            var cod = (pos > 0 ? parte[..pos] : parte).Trim();
            if (!string.Equals(cod, clave, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The first matching entry wins when a key appears more than once.
            return pos > 0 ? parte[(pos + 1)..].Trim() : "SI";
        }

        return null;
    }

    /// <summary>
    /// Counts non-empty trimmed entries, duplicates included: "A;;B; " gives 2.
    /// </summary>
    private static int ContarComportamientos(string? compor) =>
        string.IsNullOrWhiteSpace(compor)
            ? 0
            : compor.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;

    /// <summary>
    /// Código del caso de uso de un comprobante: el prefijo según la tabla del comprobante,
    /// más su código en mayúsculas.
    /// </summary>
    private static string UsecaseCodigoForTabla(string? tabla, string codigo)
    {
        // Example: tabla "movnocontables" and codigo " fa " give "CNOCON-FA"; a null or any other
        // tabla gives "COMPRO-FA".
        var sufijo = codigo.Trim().ToUpperInvariant();
        return string.Equals(tabla, "MOVNOCONTABLES", StringComparison.OrdinalIgnoreCase)
            ? $"CNOCON-{sufijo}"
            : $"COMPRO-{sufijo}";
    }

    /// <summary>
    /// Builds a new, untracked entity with starting values: MOVCONTABLES table, "+" signs, no
    /// balance or stock effect, and an empty behaviour list.
    /// </summary>
    private static ComprobantesModel CrearComprobantePorDefecto(string codigo) => new()
    {
        Codigo = codigo,
        Descri = "Nuevo comprobante",
        Tipo = 1,
        Afesal = false,
        Signo = "+",
        Afestk = false,
        Sigstk = "+",
        Tabla = "MOVCONTABLES",
        Libiva = 3,
        Deducc = 0,
        Tipcue = 1,
        Detall = 1,
        Aplica = 1,
        Forpag = 1,
        Tipnum = 1,
        Compor = ""
    };

    /// <summary>
    /// Copies every listed field except Codigo, which takes the new code. The result is a new
    /// object that must be added to a context to be stored.
    /// </summary>
    private static ComprobantesModel CloneComprobante(ComprobantesModel src, string nuevoCodigo) => new()
    {
        Codigo = nuevoCodigo,
        Descri = src.Descri,
        Tipo = src.Tipo,
        Afesal = src.Afesal,
        Signo = src.Signo,
        Afestk = src.Afestk,
        Sigstk = src.Sigstk,
        Etique = src.Etique,
        Titulo = src.Titulo,
        Captio = src.Captio,
        Label = src.Label,
        Libiva = src.Libiva,
        Deducc = src.Deducc,
        Tipcue = src.Tipcue,
        Detall = src.Detall,
        Aplica = src.Aplica,
        Forpag = src.Forpag,
        Compor = src.Compor,
        Obser1 = src.Obser1,
        Obser2 = src.Obser2,
        Obser3 = src.Obser3,
        Percep = src.Percep,
        Retenc = src.Retenc,
        Tipnum = src.Tipnum,
        Letra = src.Letra,
        Contra = src.Contra,
        Tabla = src.Tabla,
        Estilo = src.Estilo,
        Cprstk = src.Cprstk,
        Sigcpr = src.Sigcpr,
        Presup = src.Presup,
        Aferea = src.Aferea,
        Sigrea = src.Sigrea,
        Descpr = src.Descpr
    };

    /// <summary>
    /// Nodo is set to the new code instead of being copied, so the clone's node points at itself
    /// rather than at the source record.
    /// </summary>
    private static UsecaseModel CloneUsecase(UsecaseModel src, string nuevoCodigo) => new()
    {
        Codigo = nuevoCodigo,
        Descri = src.Descri,
        Bloque = src.Bloque,
        Rama = src.Rama,
        Label = src.Label,
        Esnodo = src.Esnodo,
        Nodo = nuevoCodigo,
        Formul = src.Formul,
        Parame = src.Parame,
        Image1 = src.Image1,
        Image2 = src.Image2,
        Oculta = src.Oculta,
        Webmnu = src.Webmnu,
        Weburl = src.Weburl,
        Config = src.Config
    };

    /// <summary>
    /// Plain one-to-one copy of the entity fields into the DTO, with no trimming or defaults.
    /// </summary>
    private static ComprobanteTipoDTO MapToDto(ComprobantesModel c) => new()
    {
        Codigo = c.Codigo,
        Descri = c.Descri,
        Tipo = c.Tipo,
        Afesal = c.Afesal,
        Signo = c.Signo,
        Afestk = c.Afestk,
        Sigstk = c.Sigstk,
        Etique = c.Etique,
        Titulo = c.Titulo,
        Captio = c.Captio,
        Label = c.Label,
        Libiva = c.Libiva,
        Deducc = c.Deducc,
        Tipcue = c.Tipcue,
        Detall = c.Detall,
        Aplica = c.Aplica,
        Forpag = c.Forpag,
        Compor = c.Compor,
        Obser1 = c.Obser1,
        Obser2 = c.Obser2,
        Obser3 = c.Obser3,
        Percep = c.Percep,
        Retenc = c.Retenc,
        Tipnum = c.Tipnum,
        Letra = c.Letra,
        Contra = c.Contra,
        Tabla = c.Tabla,
        Estilo = c.Estilo,
        Cprstk = c.Cprstk,
        Sigcpr = c.Sigcpr,
        Presup = c.Presup,
        Aferea = c.Aferea,
        Sigrea = c.Sigrea,
        Descpr = c.Descpr
    };

    /// <summary>
    /// Codigo is not copied, so the entity keeps its key. Single-character fields keep only their
    /// first character: Signo "-x" becomes "-". Empty Signo and Sigstk fall back to "+", while
    /// empty Letra, Sigcpr and Sigrea become null.
    /// </summary>
    private static void MapDtoToEntity(ComprobanteTipoDTO d, ComprobantesModel c)
    {
        c.Descri = d.Descri;
        c.Tipo = d.Tipo;
        c.Afesal = d.Afesal;
        c.Signo = string.IsNullOrEmpty(d.Signo) ? "+" : d.Signo[..1];
        c.Afestk = d.Afestk;
        c.Sigstk = string.IsNullOrEmpty(d.Sigstk) ? "+" : d.Sigstk[..1];
        c.Etique = d.Etique;
        c.Titulo = d.Titulo;
        c.Captio = d.Captio;
        c.Label = d.Label;
        c.Libiva = d.Libiva;
        c.Deducc = d.Deducc;
        c.Tipcue = d.Tipcue;
        c.Detall = d.Detall;
        c.Aplica = d.Aplica;
        c.Forpag = d.Forpag;
        c.Compor = d.Compor;
        c.Obser1 = d.Obser1;
        c.Obser2 = d.Obser2;
        c.Obser3 = d.Obser3;
        c.Percep = d.Percep;
        c.Retenc = d.Retenc;
        c.Tipnum = d.Tipnum;
        c.Letra = string.IsNullOrEmpty(d.Letra) ? null : d.Letra[..1];
        // Contra keeps at most three characters: "ABCDE" becomes "ABC", and "AB" stays "AB".
        c.Contra = string.IsNullOrEmpty(d.Contra) ? null : (d.Contra.Length >= 3 ? d.Contra[..3] : d.Contra);
        c.Tabla = d.Tabla;
        c.Estilo = d.Estilo;
        c.Cprstk = d.Cprstk;
        c.Sigcpr = string.IsNullOrEmpty(d.Sigcpr) ? null : d.Sigcpr[..1];
        c.Presup = d.Presup;
        c.Aferea = d.Aferea;
        c.Sigrea = string.IsNullOrEmpty(d.Sigrea) ? null : d.Sigrea[..1];
        c.Descpr = d.Descpr;
    }

    /// <summary>
    /// Lee el valor actual de la secuencia GEN_TAL{n}. Devuelve 0 si el nombre no es válido
    /// o la secuencia no existe.
    /// </summary>
    private async Task<int> ReadGenTalAsync(
        SabioDbContext.SabioDbContext db,
        short numeroTalonario,
        CancellationToken cancellationToken)
    {
        var name = $"GEN_TAL{numeroTalonario}";
        // The name is built from a short, so only a negative number fails the pattern: for -5 the
        // name "GEN_TAL-5" contains '-', and 0 is returned without querying.
        if (!Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.CultureInvariant))
        {
            return 0;
        }

        // Existence is checked first, so a missing sequence returns 0 instead of reaching
        // ActualAsync.
        if (!await _generadores.ExisteAsync(db, name, cancellationToken))
        {
            return 0;
        }

        return await _generadores.ActualAsync(db, name, cancellationToken);
    }

    /// <summary>
    /// Carga el PFX probando <paramref name="password"/>, la cadena vacía y la contraseña
    /// por defecto (<see cref="CaeCertPasswordDefault"/>).
    /// </summary>
    private static X509Certificate2? CargarPfx(byte[] bytes, string? password, out string motivo)
    {
        // EphemeralKeySet is not supported on macOS, so there the key is loaded with Exportable
        // alone.
        var flags = OperatingSystem.IsMacOS()
            ? X509KeyStorageFlags.Exportable
            : X509KeyStorageFlags.EphemeralKeySet | X509KeyStorageFlags.Exportable;

        // Candidates are tried in order: the supplied password if not empty, then the empty
        // string, then the default password. The first one that loads wins, and motivo is empty on
        // success.
        var candidatas = new List<string>();
        if (!string.IsNullOrEmpty(password))
        {
            candidatas.Add(password);
        }

        candidatas.Add(string.Empty);
        candidatas.Add(CaeCertPasswordDefault);

        Exception? ultimaEx = null;
        foreach (var clave in candidatas)
        {
            try
            {
                var cert = X509CertificateLoader.LoadPkcs12(bytes, clave, flags);
                motivo = string.Empty;
                return cert;
            }
            catch (Exception ex)
            {
                ultimaEx = ex;
            }
        }

        // Only the last exception is logged. The message depends on whether the bytes look like
        // PKCS#12 and, if they do, on whether a password was supplied.
        MyLogger.logger.Error(ultimaEx, "SubirCaeCertAsync: no se pudo importar el PFX");
        motivo = EsProbablePkcs12(bytes)
            ? string.IsNullOrEmpty(password) ? "El certificado está protegido con contraseña. Ingrésela e intente de nuevo." : "La contraseña no abre el certificado. Verifíquela e intente de nuevo."
            : "El archivo no parece un certificado PFX/P12 válido.";
        return null;
    }

    /// <summary>Un PFX arranca con una SEQUENCE DER (0x30) de longitud en forma larga.</summary>
    private static bool EsProbablePkcs12(byte[] bytes) => bytes.Length > 4 && bytes[0] == 0x30 && bytes[1] >= 0x80;

    /// <summary>
    /// Metadatos del certificado guardado; indica si el sujeto contiene el CUIT de la empresa.
    /// </summary>
    private static CaeCertMetaDTO MapCaeCertMeta(ParametrosModel? par, string? cuitEmpresa)
    {
        // Dashes are stripped before comparison: "12-34-5" becomes "12345". ContieneCuitEmpresa is
        // true only when both the CUIT and the subject are non-empty and the subject contains the
        // CUIT with an ordinal match.
        var cuit = (cuitEmpresa ?? "").Replace("-", "", StringComparison.Ordinal);
        var sujeto = par?.Texto1;
        return new CaeCertMetaDTO
        {
            Success = true,
            TieneCertificado = par is not null && !string.IsNullOrEmpty(par.Memo1),
            Sujeto = sujeto,
            Vencimiento = par?.Fecha2,
            CuitEmpresa = string.IsNullOrEmpty(cuit) ? null : cuit,
            ContieneCuitEmpresa = !string.IsNullOrEmpty(cuit) && !string.IsNullOrEmpty(sujeto) && sujeto.Contains(cuit, StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// These are the four Tabla values. UsecaseCodigoForTabla treats only MOVNOCONTABLES specially,
    /// and the other three get the COMPRO- prefix.
    /// </summary>
    private static readonly string[] TablasValidas = ["MOVCONTABLES", "MOVNOCONTABLES", "CANCELATORIOS", "MOV_ARTICULOS"];

    /// <summary>
    /// Builds an Info-level validation note whose Ambito is always "Comportamientos"; only the
    /// title and detail vary.
    /// </summary>
    internal static ComprobanteValidacionDTO AvisoComportamiento(string titulo, string detalle) => new()
    {
        Nivel = ComprobanteValidacionNivel.Info,
        Titulo = titulo,
        Detalle = detalle,
        Ambito = "Comportamientos",
    };
}
