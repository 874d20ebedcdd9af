/*
 * Keeps each portal user's pinned screens, saved views per screen and menu choices as JSON in rows
 * of the parameter table, one row per kind, found by a prefix plus the token's user number. The
 * company and user come from the current HTTP user; with no company, every public method returns
 * an unauthorized error before opening a database context. Each save method cleans and limits its
 * input, writes one row through EscribirAsync and then rereads everything through LeerAsync, so
 * the caller always gets the stored state back. A JSON text longer than one memo column spills
 * into the second column, and reads join both columns again.
 */
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Agenda.Mail;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>Qué se lleva cada usuario del portal: pantallas fijadas, vistas guardadas y
/// el menú (casos de uso destacados + modo). Los fijados y vistas caben en un memo
/// (cientos de bytes); el menú en otro (un JSON chico, según la spec). Todo guardado en
/// la tabla de parámetros, por código con apellido numérico = usuario del token.</summary>
public sealed class PortalPreferenciasService : ServiceErrorBase, IPortalPreferenciasService
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Characters per memo column: Memo1 takes the first 20,480 and Memo2 the rest, so saved views
    /// are capped at 40,960 characters of JSON.
    /// </summary>
    private const int TramoMemo = 20_480;
    private const int MaxFijados = 40;
    private const int MaxVistasPorPantalla = 15;
    private const int MaxNombre = 60;
    private const int MaxFiltros = 4000;
    private const int MaxPantalla = 40;
    private const int MaxDestacados = 120;

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public PortalPreferenciasService(ISabioDbContextFactory dbFactory, IHttpContextAccessor httpContextAccessor)
    {
        _dbFactory = dbFactory;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// A missing HttpContext passes a null user to AgendaMailService.Usuario, and the callers treat
    /// a null company as unauthorized.
    /// </summary>
    private (string? Empresa, int Usuario) Contexto() =>
        AgendaMailService.Usuario(_httpContextAccessor.HttpContext?.User);

    /// <summary>
    /// The six-digit format pads user 42 to "PTLF000042"; a longer number is written in full, not
    /// cut.
    /// </summary>
    private static string CodigoFijados(int usuario) => $"PTLF{usuario:000000}";
    private static string CodigoVistas(int usuario) => $"PTLV{usuario:000000}";
    private static string CodigoMenu(int usuario) => $"PTLD{usuario:000000}";

    /// <summary>Todo lo del usuario de una: fijados, vistas guardadas y menú.</summary>
    public async Task<PortalPreferenciasDTO> ObtenerAsync(CancellationToken ct)
    {
        var (empresa, usuario) = Contexto();
        if (empresa is null)
            return Fallar(new PortalPreferenciasDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        using var db = _dbFactory.CreateDbContext(empresa);
        return await LeerAsync(db, usuario, ct);
    }

    public async Task<PortalPreferenciasDTO> GuardarFijadosAsync(List<PortalFijadoDTO> fijados, CancellationToken ct)
    {
        var (empresa, usuario) = Contexto();
        if (empresa is null)
            return Fallar(new PortalPreferenciasDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        // Duplicates are matched on the trimmed code ignoring case, and the first one wins; the
        // limit of 40 is checked after this, so 45 entries with 5 repeats still pass. A blank
        // label falls back to the code.
        var limpios = (fijados ?? [])
            .Where(f => !string.IsNullOrWhiteSpace(f.Codigo))
            .GroupBy(f => f.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Select(f => new PortalFijadoDTO
            {
                Codigo = Cortar(f.Codigo.Trim(), 20),
                Label = Cortar(string.IsNullOrWhiteSpace(f.Label) ? f.Codigo.Trim() : f.Label.Trim(), 80),
                Icono = string.IsNullOrWhiteSpace(f.Icono) ? null : Cortar(f.Icono.Trim(), 40),
            })
            .ToList();
        if (limpios.Count > MaxFijados)
            return Fallar(new PortalPreferenciasDTO(), CreateParameterError((string?)$"Se pueden fijar hasta {MaxFijados} pantallas."));

        using var db = _dbFactory.CreateDbContext(empresa);
        await EscribirAsync(db, CodigoFijados(usuario), "Portal: pantallas fijadas", JsonSerializer.Serialize(limpios), ct);
        // Rereading after the write returns all three preference groups, not just the one saved.
        return await LeerAsync(db, usuario, ct);
    }

    public async Task<PortalPreferenciasDTO> GuardarVistasAsync(string pantalla, List<PortalVistaDTO> vistas, CancellationToken ct)
    {
        var (empresa, usuario) = Contexto();
        if (empresa is null)
            return Fallar(new PortalPreferenciasDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        // The same error covers a blank screen name and one longer than 40 characters.
        var clave = (pantalla ?? string.Empty).Trim();
        if (clave.Length == 0 || clave.Length > MaxPantalla)
            return Fallar(new PortalPreferenciasDTO(), CreateParameterError((string?)"Falta la pantalla de las vistas."));

        // Views with no name or no filters are dropped quietly; filters are kept whole here and
        // only then checked against MaxFiltros, and a default date becomes the current time.
        var limpias = (vistas ?? [])
            .Where(v => !string.IsNullOrWhiteSpace(v.Nombre) && !string.IsNullOrWhiteSpace(v.Filtros))
            .Select(v => new PortalVistaDTO
            {
                Nombre = Cortar(v.Nombre.Trim(), MaxNombre),
                Filtros = v.Filtros!,
                Fecha = v.Fecha == default ? DateTime.Now : v.Fecha,
            })
            .ToList();
        if (limpias.Count > MaxVistasPorPantalla)
            return Fallar(new PortalPreferenciasDTO(), CreateParameterError((string?)$"Se pueden guardar hasta {MaxVistasPorPantalla} vistas por pantalla: borrá alguna."));
        if (limpias.Any(v => v.Filtros.Length > MaxFiltros))
            return Fallar(new PortalPreferenciasDTO(), CreateParameterError((string?)"Los filtros de la vista son demasiado largos para guardarlos."));

        using var db = _dbFactory.CreateDbContext(empresa);
        // The whole dictionary for all screens is read, changed and written back, so only the
        // named screen's entry is replaced.
        var todas = await LeerVistasAsync(db, usuario, ct);
        // Sending an empty list is how a screen's views are deleted: its key is removed instead of
        // being kept with no entries.
        if (limpias.Count == 0)
            todas.Remove(clave);
        else
            todas[clave] = limpias;
        // Tope GLOBAL: todas las vistas de todas las pantallas tienen que caber en los
        // dos memos de la fila; si no, frenar antes y pedir que se borre alguna.
        var json = JsonSerializer.Serialize(todas);
        if (json.Length > 2 * TramoMemo)
            return Fallar(new PortalPreferenciasDTO(), CreateParameterError((string?)"Llegaste al tope de vistas guardadas entre todas las pantallas: borrá alguna."));
        await EscribirAsync(db, CodigoVistas(usuario), "Portal: vistas guardadas", json, ct);
        return await LeerAsync(db, usuario, ct);
    }

    public async Task<PortalPreferenciasDTO> GuardarMenuAsync(PortalMenuDTO menu, CancellationToken ct)
    {
        var (empresa, usuario) = Contexto();
        if (empresa is null)
            return Fallar(new PortalPreferenciasDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        // Codes are cut to 40 characters before Distinct, so two codes that share their first 40
        // characters end up as one entry.
        var destacados = (menu?.Destacados ?? [])
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => Cortar(c.Trim(), 40))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (destacados.Count > MaxDestacados)
            return Fallar(new PortalPreferenciasDTO(), CreateParameterError((string?)$"Se pueden destacar hasta {MaxDestacados} casos de uso."));

        var limpio = new PortalMenuDTO
        {
            Destacados = destacados,
            Modo = string.Equals(menu?.Modo, "hacer", StringComparison.OrdinalIgnoreCase) ? "hacer" : "normal",
        };

        using var db = _dbFactory.CreateDbContext(empresa);
        await EscribirAsync(db, CodigoMenu(usuario), "Portal: menú (destacados y modo)", JsonSerializer.Serialize(limpio), ct);
        return await LeerAsync(db, usuario, ct);
    }

    /// <summary>
    /// Fijados and Menu stay null when their row was never written, but become an empty list or a
    /// new PortalMenuDTO when a row exists and its JSON is empty or unreadable, so the caller can
    /// tell "never saved" from "saved empty".
    /// </summary>
    private async Task<PortalPreferenciasDTO> LeerAsync(SabioDbContext.SabioDbContext db, int usuario, CancellationToken ct)
    {
        var codigo = CodigoFijados(usuario);
        var fila = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == codigo)
            .Select(p => new { p.Memo1, p.Memo2 })
            .FirstOrDefaultAsync(ct);
        var codigoMenu = CodigoMenu(usuario);
        var filaMenu = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == codigoMenu)
            .Select(p => new { p.Memo1, p.Memo2 })
            .FirstOrDefaultAsync(ct);
        return new PortalPreferenciasDTO
        {
            Success = true,
            Fijados = fila is null ? null : Deserializar<List<PortalFijadoDTO>>((fila.Memo1 ?? "") + (fila.Memo2 ?? "")) ?? [],
            Vistas = await LeerVistasAsync(db, usuario, ct),
            Menu = filaMenu is null ? null : Deserializar<PortalMenuDTO>((filaMenu.Memo1 ?? "") + (filaMenu.Memo2 ?? "")) ?? new PortalMenuDTO(),
        };
    }

    private async Task<Dictionary<string, List<PortalVistaDTO>>> LeerVistasAsync(SabioDbContext.SabioDbContext db, int usuario, CancellationToken ct)
    {
        var codigo = CodigoVistas(usuario);
        var fila = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == codigo)
            .Select(p => new { p.Memo1, p.Memo2 })
            .FirstOrDefaultAsync(ct);
        var todas = fila is null ? null : Deserializar<Dictionary<string, List<PortalVistaDTO>>>((fila.Memo1 ?? "") + (fila.Memo2 ?? ""));
        // The copy uses a case-insensitive comparer so that the screen key in GuardarVistasAsync
        // finds and replaces an entry whatever its casing.
        return todas is null
            ? new Dictionary<string, List<PortalVistaDTO>>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, List<PortalVistaDTO>>(todas, StringComparer.OrdinalIgnoreCase);
    }

    private static async Task EscribirAsync(SabioDbContext.SabioDbContext db, string codigo, string descripcion, string json, CancellationToken ct)
    {
        // Unlike the reads, this query is tracked, so the memo changes below are picked up by
        // SaveChangesAsync.
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo, ct);
        if (fila is null)
        {
            // A new row takes its company number from the first Empresas row, or 1 when that table
            // is empty.
            var empresa = (await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct)).GetValueOrDefault((short)1);
            fila = new SabioDbContext.ParametrosModel { Empres = empresa, Codigo = codigo, Descri = descripcion };
            db.Parametros.Add(fila);
        }
        // For a 30,000-character JSON, Memo1 gets 20,480 characters and Memo2 the other 9,520; for
        // 5,000 characters Memo2 is set to null, which clears any overflow left by an earlier,
        // longer save.
        fila.Memo1 = json[..Math.Min(json.Length, TramoMemo)];
        fila.Memo2 = json.Length > TramoMemo ? json[TramoMemo..] : null;
        // Fecha1 records when the row was last written, for new and existing rows alike.
        fila.Fecha1 = DateTime.Now;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>JSON roto o viejo: se toma como vacío (un fijado de más o de menos no
    /// vale romper el inicio del portal).</summary>
    private static T? Deserializar<T>(string json) where T : class
    {
        // Only blank text and JsonException lead to null; any other exception from the serializer
        // still reaches the caller.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<T>(json, Json); }
        catch (JsonException ex) { MyLogger.logger.Warning(ex, "Portal: preferencias del usuario con JSON roto; se toman vacías"); return null; }
    }

    /// <summary>
    /// Truncates to at most the given length, keeping the start: a 25-character code cut to 20
    /// keeps its first 20 characters.
    /// </summary>
    private static string Cortar(string texto, int largo) => texto.Length <= largo ? texto : texto[..largo];

    /// <summary>
    /// Marks the given DTO as failed and attaches the error, then returns that same object so
    /// callers can fail in a single return statement.
    /// </summary>
    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    {
        dto.Success = false;
        dto.Error = error;
        return dto;
    }
}
