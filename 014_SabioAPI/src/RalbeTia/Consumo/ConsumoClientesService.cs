/*
 * Builds the per-client AI spending panel from one snapshot of Anthropic workspaces, their API
 * keys, monthly spend limits and daily costs, which LeerAsync reads and Espacio reshapes per
 * workspace. The read views (ResumenAsync, ServidorAsync, EspacioAsync) and the writes
 * (CambiarAsync, CrearAsync, RecargarAsync, ArchivarAsync, CambiarClaveAsync) run through
 * ConErrorAsync, which turns API and HTTP failures into failed response DTOs rather than
 * exceptions. Separately, RefrescarTopesAsync caches each alias's monthly limit and month spend in
 * _topes, so TopeDe answers without a network call. The writes reset _topesLeidos to
 * DateTime.MinValue, so the next refresh reads at once instead of waiting out the interval.
 */
using System.Net;
using Comunes;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// El panel de consumo de IA por cliente: lo que cada espacio de trabajo de Anthropic gastó
/// (Admin API), su cupo como límite de gasto mensual y, para las empresas de este servidor, el
/// tope que <see cref="CupoIa"/> aplica. Los espacios llevan en sus tags la empresa
/// (<c>alias</c>) y la modalidad.
/// </summary>
public sealed class ConsumoClientesService
{
    /// <summary>El límite mensual del espacio de una empresa y lo que lleva gastado este mes, en dólares.</summary>
    public sealed record TopeDelPanel(decimal Tope, decimal Costo);

    /// <summary>
    /// Tag keys read by Alias and Espacio and written by Tags; Tags stores the alias trimmed and
    /// lowercased.
    /// </summary>
    private const string TagAlias = "alias";
    private const string TagModalidad = "modalidad";
    /// <summary>
    /// Fallback refresh interval, used when the configured minutes are missing, unparsable or not
    /// positive.
    /// </summary>
    private const int MinutosPorDefecto = 15;
    /// <summary>
    /// Fraction of the limit at which a workspace turns "ojo": with a 50 USD limit, warnings start
    /// at 40 USD spent.
    /// </summary>
    private const decimal UmbralAviso = 0.8m;  // como CupoIa.UmbralAviso

    private readonly AnthropicAdminApi _api;
    private readonly IConfiguration _configuration;
    private readonly IConfiguracionEmpresasService _empresas;
    private readonly ConsumoIaMensual _consumo;
    /// <summary>
    /// Single-slot gate for RefrescarTopesAsync. It is taken with a zero wait, so overlapping
    /// refreshes skip instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _lectura = new(1, 1);
    /// <summary>
    /// Replaced as a whole dictionary and never mutated, so TopeDe sees either the old set or the
    /// new one. Keys compare ignoring case.
    /// </summary>
    private Dictionary<string, TopeDelPanel> _topes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// UTC time of the last successful refresh; MinValue makes the next RefrescarTopesAsync read.
    /// </summary>
    private DateTime _topesLeidos = DateTime.MinValue;

    public ConsumoClientesService(AnthropicAdminApi api, IConfiguration configuration,
        IConfiguracionEmpresasService empresas, ConsumoIaMensual consumo)
    {
        _api = api;
        _configuration = configuration;
        _empresas = empresas;
        _consumo = consumo;
    }

    /// <summary>El cupo de los espacios que no tienen uno: el global <c>Settings:SabioIA:CupoMensualUsd</c>.</summary>
    public int CupoPorDefectoUsd =>
        int.TryParse(_configuration["Settings:SabioIA:CupoMensualUsd"], out int usd) && usd > 0 ? usd : 0;

    /// <summary>
    /// Read from configuration on each access. For example "5" gives 5 minutes, while "0" or a
    /// non-number gives 15.
    /// </summary>
    private TimeSpan EntreLecturas =>
        TimeSpan.FromMinutes(int.TryParse(_configuration[AnthropicAdminApi.Seccion + ":MinutosEntreLecturas"], out int m) && m > 0 ? m : MinutosPorDefecto);

    /// <summary>El tope del panel para la empresa, o null si su espacio no tiene límite o no se leyó.</summary>
    public TopeDelPanel? TopeDe(string alias) =>
        string.IsNullOrWhiteSpace(alias) ? null : _topes.GetValueOrDefault(alias.Trim());

    /// <summary>
    /// Relee los límites y el gasto del mes si pasó el intervalo. Nunca tira: si Anthropic no
    /// contesta quedan los últimos leídos.
    /// </summary>
    public async Task RefrescarTopesAsync(CancellationToken ct)
    {
        // Returns early when the API is not configured or the last read is younger than the
        // interval. With the default of 15 minutes, a call 10 minutes after a read does nothing.
        if (!_api.Configurada || DateTime.UtcNow - _topesLeidos < EntreLecturas) return;
        // WaitAsync(0) returns false at once while another refresh holds the gate. This early
        // return sits before the try, so Release runs only when the gate was actually taken.
        if (!await _lectura.WaitAsync(0, ct)) return;
        try
        {
            // Always reads the current month, whatever period the panel shows, because the limits
            // are monthly.
            var foto = await LeerAsync(PeriodoConsumo.MesEnCurso(), ct);
            var topes = new Dictionary<string, TopeDelPanel>(StringComparer.OrdinalIgnoreCase);
            // Only workspaces with an alias tag and a monthly limit enter the cache. If two
            // workspaces share an alias, the later one in the list wins.
            foreach (var e in foto.Espacios)
                if (Alias(e) is { } alias && foto.Limite(e.Id) is decimal tope)
                    topes[alias] = new TopeDelPanel(tope, foto.Costo(e.Id));
            // Swapped in only after the whole read succeeded. On failure the old dictionary and
            // timestamp stay, so the next call tries again.
            _topes = topes;
            _topesLeidos = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is AnthropicAdminException or HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // The filter catches only when the caller's token is not cancelled, so a caller
            // cancellation still surfaces. Exception types outside the three listed are not caught
            // either.
            MyLogger.logger.Warning("Consumo de IA: no se pudieron leer los topes del panel ({Mensaje}).", ex.Message);
        }
        finally
        {
            _lectura.Release();
        }
    }

    /// <summary>A cada espacio activo sin límite mensual le pone el cupo por defecto.</summary>
    public async Task CuposPorDefectoAsync(CancellationToken ct)
    {
        // Does nothing without an admin key or without a positive global default.
        if (!_api.Configurada || CupoPorDefectoUsd <= 0) return;
        // Limits are read once before the loop. A workspace is skipped if any monthly limit is
        // scoped to it; limits for other periods do not count.
        var limites = await _api.LimitesAsync(ct);
        foreach (var e in await _api.EspaciosAsync(false, ct))
        {
            if (limites.Any(l => l.Scope?.WorkspaceId == e.Id && l.Period == "monthly")) continue;
            await _api.PonerLimiteAsync(e.Id, CupoPorDefectoUsd, ct);
        }
        // Invalidates the cache so the new limits show up. This method is not wrapped in
        // ConErrorAsync, so API errors reach the caller.
        _topesLeidos = DateTime.MinValue;
    }

    /// <summary>
    /// fresco only invalidates the TopeDe cache; the snapshot itself is always read again.
    /// </summary>
    public Task<ConsumoClientesResumenDTO> ResumenAsync(PeriodoConsumo periodo, CancellationToken ct, bool fresco = false)
        => ConErrorAsync<ConsumoClientesResumenDTO>(async () =>
        {
            if (fresco) _topesLeidos = DateTime.MinValue;
            var foto = await LeerAsync(periodo, ct);
            // The previous period's costs are fetched separately and feed only the CostoAnterior
            // comparisons. They are keyed like foto.Costos.
            var anterior = await _api.CostosAsync(periodo.Anterior.Desde, periodo.Anterior.Hasta, ct);
            var dias = Dias(periodo);
            var espacios = foto.Espacios.Select(e => Espacio(e, foto, dias, anterior)).ToList();
            var r = new ConsumoClientesResumenDTO
            {
                Desde = periodo.Desde.ToDateTime(TimeOnly.MinValue),
                Hasta = periodo.Hasta.ToDateTime(TimeOnly.MinValue),
                LeidoEn = DateTime.Now,
                EnCurso = periodo.EnCurso,
                Costo = espacios.Sum(e => e.Costo),
                CostoAnterior = anterior.Values.Sum(),
                CostoMes = espacios.Sum(e => e.CostoMes),
                CostoHasta = foto.Costos.Count == 0 ? null : foto.Costos.Keys.Max(k => k.Dia).ToDateTime(TimeOnly.MinValue),
                LimitesOficiales = foto.LimitesOficiales,
                CupoPorDefectoUsd = CupoPorDefectoUsd,
                Espacios = espacios,
                Dias = dias,
                Series = espacios.Select(e => new ConsumoSerieDTO { EspacioId = e.Id, Nombre = e.Nombre, Color = e.Color, Valores = e.PorDia }).ToList(),
                Empresas = Empresas(),
            };
            // Warns only for workspaces with a positive limit whose month-to-date spend reaches
            // 80% of it. With a 100 USD limit, 85 spent gives "ojo" and 100 or more gives "mal".
            // Consumido is the current month's cost even when another period is shown.
            foreach (var e in espacios.Where(e => e.TopeUsd is > 0 && e.Consumido >= e.TopeUsd.Value * UmbralAviso))
                r.Avisos.Add(new ConsumoAvisoDTO
                {
                    EspacioId = e.Id,
                    Tono = e.Consumido >= e.TopeUsd!.Value ? "mal" : "ojo",
                    Icono = "alerta",
                    Titulo = e.Nombre,
                    Texto = $"Lleva US$ {e.Consumido:0.00} de su cupo de US$ {e.TopeUsd:0.00} este mes.",
                });
            return r;
        });

    /// <summary>
    /// Reconciles this server's own key: what ConsumoIaMensual recorded locally, grouped by company
    /// and by function, against what Anthropic billed the workspace that owns the key.
    /// </summary>
    public Task<ConsumoServidorDTO> ServidorAsync(PeriodoConsumo periodo, CancellationToken ct)
        => ConErrorAsync<ConsumoServidorDTO>(async () =>
        {
            var dias = Dias(periodo);
            var r = new ConsumoServidorDTO
            {
                Desde = periodo.Desde.ToDateTime(TimeOnly.MinValue),
                Hasta = periodo.Hasta.ToDateTime(TimeOnly.MinValue),
                LeidoEn = DateTime.Now,
                EnCurso = periodo.EnCurso,
                CupoPorDefectoUsd = CupoPorDefectoUsd,
                Dias = dias,
            };
            // This is the agents' key, not the admin key. Only its last four characters are used
            // from here on.
            string clave = _configuration["Settings:SabioIA:Agents:AnthropicApiKey"]?.Trim() ?? "";
            r.Configurada = clave.Length > 0;
            if (!r.Configurada)
            {
                r.Problema = "El servidor no tiene clave de Anthropic (Settings:SabioIA:Agents:AnthropicApiKey).";
                return r;
            }
            // Pista is an ellipsis plus the key's last four characters, or the whole key if it is
            // shorter. Local rows count only if their Clave equals this exact string.
            r.Pista = "…" + clave[^Math.Min(4, clave.Length)..];

            // Lo registrado por este servidor con su clave, por empresa y por función.
            var filas = _consumo.PorClave(periodo.Desde, periodo.Hasta).Where(f => f.Clave == r.Pista).ToList();
            // Daily series are aligned by index with dias; a row with a shorter PorDia contributes
            // 0 for the missing days. The company name falls back to the alias when that company
            // is not configured here.
            r.Empresas = filas.GroupBy(f => f.Alias, StringComparer.OrdinalIgnoreCase).Select(g => new ConsumoServidorEmpresaDTO
            {
                Alias = g.Key,
                Nombre = _empresas.ObtenerConfigPorAlias(g.Key)?.Nombre ?? g.Key,
                Costo = g.Sum(f => f.Consumo.Usd),
                Consultas = g.Sum(f => f.Consumo.Consultas),
                PorDia = dias.Select((_, i) => g.Sum(f => i < f.Consumo.PorDia.Length ? f.Consumo.PorDia[i] : 0)).ToList(),
            }).OrderByDescending(e => e.Costo).ToList();
            r.PorFuncion = filas.GroupBy(f => f.Funcion).Select(g => new ConsumoFuncionDTO
            {
                Clave = g.Key, Costo = g.Sum(f => f.Consumo.Usd), Consultas = g.Sum(f => f.Consumo.Consultas),
            }).OrderByDescending(f => f.Costo).ToList();
            r.Registrado = r.Empresas.Sum(e => e.Costo);

            var foto = await LeerAsync(periodo, ct);
            r.LimitesOficiales = foto.LimitesOficiales;
            string fin = clave[^Math.Min(4, clave.Length)..];
            // FirstOrDefault on the tuple list yields (null, null) when no hint ends with the same
            // characters, which the null check relies on. If several keys share that ending, the
            // first in snapshot order is taken.
            var (suya, espacio) = foto.Claves.FirstOrDefault(c => c.Clave.PartialKeyHint?.EndsWith(fin, StringComparison.Ordinal) == true);
            if (suya is null)
            {
                r.Problema = "La clave del servidor no es de esta organización de Anthropic.";
                return r;
            }
            r.Clave = Clave(suya);
            if (foto.Espacios.FirstOrDefault(e => e.Id == espacio) is { } e)
            {
                r.Espacio = Espacio(e, foto, dias, null);
                // Billed cost minus recorded cost for the period. For example, 12.50 billed and
                // 10.00 recorded leaves 2.50 not accounted for in local records.
                r.SinRegistrar = r.Espacio.Costo - r.Registrado;
            }
            r.OtrasClaves = foto.Claves.Count(c => c.Espacio == espacio && c.Clave.Id != suya.Id && c.Clave.Status == "active");
            return r;
        });

    public Task<ConsumoEspacioDetalleDTO> EspacioAsync(string id, PeriodoConsumo periodo, CancellationToken ct)
        => ConErrorAsync<ConsumoEspacioDetalleDTO>(async () =>
        {
            var foto = await LeerAsync(periodo, ct);
            // A missing id is thrown as an AnthropicAdminException, so ConErrorAsync turns it into
            // a 404 response.
            var e = foto.Espacios.FirstOrDefault(x => x.Id == id)
                    ?? throw new AnthropicAdminException(HttpStatusCode.NotFound, "not_found", $"No hay un espacio «{id}».");
            var dias = Dias(periodo);
            // Local records for every company and key; each key below picks its own rows.
            var registrado = _consumo.PorClave(periodo.Desde, periodo.Hasta);
            return new ConsumoEspacioDetalleDTO
            {
                Desde = periodo.Desde.ToDateTime(TimeOnly.MinValue),
                Hasta = periodo.Hasta.ToDateTime(TimeOnly.MinValue),
                LeidoEn = DateTime.Now,
                CostoHasta = foto.Costos.Keys.Where(k => k.Espacio == id).Select(k => (DateOnly?)k.Dia).Max()?.ToDateTime(TimeOnly.MinValue),
                LimitesOficiales = foto.LimitesOficiales,
                CupoPorDefectoUsd = CupoPorDefectoUsd,
                Espacio = Espacio(e, foto, dias, null),
                Dias = dias,
                Claves = foto.Claves.Where(c => c.Espacio == id).Select(c =>
                {
                    var dto = Clave(c.Clave);
                    // A row belongs to a key when the key's hint ends with the row's Clave minus
                    // its first character, which is the ellipsis Pista adds. For example "…abcd"
                    // matches a hint ending in "abcd". Rows whose Clave has length 0 or 1 never
                    // match.
                    dto.Costo = registrado.Where(f => f.Clave.Length > 1 && c.Clave.PartialKeyHint?.EndsWith(f.Clave[1..], StringComparison.Ordinal) == true).Sum(f => f.Consumo.Usd);
                    return dto;
                }).ToList(),
                Empresas = Empresas(),
            };
        });

    /// <summary>
    /// The write runs inside ConErrorAsync; on success its placeholder DTO is discarded and the
    /// detail is read again with a fresh snapshot.
    /// </summary>
    public async Task<ConsumoEspacioDetalleDTO> CambiarAsync(string id, ConsumoEspacioCambioDTO cambio, PeriodoConsumo periodo, CancellationToken ct)
    {
        var error = await ConErrorAsync<ConsumoEspacioDetalleDTO>(async () =>
        {
            // Current tags are fetched first because Tags merges the change into them instead of
            // replacing them.
            var actual = (await _api.EspaciosAsync(true, ct)).FirstOrDefault(e => e.Id == id)
                         ?? throw new AnthropicAdminException(HttpStatusCode.NotFound, "not_found", $"No hay un espacio «{id}».");
            await _api.CambiarEspacioAsync(id, cambio.Nombre, cambio.Color, Tags(actual.Tags, cambio), ct);
            // A missing or non-positive TopeUsd is passed to PonerLimiteAsync as null.
            await _api.PonerLimiteAsync(id, cambio.TopeUsd is > 0 ? cambio.TopeUsd : null, ct);
            return new ConsumoEspacioDetalleDTO();
        });
        // The cache is invalidated whether or not the write succeeded, since the rename may have
        // gone through before the limit call failed.
        _topesLeidos = DateTime.MinValue;
        return error.Success ? await EspacioAsync(id, periodo, ct) : error;
    }

    public async Task<ConsumoEspacioDetalleDTO> CrearAsync(ConsumoEspacioCambioDTO alta, PeriodoConsumo periodo, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(alta.Nombre))
            return Fallo<ConsumoEspacioDetalleDTO>(HttpStatusCode.BadRequest, "El espacio necesita un nombre.");
        // The lambda captures id. If creation throws, id stays empty, error.Success is false and
        // EspacioAsync is never called with it.
        string id = "";
        var error = await ConErrorAsync<ConsumoEspacioDetalleDTO>(async () =>
        {
            var creado = await _api.CrearEspacioAsync(alta.Nombre, alta.Color, Tags(null, alta), ct);
            id = creado.Id;
            // A positive TopeUsd wins, then the global default, otherwise no limit. TopeUsd 0 with
            // a default of 30 sets 30; with a default of 0 it sets none.
            decimal? tope = alta.TopeUsd is > 0 ? alta.TopeUsd : CupoPorDefectoUsd > 0 ? CupoPorDefectoUsd : null;
            if (tope is not null) await _api.PonerLimiteAsync(id, tope, ct);
            return new ConsumoEspacioDetalleDTO();
        });
        _topesLeidos = DateTime.MinValue;
        return error.Success ? await EspacioAsync(id, periodo, ct) : error;
    }

    /// <summary>Suma <paramref name="usd"/> al límite mensual del espacio.</summary>
    public async Task<ConsumoEspacioDetalleDTO> RecargarAsync(string id, decimal usd, PeriodoConsumo periodo, CancellationToken ct)
    {
        // Zero and negative amounts are rejected before the API is contacted.
        if (usd <= 0)
            return Fallo<ConsumoEspacioDetalleDTO>(HttpStatusCode.BadRequest, "La recarga tiene que ser de más de cero dólares.");
        var error = await ConErrorAsync<ConsumoEspacioDetalleDTO>(async () =>
        {
            var limite = (await _api.LimitesAsync(ct)).FirstOrDefault(l => l.Scope?.WorkspaceId == id && l.Period == "monthly");
            // The new limit is the old one plus the amount: a 50 USD limit with a 20 USD top-up
            // becomes 70. A workspace without a monthly limit gets just the amount.
            await _api.PonerLimiteAsync(id, (limite?.Usd ?? 0) + usd, ct);
            return new ConsumoEspacioDetalleDTO();
        });
        _topesLeidos = DateTime.MinValue;
        return error.Success ? await EspacioAsync(id, periodo, ct) : error;
    }

    /// <summary>
    /// Unlike the other writes, the cache is invalidated only after the archive call succeeded.
    /// </summary>
    public Task<ResponseModelDTO> ArchivarAsync(string id, CancellationToken ct)
        => ConErrorAsync<ResponseModelDTO>(async () =>
        {
            await _api.ArchivarEspacioAsync(id, ct);
            _topesLeidos = DateTime.MinValue;
            return new ResponseModelDTO();
        });

    public async Task<ConsumoEspacioDetalleDTO> CambiarClaveAsync(string id, ConsumoClaveCambioDTO cambio, string? espacio, PeriodoConsumo periodo, CancellationToken ct)
    {
        // Accepts Spanish or English state names in any case and maps them to the API's values.
        // Absent or empty maps to null; anything else becomes "?" and is rejected.
        string? estado = cambio.Estado?.Trim().ToLowerInvariant() switch
        {
            null or "" => null,
            "activa" or "active" => "active",
            "inactiva" or "inactive" => "inactive",
            "archivada" or "archived" => "archived",
            _ => "?",
        };
        if (estado == "?")
            return Fallo<ConsumoEspacioDetalleDTO>(HttpStatusCode.BadRequest, "El estado de la clave va como active, inactive o archived.");
        ClaveAnthropic? cambiada = null;
        var error = await ConErrorAsync<ConsumoEspacioDetalleDTO>(async () =>
        {
            cambiada = await _api.CambiarClaveAsync(id, cambio.Nombre, estado, ct);
            return new ConsumoEspacioDetalleDTO();
        });
        if (!error.Success) return error;
        // Uses the workspace given by the caller or, failing that, the one the changed key
        // reports. With neither, an empty successful DTO is returned.
        string? delEspacio = !string.IsNullOrWhiteSpace(espacio) ? espacio : cambiada?.Scope?.WorkspaceId;
        return string.IsNullOrWhiteSpace(delEspacio) ? new ConsumoEspacioDetalleDTO() : await EspacioAsync(delEspacio, periodo, ct);
    }

    // ---- lectura ----

    private sealed record Foto(
        List<EspacioAnthropic> Espacios,
        List<(ClaveAnthropic Clave, string Espacio)> Claves,
        List<LimiteAnthropic> Limites,
        bool LimitesOficiales,
        Dictionary<(string? Espacio, DateOnly Dia), decimal> Costos,
        PeriodoConsumo Periodo)
    {
        /// <summary>
        /// Only a limit with period "monthly" scoped to the workspace counts. When there is none
        /// the result is null, and Espacio reports that as "Sin cupo".
        /// </summary>
        public decimal? Limite(string espacio) =>
            Limites.FirstOrDefault(l => l.Scope?.WorkspaceId == espacio && l.Period == "monthly")?.Usd;

        /// <summary>
        /// Sums every daily cost of the workspace over the snapshot's period; passing null sums the
        /// entries keyed with no workspace.
        /// </summary>
        public decimal Costo(string? espacio) => Costos.Where(k => k.Key.Espacio == espacio).Sum(k => k.Value);
    }

    /// <summary>
    /// Makes one keys call per non-archived workspace, then reads limits and costs. Costs cover the
    /// requested period only.
    /// </summary>
    private async Task<Foto> LeerAsync(PeriodoConsumo periodo, CancellationToken ct)
    {
        var espacios = await _api.EspaciosAsync(true, ct);
        var claves = new List<(ClaveAnthropic, string)>();
        foreach (var e in espacios.Where(e => e.ArchivedAt is null))
            claves.AddRange((await _api.ClavesAsync(e.Id, ct)).Select(c => (c, e.Id)));
        List<LimiteAnthropic> limites;
        // Stays true unless the limits call answers 404 or 403. Any other error propagates to
        // ConErrorAsync.
        bool oficiales = true;
        try
        {
            limites = await _api.LimitesAsync(ct);
        }
        catch (AnthropicAdminException ex) when (ex.Estado is HttpStatusCode.NotFound or HttpStatusCode.Forbidden)
        {
            // Los límites por API son de acceso anticipado: sin él, el panel va sin cupos oficiales.
            limites = [];
            oficiales = false;
        }
        var costos = await _api.CostosAsync(periodo.Desde, periodo.Hasta, ct);
        return new Foto(espacios, claves, limites, oficiales, costos, periodo);
    }

    /// <summary>
    /// Costo and PorDia cover the snapshot period. CostoMes, Consumido, Proyeccion, Estado and Tono
    /// use only the snapshot's days from the start of the current month.
    /// </summary>
    private ConsumoEspacioDTO Espacio(EspacioAnthropic e, Foto foto, List<DateTime> dias, Dictionary<(string? Espacio, DateOnly Dia), decimal>? anterior)
    {
        string? alias = Alias(e);
        var mes = PeriodoConsumo.MesEnCurso();
        // Zero when the snapshot period ends before the current month starts.
        decimal costoMes = foto.Costos.Where(k => k.Key.Espacio == e.Id && k.Key.Dia >= mes.Desde).Sum(k => k.Value);
        decimal? tope = foto.Limite(e.Id);
        var claves = foto.Claves.Where(c => c.Espacio == e.Id).ToList();
        // Proyeccion scales month-to-date spend linearly. For example, 30 USD over 10 elapsed days
        // of a 31-day month projects 93.00. It is null unless the snapshot period is in progress.
        int transcurridos = mes.Dias;
        int delMes = DateTime.DaysInMonth(mes.Desde.Year, mes.Desde.Month);
        var dto = new ConsumoEspacioDTO
        {
            Id = e.Id,
            Nombre = e.Name,
            Color = e.DisplayColor,
            Alias = alias,
            AliasEnEsteServidor = alias is not null && _empresas.ObtenerConfigPorAlias(alias) is not null,
            Archivado = e.ArchivedAt is not null,
            Costo = foto.Costo(e.Id),
            CostoAnterior = anterior?.Where(k => k.Key.Espacio == e.Id).Sum(k => k.Value) ?? 0,
            CostoMes = costoMes,
            Proyeccion = foto.Periodo.EnCurso && transcurridos > 0 ? Math.Round(costoMes / transcurridos * delMes, 2) : null,
            Modalidad = e.Tags?.GetValueOrDefault(TagModalidad),
            TopeUsd = tope,
            Consumido = costoMes,
            PorDia = dias.Select(d => foto.Costos.GetValueOrDefault((e.Id, DateOnly.FromDateTime(d)))).ToList(),
            ClavesActivas = claves.Count(c => c.Clave.Status == "active"),
            Estado = e.ArchivedAt is not null ? "Archivado" : tope is null ? "Sin cupo" : costoMes >= tope ? "Agotado" : "Activo",
        };
        // The last use is the latest day with a positive cost inside the snapshot period only.
        var usados = foto.Costos.Where(k => k.Key.Espacio == e.Id && k.Value > 0).Select(k => k.Key.Dia).ToList();
        dto.UltimoUso = usados.Count == 0 ? null : usados.Max().ToDateTime(TimeOnly.MinValue);
        // Archived workspaces are neutral. Otherwise spend at or over a positive limit is "mal",
        // 80% or more is "ojo", and a missing or zero limit is "ok".
        dto.Tono = dto.Archivado ? "neu" : tope is > 0 && costoMes >= tope.Value ? "mal" : tope is > 0 && costoMes >= tope.Value * UmbralAviso ? "ojo" : "ok";
        return dto;
    }

    private static ConsumoClaveDTO Clave(ClaveAnthropic c) => new()
    {
        Id = c.Id, Nombre = c.Name, Pista = c.PartialKeyHint ?? "", Estado = c.Status, Creada = c.CreatedAt,
    };

    /// <summary>
    /// Null when the tag is absent or empty; otherwise the trimmed value.
    /// </summary>
    private static string? Alias(EspacioAnthropic e) =>
        e.Tags?.GetValueOrDefault(TagAlias) is { Length: > 0 } alias ? alias.Trim() : null;

    /// <summary>
    /// Returns the current tags untouched, possibly null, when neither alias nor modality changes.
    /// Otherwise it copies them and overwrites only the given keys, so other tags survive; an empty
    /// Alias is written as an empty value.
    /// </summary>
    private static Dictionary<string, string>? Tags(Dictionary<string, string>? actuales, ConsumoEspacioCambioDTO cambio)
    {
        if (cambio.Alias is null && cambio.Modalidad is null) return actuales;
        var tags = new Dictionary<string, string>(actuales ?? new());
        if (cambio.Alias is not null) tags[TagAlias] = cambio.Alias.Trim().ToLowerInvariant();
        if (cambio.Modalidad is not null) tags[TagModalidad] = cambio.Modalidad.Trim();
        return tags;
    }

    /// <summary>
    /// One midnight DateTime per day starting at Desde, periodo.Dias entries in all. PorDia series
    /// use the same index.
    /// </summary>
    private static List<DateTime> Dias(PeriodoConsumo periodo) =>
        Enumerable.Range(0, periodo.Dias).Select(i => periodo.Desde.AddDays(i).ToDateTime(TimeOnly.MinValue)).ToList();

    /// <summary>
    /// Options list of every configured company, using the alias as the name when none is set.
    /// </summary>
    private List<ConsumoEmpresaOpcionDTO> Empresas() =>
        _empresas.ListarTodas().Select(c => new ConsumoEmpresaOpcionDTO { Alias = c.Alias, Nombre = string.IsNullOrWhiteSpace(c.Nombre) ? c.Alias : c.Nombre }).ToList();

    private static T Fallo<T>(HttpStatusCode estado, string detalle) where T : ResponseModelDTO, new() =>
        new() { Success = false, Error = new ErrorModelDTO { StatusCode = (int)estado, Detail = detalle } };

    /// <summary>
    /// The admin key is checked first, so without it no API call is attempted.
    /// </summary>
    private async Task<T> ConErrorAsync<T>(Func<Task<T>> hacer) where T : ResponseModelDTO, new()
    {
        if (!_api.Configurada)
            return Fallo<T>(HttpStatusCode.ServiceUnavailable, "Falta la Admin API key de Anthropic (" + AnthropicAdminApi.Seccion + ":AdminApiKey).");
        try
        {
            return await hacer();
        }
        catch (AnthropicAdminException ex)
        {
            // API errors keep their own status and transport errors become 502. Other exceptions,
            // cancellation included, propagate.
            return Fallo<T>(ex.Estado, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            return Fallo<T>(HttpStatusCode.BadGateway, "No se pudo hablar con Anthropic: " + ex.Message);
        }
    }
}
