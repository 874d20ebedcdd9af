using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Memoria;

public sealed class SelrovikMemoria
{
    private readonly SabioAPI.Services.ISabioDbContextFactory _dbFactory;

    // Topes de la memoria (defensa en profundidad), centralizados para que
    // la herramienta pública y la MCP no diverjan. La cantidad de recuerdos, el texto de
    // un recuerdo y su detalle.
    public const int MaxRecuerdos = 150;
    public const int MaxTexto = 250;
    public const int MaxDetalle = 1500;

    /// <summary>Alcances que guarda Selrovik (Memoria_Selrovik.md, "Permisos de guardar").</summary>
    public const string AlcanceUsuario = "usuario";
    public const string AlcanceEmpresa = "empresa";
    public const string AlcanceGrupo = "grupo";

    /// <summary>
    /// Tipos de recuerdo (Memoria_Selrovik.md): quedan unidos en la misma caja —
    /// cada uno donde mejor es para el consumo al que va.
    /// </summary>
    public const string TipoPreferencia = "preferencia";
    public const string TipoCorreccion = "correccion";
    public const string TipoComoTrabajamos = "como_trabajamos";
    public const string TipoReferencia = "referencia";
    public const string TipoTrabajo = "trabajo";

    /// <summary>Recuerdos de trabajo en curso: viven 30 días desde su última vez.</summary>
    public static readonly TimeSpan VenceTrabajo = TimeSpan.FromDays(30);
    /// <summary>Tipos válidos.</summary>
    public static readonly string[] Tipos =
        [TipoPreferencia, TipoCorreccion, TipoComoTrabajamos, TipoReferencia, TipoTrabajo];

    /// <summary>Código de la memoria de un grupo de permisos.</summary>
    public static string CodigoGrupo(short grupo) =>
        "HKMG" + (grupo < 0 ? $"N{-grupo:00000}" : $"{grupo:000000}");

    public SelrovikMemoria(SabioAPI.Services.ISabioDbContextFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>Un recuerdo tal como está serializado — con identificador y breve explicación.</summary>
    public sealed record Recuerdo(
        string Texto,
        DateTime Fecha,
        string? Autor = null,
        string? Id = null,
        string? Tipo = null,
        string? Detalle = null,
        DateTime? Actualizado = null)
    {
        /// <summary>Clave para editar en su lugar: el identificador del recuerdo.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string Clave => !string.IsNullOrWhiteSpace(Id) ? Id! : IdDe(Texto);
        /// <summary>Los recuerdos de trabajo en curso viven 30 días desde su última vez.</summary>
        public bool Vencido(DateTime ahora) =>
            Tipo == TipoTrabajo && ahora - (Actualizado ?? Fecha) > VenceTrabajo;
    }

    /// <summary>Identificador estable del texto (sha1 recortado) para editar en su lugar.</summary>
    public static string IdDe(string texto)
    {
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(texto.Trim().ToLowerInvariant()));
        // Only the first six hex characters of the SHA1 are kept, so two different texts can share
        // an id; because the text is trimmed and lowercased first, "Pagar IVA " and "pagar iva"
        // get the same id.
        return Convert.ToHexString(hash)[..6].ToLowerInvariant();
    }

    /// <summary>
    /// Código de la memoria (longitud fija): empresa (HKMEMPRESA), por cliente
    /// (HKMC, numerador PEDCLI_PED), por vendedor (HKMV, VENDEDOR), por proveedor
    /// (HKMP, PROVIMAE_COD) y personal de quien pregunta, para el resto (HKMI+nro).
    /// </summary>
    public static string? Codigo(global::RalbeTia.Sdk.Permissions.AgentPrincipal principal, int numeroUsuario, string alcance)
    {
        if (alcance == AlcanceEmpresa)
            return CodigoEmpresa;
        // A principal of any type gets a personal code only for numbers 1 to 999999, so "HKM" plus
        // one letter plus six digits keeps every code ten characters long, the same as HKMEMPRESA
        // and HKMPROPUES; a user outside that range has no personal memory and callers get null.
        if (numeroUsuario <= 0 || numeroUsuario > 999999)
            return null;

        var tipo = principal.TipoUsuario.Trim() switch
        {
            "1" => 'C',
            "2" => 'V',
            "3" => 'P',
            _ => 'I'
        };
        return $"HKM{tipo}{numeroUsuario:000000}";
    }

    private const string CodigoEmpresa = "HKMEMPRESA";

    /// <summary>Cola de recuerdos propuestos por Selrovik (auditoría: guardado con confirmación).</summary>
    public const string CodigoPropuestos = "HKMPROPUES";

    /// <summary>Lee los recuerdos guardados de un alcance; vacío si no hay nada. Un error de la base se propaga.</summary>
    public async Task<List<Recuerdo>> LeerAsync(string alias, string codigo, CancellationToken ct)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        return Recuerdos(await db.Parametros.AsNoTracking().Where(p => p.Codigo == codigo).Select(p => p.Memo1).FirstOrDefaultAsync(ct));
    }

    /// <summary>
    /// Lee varias memorias (empresa + usuario + memorias de los grupos efectivos)
    /// en una sola consulta: código → texto tal cual. Los códigos sin memoria no aparecen.
    /// </summary>
    public async Task<Dictionary<string, string>> LeerMemosAsync(
        string alias, IReadOnlyCollection<string> codigos, CancellationToken ct)
    {
        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            // ToDictionaryAsync throws on a repeated Codigo; that, like any database failure,
            // lands in the catch and the caller sees no memories at all rather than an error.
            return await db.Parametros.AsNoTracking()
                .Where(p => codigos.Contains(p.Codigo))
                .ToDictionaryAsync(p => p.Codigo, p => p.Memo1, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Warning(ex, "Selrovik: no se pudo leer la memoria de {Alias}", alias);
            return [];
        }
    }

    /// <summary>Lista de la memoria guardada; ningún registro hay si está vacía o corrupta.</summary>
    public static List<Recuerdo> Recuerdos(string? memo)
    {
        if (string.IsNullOrWhiteSpace(memo))
            return [];
        try
        {
            // Los recuerdos de trabajo en curso que pasaron los 30 días sin repetirse no se
            // muestran.
            var hoy = DateTime.Now;
            // Expired work notes are filtered on read, not deleted, so they stay in the stored
            // text until the next save rewrites the list without them.
            return (JsonSerializer.Deserialize<List<Recuerdo>>(memo) ?? [])
                .Where(r => !r.Vencido(hoy))
                .ToList();
        }
        catch (JsonException)
        {
            // A corrupt memo reads as empty; a later save over it replaces the corrupt text
            // entirely.
            return [];
        }
    }

    /// <summary>
    /// Guarda los recuerdos de un alcance. La memoria es chica a propósito:
    /// cuando pasa de <see cref="MaxRecuerdos"/> hay que olvidar o fusionar antes de
    /// sumar. Devuelve null si quedó guardado, o el aviso para el lector.
    /// </summary>
    public async Task<string?> GuardarAsync(
        string alias, string codigo, string alcance, List<Recuerdo> recuerdos, CancellationToken ct)
    {
        // Only the list handed in is checked against the cap, and the caller must trim or merge
        // before calling; over the cap nothing is written and the message is returned instead of
        // null.
        if (recuerdos.Count > MaxRecuerdos)
            return $"Ya hay {MaxRecuerdos} recuerdos de {alcance}: olvidá los que ya no sirven " +
                   "(o juntá dos que digan lo mismo) antes de sumar otro.";
        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            var parametro = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo, ct);
            if (parametro is null)
            {
                // A new row borrows the first company number found, falling back to 1 when the
                // company table is empty.
                var empresa = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct);
                parametro = new ParametrosModel
                {
                    Empres = empresa ?? 1,
                    Codigo = codigo,
                    Descri = "Selrovik: memoria de " + alcance
                };
                db.Parametros.Add(parametro);
            }
            // PARAMETRO.MEMO1 es CHAR (Firebird): un emoji o un acento
            // "sustituye varios bytes" y el índice nunca más se leería.
            parametro.Memo1 = SabioAPI.Services.FirebirdIso88591Text.Sanear(JsonSerializer.Serialize(recuerdos));
            await db.SaveChangesAsync(ct);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Error(ex, "Selrovik: no se pudo guardar la memoria {Codigo} de {Alias}", codigo, alias);
            return "No se pudo guardar en la base de la empresa.";
        }
    }

    /// <summary>
    /// Pasa las propuestas aprobadas a la memoria de la empresa y deja la cola vacía.
    /// Las que repiten un texto ya guardado no se suman.
    /// </summary>
    public async Task IncorporarPropuestosAsync(
        string alias, List<Recuerdo> propuestos, CancellationToken ct)
    {
        List<Recuerdo> empresa;
        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            empresa = Recuerdos(await db.Parametros.AsNoTracking()
                .Where(p => p.Codigo == CodigoEmpresa)
                .Select(p => p.Memo1)
                .FirstOrDefaultAsync(ct));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Warning(ex, "Selrovik: no se pudo leer la memoria de {Alias}", alias);
            return;
        }
        // Duplicates are matched on the whole text ignoring case, not on the six-character id, and
        // only against memory already stored, so two identical proposals in the same batch are
        // both added.
        empresa.AddRange(propuestos.Where(p =>
            !empresa.Any(r => string.Equals(r.Texto, p.Texto, StringComparison.OrdinalIgnoreCase))));

        // Hay 150 lugares en total: si entran más de los que caben, se olvidan los más viejos.
        // Sólo se vacía la cola si el guardado alcanzó (si topa, las propuestas no se pierden).
        var aviso = await GuardarAsync(
            alias,
            CodigoEmpresa,
            AlcanceEmpresa,
            empresa.TakeLast(MaxRecuerdos).ToList(),
            ct);
        // The queue is emptied only after the company save succeeded, so a failed save leaves the
        // proposals waiting for another try.
        if (aviso is null)
            await GuardarAsync(alias, CodigoPropuestos, "propuestos", [], ct);
    }

    /// <summary>
    /// Grupos de permisos de quien pregunta: Selrovik no se acuerda "todos los grupos"
    /// como memoria, sino los grupos a los que el usuario está asignado en USUXGRU.
    /// Leídos del lado servidor, por el Usuario dueño de la conexión (nunca por el habla).
    /// </summary>
    public async Task<List<GrupoDePermisos>> GruposDelUsuarioAsync(
        string alias, global::RalbeTia.Sdk.Permissions.AgentPrincipal principal,
        int numeroUsuario, CancellationToken ct)
    {
        // Clientes, vendedores y proveedores (TipoUsuario 1, 2 y 3) no toman la memoria
        // de ningún grupo de permisos.
        var tipo = principal.TipoUsuario.Trim();
        // Group membership is keyed by a short, so user numbers above 32767 return no groups
        // rather than overflowing the cast below.
        if (tipo is "1" or "2" or "3" || numeroUsuario is <= 0 or > short.MaxValue)
            return [];
        try
        {
            short numero = (short)numeroUsuario;
            await using var db = _dbFactory.CreateDbContext(alias);
            return await db.Usuxgru.AsNoTracking()
                .Where(x => x.Usuari == numero)
                .Join(db.Grupos.AsNoTracking(), x => x.Grupo, g => g.Numero, (x, g) => g)
                .OrderBy(g => g.Nombre)
                .Select(g => new GrupoDePermisos(g.Numero, g.Nombre ?? string.Empty))
                .ToListAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Warning(ex, "Selrovik: no se pudieron leer los grupos del usuario {Usuario} de {Alias}",
                numeroUsuario, alias);
            // A read failure yields no groups, so the user simply loses group memories for this
            // request instead of getting an error.
            return [];
        }
    }

    /// <summary>Grupos de permisos del sistema, por nombre.</summary>
    public async Task<List<GrupoDePermisos>> GruposAsync(string alias, CancellationToken ct)
    {
        // Unlike the other readers this one does not catch database errors, so they reach the
        // caller.
        await using var db = _dbFactory.CreateDbContext(alias);
        return await db.Grupos.AsNoTracking()
            .OrderBy(g => g.Nombre)
            .Select(g => new GrupoDePermisos(g.Numero, g.Nombre ?? string.Empty))
            .ToListAsync(ct);
    }

    /// <summary>Un grupo del sistema (numeración de permisos; Memoria_Selrovik.md, "Grupo efectivo y memoria del grupo").</summary>
    public sealed record GrupoDePermisos(short Numero, string Nombre);
}
