using System.Data.Common;
using System.Globalization;
using System.Net;
using Microsoft.EntityFrameworkCore;
using DTOsAgenda = QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// La acción de envío que manda un informe del imprimidor: con su diseño de impresión en PDF o en
/// Excel, o directo de sus tablas en Excel si no tiene diseño. Los datos fijos del informe
/// (Entradaexportaciones) se completan con las fechas del período, un valor fijo o el id/código
/// del destinatario. Se manda a uno mismo, con la plantilla «INFORME», o a cada destinatario.
/// </summary>
public sealed class AccionEnvioInforme : IAutomatizacionAccion, IAutomatizacionPorDestinatario
{
    /// <summary>Es el formulario del imprimidor: es quien permite mandar/abrir un informe.</summary>
    internal const string Formulario = "frmExportaciones";
    /// <summary>
    /// The permission key under which report numbers are checked in
    /// AutomatizacionPermisos.PuedeAbrir.
    /// </summary>
    internal const string ClaveInforme = "NroExportacion";

    /// <summary>Tipo 40 = fecha: el fijo se muestra como calendario y se arma como DateTime.</summary>
    private const int TipoFecha = 40;
    /// <summary>Tope de un adjunto de envío.</summary>
    private const int MaxBytesAdjunto = 9 * 1024 * 1024;
    /// <summary>Los tipos de fijo que no llevan valor: no se ofrecen en el formulario.</summary>
    private static readonly HashSet<int> SinValor = new() { 70, 130, 160, 190, 200, 210, 220, 230 };
    /// <summary>Cultura con la que se leen los números y las fechas que se escriben.</summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    private readonly ISabioDbContextFactory           _dbFactory;
    private readonly SabioAPI.Services.Domain.IReportesConDbContextService _reportes;
    private readonly IExportacionesAdminService       _exportaciones;

    public AccionEnvioInforme(
        ISabioDbContextFactory dbFactory,
        SabioAPI.Services.Domain.IReportesConDbContextService reportes,
        IExportacionesAdminService exportaciones)
    {
        _dbFactory = dbFactory; _reportes = reportes; _exportaciones = exportaciones;
        // Company aliases are compared ignoring case, so differently cased aliases share one cache
        // entry.
        _casos = new Dictionary<string, List<(string, string)>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Los casos de uso del imprimidor ya leídos, por empresa.</summary>
    private readonly Dictionary<string, List<(string, string)>> _casos;

    public string Plantilla => "INFORME";

    public async Task<DTOsAgenda.AutomatizacionPlantillaDTO> CatalogoAsync(string? alias, AutomatizacionUsuario usuario)
    {
        var plantilla = new DTOsAgenda.AutomatizacionPlantillaDTO
        {
            Codigo        = Plantilla,
            Nombre        = "Envío de un informe",
            Descripcion   = "Manda un informe del sistema en PDF o Excel, con las fechas del período que elijas, a vos o a quien quieras. También a cada cliente o vendedor con lo suyo.",
            Icono         = "file-text",
            PorDestinatario = true
        };
        // Permissions are read before the query, from the per-company cache.
        var casos = await CasosAsync(alias);
        using var db = _dbFactory.CreateDbContext(alias);
        // Solo los informes que tienen diseño de impresión o al menos un detalle.
        var informes = await db.Exportaciones.AsNoTracking()
            .Where(e => e.Fastre != null || db.Detexportaciones.Any(d => d.Numexp == e.Numero))
            .Select(e => new { e.Numero, e.Nombre, e.Descri })
            .ToListAsync();
        // Only reports this user may open are listed, sorted by display name ignoring case.
        plantilla.Opciones = informes.Where(i => AutomatizacionPermisos.PuedeAbrir(usuario, casos, ClaveInforme, i.Numero))
            .Select(i => new DTOsAgenda.AutomatizacionOpcionDTO { Numero = i.Numero, Nombre = NombreInforme(i.Nombre, i.Descri, i.Numero) })
            .OrderBy(o => o.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        plantilla.Aplica = plantilla.Opciones.Count > 0;
        if (!plantilla.Aplica)
            // Dos causas posibles: no hay informes o no hay permiso para ninguno.
            plantilla.NoAplica = informes.Count == 0 ? "La empresa no tiene informes con diseño de impresión." : "No tenés acceso a ningún informe: pedile al administrador el permiso.";
        return plantilla;
    }

    public async Task<AutomatizacionDescripcion> DescribirAsync(string? alias, DTOsAgenda.AutomatizacionConfigDTO config, AutomatizacionUsuario usuario)
    {
        var nombre = string.IsNullOrWhiteSpace(config.Nombre) ? null : config.Nombre.Trim();
        using var db = _dbFactory.CreateDbContext(alias);
        var informe = await db.Exportaciones.AsNoTracking()
            .Where(e => e.Numero == config.Informe)
            .Select(e => new { e.Nombre, e.Descri, TieneDiseno = e.Fastre != null })
            .FirstOrDefaultAsync();
        // The format is worked out before the existence check so that the "no longer exists"
        // description can still show it.
        var formato = config.Formato == DTOsAgenda.AutomatizacionFormato.Excel || informe is { TieneDiseno: false } ? "Excel" : "PDF";
        // A deleted report still gets a description, carrying a warning, so the saved automation
        // stays visible.
        if (informe == null)
            return new AutomatizacionDescripcion(nombre ?? $"Informe N° {config.Informe}", $"Informe en {formato}", null, $"El informe N° {config.Informe} ya no existe.");
        var titulo = NombreInforme(informe.Nombre, informe.Descri, config.Informe);
        // Si ese usuario no puede abrir el informe (menú o selector de informes, ver AutomatizacionPermisos),
        // la descripción lo avisa.
        var permiso = AutomatizacionPermisos.PuedeAbrir(usuario, await CasosAsync(alias), ClaveInforme, config.Informe)
            ? null : $"{usuario.Nombre} no tiene permiso para abrir ese informe (su opción del menú o el selector de informes).";
        return new AutomatizacionDescripcion(nombre ?? titulo, $"Informe «{titulo}» en {formato}", null, permiso);
    }

    /// <summary>Los datos fijos del informe <paramref name="informe"/> que llevan valor, en su
    /// orden: con ellos se arma el formulario de la automatización.</summary>
    public async Task<List<DTOsAgenda.AutomatizacionEntradaInformeDTO>> EntradasAsync(string? alias, int informe)
    {
        using var db = _dbFactory.CreateDbContext(alias);
        var filas = await db.Entradaexportaciones.AsNoTracking()
            .Where(e => e.Numexp == informe)
            .OrderBy(e => e.Numero)
            .Select(e => new { e.Key, e.Nombre, e.Tipo, e.Valdef })
            .ToListAsync();
        // Inputs with no key, or whose type is in SinValor, cannot be given a value and are left
        // out of the form.
        return filas.Where(e => !string.IsNullOrWhiteSpace(e.Key) && !SinValor.Contains(Tipo(e.Tipo)))
            .Select(e => new DTOsAgenda.AutomatizacionEntradaInformeDTO
            {
                Key     = e.Key!.Trim(),
                Nombre  = string.IsNullOrWhiteSpace(e.Nombre) ? e.Key.Trim() : e.Nombre!.Trim(),
                EsFecha = Tipo(e.Tipo) == TipoFecha,
                PorDefecto = string.IsNullOrWhiteSpace(e.Valdef) ? null : e.Valdef!.Trim()
            }).ToList();
    }

    /// <summary>
    /// Arma el envío del informe sin destinatario: para mandárselo a uno mismo.
    /// </summary>
    public Task<AutomatizacionArmado> ArmarAsync(string? alias, DTOsAgenda.AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct)
        => ArmarConAsync(alias, config, turno, prueba, null, ct);

    /// <summary>
    /// La variante por destinatario: el informe se arma con el id o el código de ese destinatario
    /// y el adjunto lleva su nombre.
    /// </summary>
    public Task<AutomatizacionArmado> ArmarParaAsync(string? alias, DTOsAgenda.AutomatizacionConfigDTO config, AutomatizacionDestinatario destinatario, DateTime turno, bool prueba, CancellationToken ct)
        => ArmarConAsync(alias, config, turno, prueba, destinatario, ct);

    internal async Task<AutomatizacionArmado> ArmarConAsync(string? alias, DTOsAgenda.AutomatizacionConfigDTO config, DateTime turno, bool prueba, AutomatizacionDestinatario? destinatario, CancellationToken ct)
    {
        // El nombre del informe y si tiene diseño de impresión.
        using var db = _dbFactory.CreateDbContext(alias);
        var informe = await db.Exportaciones.AsNoTracking()
            .Where(e => e.Numero == config.Informe)
            .Select(e => new { e.Nombre, e.Descri, TieneDiseno = e.Fastre != null })
            .FirstOrDefaultAsync(ct);
        if (informe == null)
            return AutomatizacionArmado.Falla($"El informe N° {config.Informe} ya no existe.", true);
        var titulo = NombreInforme(informe.Nombre, informe.Descri, config.Informe);
        // El tipo de cada fijo del informe: el valor elegido se convierte según ese tipo
        // — fecha, entero, decimal o signo.
        var entradas = await db.Entradaexportaciones.AsNoTracking()
            .Where(e => e.Numexp == config.Informe)
            .Select(e => new { e.Key, e.Tipo })
            .ToListAsync(ct);
        var tipos = entradas.Where(e => !string.IsNullOrWhiteSpace(e.Key))
            .Select(e => (Key: e.Key!.Trim(), Tipo: Tipo(e.Tipo))).ToList();
        // The period bounds are derived from the configuration and the scheduled run time.
        var (desde, hasta) = QuataTia.DTOs.Cubos.CuboEnvioAgenda.Rango(config, turno);

        var fijos = new Dictionary<string, object?>();
        foreach (var elegida in config.Entradas ?? new List<DTOsAgenda.AutomatizacionEntradaDTO>()) {
            // Keys are matched ignoring case and surrounding spaces; an entry whose key no longer
            // exists in the report is skipped rather than failing the send.
            var entrada = tipos.FirstOrDefault(e => string.Equals(e.Item1, elegida.Key?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (entrada.Item1 == null) continue; // el fijo ya no figura en el informe
            // Una entrada atada al destinatario necesita uno: sin él, el envío no se puede armar.
            if (DTOsAgenda.AutomatizacionReglas.AtadaAlDestinatario(elegida) && destinatario == null)
                return AutomatizacionArmado.Falla($"«{entrada.Item1}» va con el número de cada destinatario: el informe se manda a cada cliente, proveedor, vendedor o usuario.", false);
            // The conversion depends on the stored type. Desde and Hasta pass the period bounds
            // unconverted, and any other choice ("Preguntar") leaves the input unset.
            object? valor = elegida.Valor switch
            {
                DTOsAgenda.AutomatizacionValorEntrada.DesdePeriodo => desde,
                DTOsAgenda.AutomatizacionValorEntrada.HastaPeriodo => hasta,
                DTOsAgenda.AutomatizacionValorEntrada.Fijo       => Convertir(elegida.Fijo, entrada.Item2),
                // El id o el código del destinatario, convertidos según el tipo del dato.
                DTOsAgenda.AutomatizacionValorEntrada.Destinatario => Convertir(destinatario!.Id.ToString(CultureInfo.InvariantCulture), entrada.Item2),
                DTOsAgenda.AutomatizacionValorEntrada.DestinatarioCodigo => Convertir(destinatario!.Codigo.ToString(CultureInfo.InvariantCulture), entrada.Item2),
                _                                                  => null // Preguntar
            };
            // A null result here means the typed fixed value could not be parsed for the input's
            // type; an empty fixed value also gives null but is allowed through, so that input is
            // simply left out of the report.
            if (elegida.Valor == DTOsAgenda.AutomatizacionValorEntrada.Fijo && valor == null && !string.IsNullOrWhiteSpace(elegida.Fijo))
                return AutomatizacionArmado.Falla($"El valor «{elegida.Fijo}» de «{entrada.Item1}» no es válido para ese dato.", false);
            if (valor != null) fijos[entrada.Item1] = valor;
        }

        // A report without a print design can only come out as Excel, whatever format was
        // configured; DescribirAsync applies the same rule.
        var excel = config.Formato == DTOsAgenda.AutomatizacionFormato.Excel || !informe.TieneDiseno;
        byte[] bytes;
        try {
            // Sin diseño, el Excel sale directo de las tablas del informe; con diseño lo imprime
            // el imprimidor en el formato elegido.
            bytes = !informe.TieneDiseno ? await _exportaciones.ExcelDeInformeAsync(alias, config.Informe, fijos.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase))
                          : await _reportes.ImprimirReporte(alias, config.Informe, excel ? "excel" : "pdf", fijos);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            Comunes.MyLogger.logger.Warning(ex, "Agenda · automatizaciones: no se pudo generar el informe {Informe} «{Nombre}» (empresa {Alias}) en {Formato}", config.Informe, titulo, alias, excel ? "Excel" : "PDF");
            // Database errors show only the first line of the message, at most 200 characters, so
            // the user sees which query failed without the full text.
            return AutomatizacionArmado.Falla(ex is DbException
                ? $"El informe «{titulo}» no se pudo generar: una de sus consultas dio error ({PrimeraLinea(ex.Message)}). Revisá los datos fijos o avisale al administrador."
                : $"El informe «{titulo}» no se pudo generar en {(excel ? "Excel" : "PDF")}; el detalle quedó registrado. Probá {(excel ? "en PDF" : "en Excel")} o imprimilo desde su pantalla con los mismos datos.", false);
        }
        // An empty result is treated as a failure, so a message is never sent without its
        // attachment.
        if (bytes.Length == 0)
            return AutomatizacionArmado.Falla($"El informe «{titulo}» no generó nada: no tiene diseño de impresión o sus consultas no devolvieron tablas.", false);
        if (bytes.Length > MaxBytesAdjunto)
            return AutomatizacionArmado.Falla($"El informe pesa {bytes.Length / 1024.0 / 1024:N1} MB y el máximo para mandar por mail es {MaxBytesAdjunto / 1024 / 1024} MB. Acotá el período.", false);

        var conPeriodo = DTOsAgenda.AutomatizacionReglas.UsaPeriodo(config);
        // A single-day period prints one date, e.g. "05/03/2025", instead of "05/03/2025 al
        // 05/03/2025".
        var periodo = desde == hasta ? $"{desde:dd/MM/yyyy}" : $"{desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}";
        // A custom subject replaces the generated one, period included; the test prefix is always
        // kept.
        var asunto = (prueba ? "[Prueba] " : string.Empty) + (string.IsNullOrWhiteSpace(config.Asunto) ? $"Informe: {titulo}" + (conPeriodo ? $" ({periodo})" : string.Empty) : config.Asunto.Trim());
        return new AutomatizacionArmado {
            Asunto = asunto,
            Html   = Cuerpo(titulo, conPeriodo ? periodo : null, excel, config.Mensaje, prueba),
            Adjuntos = new List<AgendaAdjunto> { new($"{NombreArchivo(titulo)}{(destinatario == null ? string.Empty : " - " + NombreArchivo(destinatario.Nombre))}{(conPeriodo ? $" {desde:yyyy-MM-dd}" : string.Empty)}." + (excel ? "xlsx" : "pdf"), bytes, null) }
        };
    }

    /// <summary>
    /// El cuerpo del mail: el informe va en el adjunto, así que el HTML es acompañamiento
    /// — nombre, período, el mensaje agregado y la aclaración de lo que se está viendo.
    /// </summary>
    private static string Cuerpo(string nombre, string? periodo, bool excel, string? mensaje, bool prueba)
    {
        var html = new System.Text.StringBuilder("<div style='font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222;max-width:640px;'>");
        if (prueba) html.Append("<p style='padding:8px 10px;background:#fff7e0;border:1px solid #f0d58a;border-radius:6px;'>Esto es una <strong>prueba</strong> de la automatización.</p>");
        // The message is HTML-encoded before line breaks are turned into <br/>, so user text
        // cannot inject markup.
        if (!string.IsNullOrWhiteSpace(mensaje)) html.Append("<p>").Append(Html(mensaje!).Replace("\n", "<br/>")).Append("</p>");
        html.Append("<h2 style='font-size:17px;margin:12px 0 2px;'>").Append(Html(nombre)).Append("</h2>");
        html.Append("<p style='margin:0 0 12px;color:#666;'>").Append(periodo == null ? string.Empty : "Período: " + Html(periodo) + ". ").Append("El informe va adjunto en ").Append(excel ? "Excel" : "PDF").Append(".</p></div>");
        return html.ToString();
    }

    /// <summary>
    /// Null is encoded as an empty string.
    /// </summary>
    internal static string Html(string t) => WebUtility.HtmlEncode(t ?? string.Empty);

    /// <summary>Nombre corto de un informe: el Nombre manda, el Descri acompaña, y si un informe no tiene ni nombre ni descripción se muestra por su número.</summary>
    private static string NombreInforme(string? nombre, string? descri, int numero)
        => string.IsNullOrWhiteSpace(nombre)
            ? (string.IsNullOrWhiteSpace(descri) ? $"Informe N° {numero}" : descri!.Trim())
            : nombre!.Trim();

    /// <summary>Convierte lo escrito en un fijo según el tipo de su dato: fecha (dd/mm/aaaa), número entero, decimal o signo — un Si/No usa 0/1.
    /// El signo acepta todas las formas habituales de sí (1/true/sí/si), porque un mail con «sí» debe mandar el 1, no un filtro vacío.</summary>
    private static object? Convertir(string? texto, int tipo)
    {
        var t = texto?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        switch (tipo)
        {
            // Any text other than the accepted forms of yes becomes 0, so a typo yields "no"
            // rather than an error.
            case 60: return (t.Equals("true", StringComparison.OrdinalIgnoreCase) || t == "1" || t.Equals("sí", StringComparison.OrdinalIgnoreCase) || t.Equals("si", StringComparison.OrdinalIgnoreCase)) ? 1 : 0;
            case 20: case 80: case 90: case 150: case 180:
                // The value is tried first as an integer with invariant culture, then as an es-AR
                // number. Example: "1.234,5" becomes 1234.5 as a double.
                return long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : double.TryParse(t, NumberStyles.Number, Ar, out var d) ? d : null;
            case 240: return decimal.TryParse(t, NumberStyles.Number, Ar, out var dec) ? dec : null;
            // Only these three date layouts are accepted. Example: "5/3/2025" and "2025-03-05"
            // both give March 5.
            case TipoFecha: return DateTime.TryParseExact(t, new[] { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd" }, Ar, DateTimeStyles.None, out var f) ? f : null;
            default: return t; // un texto se pasa tal cual
        }
    }

    /// <summary>
    /// A missing or non-numeric type counts as 10, which Convertir passes through as plain text.
    /// </summary>
    private static int Tipo(string? tipo) => int.TryParse(tipo, out var n) ? n : 10;

    /// <summary>Los casos de uso del formulario del imprimidor en la empresa: se leen una vez
    /// y quedan guardados por empresa.
    /// </summary>
    private async Task<List<(string, string)>> CasosAsync(string? alias)
    {
        // A null alias shares the empty-string key. After the first read, changes to the use cases
        // are not seen by this instance.
        if (_casos.TryGetValue(alias ?? string.Empty, out var cached)) return cached;
        using var db = _dbFactory.CreateDbContext(alias);
        var rows = await db.Usecase.AsNoTracking().Where(u => u.Formul == Formulario)
            .Select(u => new { u.Codigo, u.Parame }).ToListAsync();
        // Assumes Codigo and Parame are not null; the code is trimmed so it can be compared
        // against the user's permissions.
        var casos = rows.Select(u => (u.Codigo!.Trim(), u.Parame!)).ToList();
        _casos[alias ?? string.Empty] = casos;
        return casos;
    }

    private static string NombreArchivo(string nombre)
    {
        // Los caracteres que no valen en un nombre de archivo se cambian por espacios.
        var limpio = new string(nombre.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray()).Trim();
        // Names are cut to 60 characters, so two long names can end up as the same file name.
        return limpio.Length <= 60 ? limpio : limpio[..60];
    }

    private static string PrimeraLinea(string texto)
    {
        // Only the text before the first line break is kept, with its trailing periods removed, so
        // it fits inside the sentence that quotes it.
        var linea = texto.Split('\n', 2)[0].Trim().TrimEnd('.');
        return linea.Length <= 200 ? linea : linea[..200];
    }
}
