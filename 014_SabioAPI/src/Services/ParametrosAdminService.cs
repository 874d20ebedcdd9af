/*
 * Handles listing, reading, creating, modifying and deleting PARAMETROS rows for the company of
 * the calling user. Each public method reads the user's Alias claim, checks a permission, opens a
 * DbContext for that alias and takes the company number from the first Empresas row. It then works
 * only on Parametros rows with that company number and the requested code. Codes are trimmed and
 * upper-cased before any lookup. Listing and reading return an empty list or null when the user
 * has no alias or no permission. The write operations return a ConfiguracionOpResultDTO with a
 * message instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using SabioAPI.Interfaces;

namespace SabioAPI.Services;

/// <summary>
/// Caso de uso ABMPARAMET: consulta, alta, baja y modificación de una fila de PARAMETROS — los
/// parámetros generales de la empresa (<c>PARAMETROS</c>).
///
/// Son filas identificadas por un código de hasta 10 caracteres, con una descripción y campos
/// de uso general (números, fechas, lógicos, textos, memos y configuración). Varios parámetros
/// se leen preguntando si la fila existe, así que la sola existencia de la fila ya puede
/// prender un comportamiento.
/// </summary>
public sealed class ParametrosAdminService : ServiceErrorBase, IParametrosAdminService
{
    /// <summary>
    /// Supplies the current user; that user's Alias claim selects both the database opened by the
    /// factory and the permissions that are checked.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService;

    /// <summary>
    /// VerificarAsync combines this base code with the ALTA, MODI or ELIM prefix through
    /// ObjAbmPermisos.DerivarCodigo to get the permission each write operation needs.
    /// </summary>
    private const string UseCaseParametros = "ABMPARAMET";

    /// <summary>Permiso que habilita listar y leer los parámetros.</summary>
    private const string PermisoLectura = "ABMPARAMET";

    // Largos de columna de PARAMETROS. Topar acá evita un error genérico de base y le dice al
    // cliente qué palito es.
    private const int LargoCodigo = 10;
    private const int LargoDescri = 40;
    private const int LargoTexto = 500;
    private const int LargoMemo = 20480;

    public ParametrosAdminService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService)
    {
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
    }

    /// <summary>
    /// Returns the value of the first claim of type "Alias", lower-cased, so the factory and the
    /// permission service always get the same casing. It returns null when there is no HTTP
    /// context, no user or no such claim.
    /// </summary>
    private string? Alias() =>
        _httpContextAccessor.HttpContext?.User?
            .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();

    private static string SinPermiso(string codigo, string accion) =>
        $"Su usuario no tiene permiso para {accion} (caso de uso {codigo}).";

    /// <summary>
    /// Returns null when the operation is allowed, otherwise the text to report. Callers treat any
    /// non-null result as a failure. If no permission code can be derived, it fails without asking
    /// the permission service.
    /// </summary>
    private async Task<string?> VerificarAsync(string alias, string prefijo, string accion)
    {
        var permiso = ObjAbmPermisos.DerivarCodigo(prefijo, UseCaseParametros);
        if (string.IsNullOrEmpty(permiso)) return "No se pudo determinar el permiso de la operación.";
        return await _sistemaConfigService.TienePermisoAsync(alias, permiso) ? null : SinPermiso(permiso, accion);
    }

    /// <summary>
    /// Deja una cadena recortada dentro del largo de su columna; vacía o en blanco queda null.
    /// </summary>
    private static string? Limitar(string? valor, int largo)
    {
        // Trimming happens before the cut, so surrounding spaces never use up the column length.
        // For example, "  abcd  " with largo 3 trims to "abcd" and is cut to "abc".
        if (string.IsNullOrWhiteSpace(valor)) return null;
        var limpio = valor.Trim();
        return limpio.Length <= largo ? limpio : limpio[..largo];
    }

    // ─── LISTAR ───

    public async Task<List<ParametroGeneralDTO>> ListarAsync(CancellationToken cancellationToken = default)
    {
        var alias = Alias();
        // A caller with no alias gets the same empty list as a company with no parameters.
        if (string.IsNullOrEmpty(alias)) return new List<ParametroGeneralDTO>();

        if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoLectura)) return new List<ParametroGeneralDTO>();

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        // The company is the Numero of the first Empresas row in this alias's database. FirstAsync
        // throws if Empresas has no rows.
        var emp = await db.Empresas.Select(e => e.Numero).FirstAsync(cancellationToken);
        // Mapear can be called here because it sits in the final Select. EF Core runs that
        // projection on the client after the rows are read.
        return await db.Parametros.AsNoTracking()
            .Where(p => p.Empres == emp)
            .OrderBy(p => p.Codigo)
            .Select(p => Mapear(p))
            .ToListAsync(cancellationToken);
    }

    // ─── LEER UNO ───

    public async Task<ParametroGeneralDetalleDTO?> LeerAsync(string codigo, CancellationToken cancellationToken = default)
    {
        // A null or blank code becomes empty and returns null before any permission check or
        // database access.
        codigo = (codigo ?? string.Empty).Trim().ToUpperInvariant();
        var alias = Alias();
        if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(codigo)) return null;
        if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoLectura)) return null;

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        // The code has already been normalized here; LeerDetalleAsync normalizes it again for
        // internal callers that pass raw codes.
        return await LeerDetalleAsync(db, codigo, cancellationToken);
    }

    /// <summary>
    /// Lee el detalle de un parámetro dentro de un DbContext ya abierto por quien llama.
    /// </summary>
    internal static async Task<ParametroGeneralDetalleDTO?> LeerDetalleAsync(
        SabioDbContext.SabioDbContext db, string codigo, CancellationToken cancellationToken = default)
    {
        codigo = (codigo ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(codigo)) return null;

        var emp = await db.Empresas.Select(e => e.Numero).FirstAsync(cancellationToken);
        // The lookup compares the stored Codigo with the trimmed, upper-cased code. The stored
        // value is trimmed again when it is copied into the DTO.
        var p = await db.Parametros.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Empres == emp && x.Codigo == codigo, cancellationToken);
        if (p is null) return null;

        // El catálogo del producto agrega el propósito, pero no limita la búsqueda: el parámetro
        // puede ser a medida de este cliente o no ser leído por nadie.
        var proposito = ConfiguracionCatalogo.Buscar(codigo);

        // If the Codigo column is null, the requested code is used instead.
        var dto = new ParametroGeneralDetalleDTO
        {
            Codigo = p.Codigo?.Trim() ?? codigo,
            Descri = p.Descri?.Trim() ?? string.Empty,
            Numer1 = p.Numer1, Numer2 = p.Numer2,
            Fecha1 = p.Fecha1, Fecha2 = p.Fecha2,
            Boole1 = p.Boole1, Boole2 = p.Boole2,
            Texto1 = p.Texto1, Texto2 = p.Texto2,
            Memo1 = p.Memo1, Memo2 = p.Memo2,
            Config = p.Config,
            EnCatalogoDelProducto = proposito is not null,
            Proposito = proposito?.Nombre
        };

        // This list is also used by the empty-row warning below. A row with no meaningful values
        // still gets returned, and the warning is added.
        dto.CamposConValor = CamposConValor(p);

        if (proposito is null) dto.Avisos.Add(
            "El catálogo de códigos centralizados del producto no lo incluye. Puede ser a medida de este cliente o puede no leerlo nadie: " +
            "confirmalo buscando el código en el repositorio.");
        if (dto.CamposConValor.Count == 0) dto.Avisos.Add(
            "La fila existe pero está vacía. Para varios parámetros eso igual alcanza: se leen preguntando si la fila existe, y entonces ya están prendidos.");
        return dto;
    }

    // ─── ALTA ───

    public async Task<ConfiguracionOpResultDTO> CrearAsync(
        ParametroGeneralDTO dto, CancellationToken cancellationToken = default)
    {
        // A null dto gives an empty code here, so the failure messages always have a code to
        // carry. Validar reports the missing dto once the permission check has passed.
        var codigo = (dto?.Codigo ?? string.Empty).Trim().ToUpperInvariant();
        var alias = Alias();
        if (string.IsNullOrEmpty(alias)) return ConfiguracionOpResultDTO.Fallo(codigo, "No se identificó la empresa del usuario.");

        // The permission is checked before validation, so a user without the ALTA permission gets
        // the permission message even when the input is also invalid.
        var correccion = await VerificarAsync(alias, "ALTA", "dar de alta parámetros generales");
        if (correccion is not null) return ConfiguracionOpResultDTO.Fallo(codigo, correccion);

        var validacion = Validar(dto, codigo);
        if (validacion is not null) return ConfiguracionOpResultDTO.Fallo(codigo, validacion);

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        var emp = await db.Empresas.Select(e => e.Numero).FirstAsync(cancellationToken);

        // An existing code for this company is rejected with a readable message before the insert
        // is attempted.
        var repetido = await db.Parametros.AnyAsync(p => p.Empres == emp && p.Codigo == codigo, cancellationToken);
        if (repetido) return ConfiguracionOpResultDTO.Fallo(codigo, $"El parámetro {codigo} ya existe en esta empresa.");

        // Descri starts empty only so the entity is complete; Volcar overwrites it and every other
        // field.
        var fila = new SabioDbContext.ParametrosModel
        {
            Empres = emp,
            Codigo = codigo,
            Descri = string.Empty
        };

        Volcar(dto, fila);
        db.Parametros.Add(fila);
        await db.SaveChangesAsync(cancellationToken);

        // Both branches report success. The catalog lookup only chooses which warning goes with
        // the result.
        var conocido = ConfiguracionCatalogo.Buscar(codigo) is not null;
        var aviso = conocido
            ? "Varios parámetros se activan con la sola existencia de la fila: puede estar prendido ya, aunque los casilleros estén vacíos."
            : $"El catálogo del producto no conoce {codigo}: verificá que algo lo lea, o la fila no va a hacer nada.";
        return ConfiguracionOpResultDTO.Ok(codigo, aviso);
    }

    // ─── MODIFICAR ───

    public async Task<ConfiguracionOpResultDTO> ModificarAsync(
        ParametroGeneralDTO dto, CancellationToken cancellationToken = default)
    {
        var codigo = (dto?.Codigo ?? string.Empty).Trim().ToUpperInvariant();
        var alias = Alias();
        if (string.IsNullOrEmpty(alias)) return ConfiguracionOpResultDTO.Fallo(codigo, "No se identificó la empresa del usuario.");

        // Modifying requires the MODI permission. A code that does not exist is not created here;
        // the message points the user to the ALTA permission.
        var correccion = await VerificarAsync(alias, "MODI", "modificar parámetros generales");
        if (correccion is not null) return ConfiguracionOpResultDTO.Fallo(codigo, correccion);

        var validacion = Validar(dto, codigo);
        if (validacion is not null) return ConfiguracionOpResultDTO.Fallo(codigo, validacion);

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        var emp = await db.Empresas.Select(e => e.Numero).FirstAsync(cancellationToken);
        // The row is tracked, unlike in the reads, so SaveChangesAsync writes the values that
        // Volcar assigns.
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Empres == emp && p.Codigo == codigo, cancellationToken);
        if (fila is null)
            return ConfiguracionOpResultDTO.Fallo(codigo, $"No existe el parámetro {codigo} en esta empresa. Para crearlo hace falta el permiso de alta.");

        // Volcar copies every field from the dto, so a field left null or blank in the request
        // clears the stored value.
        Volcar(dto, fila);
        await db.SaveChangesAsync(cancellationToken);
        return ConfiguracionOpResultDTO.Ok(codigo, "");
    }

    // ─── ELIMINAR ───

    public async Task<ConfiguracionOpResultDTO> EliminarAsync(string codigo, CancellationToken cancellationToken = default)
    {
        codigo = (codigo ?? string.Empty).Trim().ToUpperInvariant();
        var alias = Alias();
        if (string.IsNullOrEmpty(alias)) return ConfiguracionOpResultDTO.Fallo(codigo, "No se identificó la empresa del usuario.");

        // Deleting does not go through Validar. An overlong or empty code simply matches no row
        // and reports that the parameter does not exist.
        var correccion = await VerificarAsync(alias, "ELIM", "eliminar parámetros generales");
        if (correccion is not null) return ConfiguracionOpResultDTO.Fallo(codigo, correccion);

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        var emp = await db.Empresas.Select(e => e.Numero).FirstAsync(cancellationToken);
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Empres == emp && p.Codigo == codigo, cancellationToken);
        if (fila is null) return ConfiguracionOpResultDTO.Fallo(codigo, $"No existe el parámetro {codigo} en esta empresa.");

        db.Parametros.Remove(fila);
        await db.SaveChangesAsync(cancellationToken);
        return ConfiguracionOpResultDTO.Ok(codigo, "");
    }

    // ─── helpers ───

    private static ParametroGeneralDTO Mapear(SabioDbContext.ParametrosModel p) => new()
    {
        Codigo = p.Codigo?.Trim() ?? string.Empty,
        Descri = p.Descri?.Trim() ?? string.Empty,
        Numer1 = p.Numer1, Numer2 = p.Numer2,
        Fecha1 = p.Fecha1, Fecha2 = p.Fecha2,
        Boole1 = p.Boole1, Boole2 = p.Boole2,
        Texto1 = p.Texto1, Texto2 = p.Texto2,
        Memo1 = p.Memo1, Memo2 = p.Memo2,
        Config = p.Config
    };

    /// <summary>
    /// Copies all general-purpose fields. Text fields go through Limitar, so blank input is stored
    /// as null and long input is cut to the column length. Numbers, dates and booleans are copied
    /// unchanged. Descri falls back to an empty string because validation requires it to be
    /// non-blank. Config is capped at 1024 characters.
    /// </summary>
    private static void Volcar(ParametroGeneralDTO dto, SabioDbContext.ParametrosModel fila)
    {
        fila.Descri = Limitar(dto.Descri, LargoDescri) ?? string.Empty;
        fila.Numer1 = dto.Numer1; fila.Numer2 = dto.Numer2;
        fila.Fecha1 = dto.Fecha1; fila.Fecha2 = dto.Fecha2;
        fila.Boole1 = dto.Boole1; fila.Boole2 = dto.Boole2;
        fila.Texto1 = Limitar(dto.Texto1, LargoTexto);
        fila.Texto2 = Limitar(dto.Texto2, LargoTexto);
        fila.Memo1 = Limitar(dto.Memo1, LargoMemo);
        fila.Memo2 = Limitar(dto.Memo2, LargoMemo);
        fila.Config = Limitar(dto.Config, 1024);
    }

    /// <summary>
    /// Qué campos de uso general tienen un valor, nombrados como el cliente los ve en Parámetros
    /// generales.
    /// </summary>
    private static List<string> CamposConValor(SabioDbContext.ParametrosModel p)
    {
        // A field counts only if it carries something meaningful: booleans only when true, numbers
        // only when present and non-zero, dates when present, and texts, memos and Config when not
        // blank. For example, Boole1 false, Numer1 0 and Texto1 "  " all leave the list empty. The
        // names are always added in this fixed order.
        var campos = new List<string>();
        if (p.Boole1 == true) campos.Add("BOOLE1");
        if (p.Boole2 == true) campos.Add("BOOLE2");
        if (p.Numer1 is not null and not 0) campos.Add("NUMER1");
        if (p.Numer2 is not null and not 0) campos.Add("NUMER2");
        if (p.Fecha1 is not null) campos.Add("FECHA1");
        if (p.Fecha2 is not null) campos.Add("FECHA2");
        if (!string.IsNullOrWhiteSpace(p.Texto1)) campos.Add("TEXTO1");
        if (!string.IsNullOrWhiteSpace(p.Texto2)) campos.Add("TEXTO2");
        if (!string.IsNullOrWhiteSpace(p.Memo1)) campos.Add("MEMO1");
        if (!string.IsNullOrWhiteSpace(p.Memo2)) campos.Add("MEMO2");
        if (!string.IsNullOrWhiteSpace(p.Config)) campos.Add("CONFIG");
        return campos;
    }

    // ─── validación ───

    /// <summary>
    /// Valida el alta o la modificación: hace falta el parámetro, un código de hasta
    /// <see cref="LargoCodigo"/> caracteres y una descripción.
    /// </summary>
    private static string? Validar(ParametroGeneralDTO dto, string codigo)
    {
        // The checks run in order and the first failure is returned. The code arrives already
        // trimmed and upper-cased, so the length limit applies to the trimmed text: " ABCDEFGHIJK
        // " has 11 characters and is rejected. Descri is only checked for being non-blank; Volcar
        // cuts it to LargoDescri instead of rejecting it.
        if (dto is null) return "Falta el parámetro.";
        if (string.IsNullOrEmpty(codigo)) return "El parámetro necesita un código.";
        if (codigo.Length > LargoCodigo) return $"El código {codigo} tiene más de {LargoCodigo} caracteres.";
        if (string.IsNullOrWhiteSpace(dto.Descri))
            return "El parámetro necesita una descripción: es la etiqueta que ve el cliente en el ABM.";
        return null;
    }
}
