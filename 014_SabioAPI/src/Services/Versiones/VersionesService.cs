/*
 * Builds detail and per-record history views of recorded versions (change sets) from the database
 * chosen by the caller's alias. ObtenerAsync starts from one version number and loads that version
 * if visible, its reversions, its detail rows grouped by table and key, and its attached files.
 * HistorialAsync starts from one table and key and lists the versions that touched it, newest
 * first, marking which ones can be restored. Both resolve the alias, check availability, run
 * MigrarPreciosAsync and compute visibility with VistaAsync and Visibles before querying. Item,
 * Estado and Revertible turn a header row plus the preloaded Datos into display fields.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Versiones;
using SabioDbContext;

namespace SabioAPI.Services.Versiones;

public sealed partial class VersionesService(
    ISabioDbContextFactory dbFactory,
    Microsoft.AspNetCore.Http.IHttpContextAccessor http,
    IPkSequenceService pk,
    IUseCaseEventLogService log,
    ISistemaConfigService config) : ServiceErrorBase, IVersionesService
{
    private const int TopeListado = 300;
    /// <summary>
    /// Caps how many grouped records get descriptions and DTOs in the detail; TotalRegistros still
    /// reports the full group count.
    /// </summary>
    private const int TopeRegistros = 1000;
    /// <summary>
    /// Caps how many distinct version numbers the history takes for one record, counted before the
    /// visibility filter.
    /// </summary>
    private const int TopeHistorial = 200;

    public const string Generador = "GEN_VERSIONES";

    private const int MesesDetalle = 24;

    private const int MesesArchivos = 6;

    private readonly ISabioDbContextFactory _dbFactory = dbFactory;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _http = http;
    private readonly IPkSequenceService _pk = pk;
    private readonly IUseCaseEventLogService _log = log;
    private readonly ISistemaConfigService _config = config;

    private const int VersionesPorTanda = 25;

    private const int TopeBusquedas = 50;

    public async Task<VersionDetalleDTO?> ObtenerAsync(int numero, CancellationToken cancellationToken = default)
    {
        // A missing alias yields null rather than an error, the same result as an unknown version.
        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
            return null;

        await using var db = _dbFactory.CreateDbContext(alias);
        if (!await DisponibleAsync(db, cancellationToken))
            return null;

        await MigrarPreciosAsync(alias, cancellationToken);
        var vista = await VistaAsync(alias);

        // Visibility applies only to the requested version; its reversions below are loaded
        // whoever made them.
        var v = await Visibles(db.Versiones.AsNoTracking(), vista)
            .FirstOrDefaultAsync(x => x.Numero == numero, cancellationToken);
        if (v is null)
            return null;

        var reversiones = await db.Versiones.AsNoTracking()
            .Where(r => r.Revierte == numero && r.Accion == "REVIERTE")
            .OrderBy(r => r.Numero)
            .ToListAsync(cancellationToken);

        // Datos is loaded once for the version and all its reversions so Item can render every one
        // of them from the same lookups.
        var datos = await DatosAsync(db, [v, .. reversiones], cancellationToken);

        var renglones = await db.Versiones_Det.AsNoTracking()
            .Where(d => d.Numver == numero)
            .OrderBy(d => d.Orden)
            .ToListAsync(cancellationToken);

        // The result is keyed by normalized (table, key) and feeds RevertidoEn for each record
        // below.
        var revertidoEn = await RevertidosEnAsync(db, reversiones.Select(r => r.Numero).ToList(), cancellationToken);
        var grupos = Agrupar(renglones);
        // Descriptions are resolved only for the groups that will actually be emitted, matching
        // the cap in the loop below.
        var descripciones = await ResolverDescripcionesAsync(grupos.Take(TopeRegistros).ToList(), db, cancellationToken);

        var cabecera = Item(v, datos);
        // Only groups on the main table are counted: for a PRECIOS version with groups on
        // ARTICULOS and other tables, only the ARTICULOS groups add to Altas, Bajas and Cambios.
        var principal = TablaPrincipal(grupos, v.Tipo);
        cabecera.Altas = grupos.Count(g => g.Tabla == principal && g.Operac == "ALTA");
        cabecera.Bajas = grupos.Count(g => g.Tabla == principal && g.Operac == "BAJA");
        cabecera.Cambios = grupos.Count(g => g.Tabla == principal && g.Operac == "MODI");

        var detalle = new VersionDetalleDTO
        {
            Cabecera = cabecera,
            Pedido = (v.Pedido ?? "").Trim(),
            Charla = v.Charla?.Trim(),
            Borrador = v.Borrador?.Trim(),
            Importacion = v.Numimp,
            TotalRegistros = grupos.Count,
            Reversiones = reversiones.Select(r => Item(r, datos)).ToList(),
        };

        detalle.Archivos = await db.Versiones_Arc.AsNoTracking()
            .Where(a => a.Numver == numero)
            .OrderBy(a => a.Orden)
            .Select(a => new VersionArchivoDTO { Orden = a.Orden, Nombre = a.Nombre, Tipo = a.Tipo })
            .ToListAsync(cancellationToken);

        foreach (var archivo in detalle.Archivos)
        {
            archivo.Nombre = archivo.Nombre.Trim();
            archivo.Tipo = archivo.Tipo.Trim();
        }

        foreach (var g in grupos.Take(TopeRegistros))
        {
            // The entity can be null for a table the model does not know; Campos receives it as
            // is.
            var entidad = VersionesModelo.Entidad(db, g.Tabla);
            detalle.Registros.Add(new VersionRegistroDTO
            {
                Tabla = g.Tabla,
                TablaEtiqueta = VersionesEtiquetas.Tabla(g.Tabla),
                Clave = g.Clave,
                Descripcion = descripciones.GetValueOrDefault((g.Tabla, g.Clave)),
                Operacion = g.Operac,
                Campos = Campos(entidad, g),
                RevertidoEn = revertidoEn.TryGetValue((g.Tabla, g.Clave), out var en) ? en : null,
            });
        }

        // Computed from every group, not only the capped ones.
        detalle.NoVuelven = NoVuelven(db, grupos);
        return detalle;
    }

    public async Task<HistorialRegistroDTO> HistorialAsync(string tabla, string clave, CancellationToken cancellationToken = default)
    {
        // The table is upper-cased but the key is only trimmed, the same normalization Agrupar
        // applies, while the query below compares the stored columns to these values directly.
        var t = (tabla ?? "").Trim().ToUpperInvariant();
        var k = (clave ?? "").Trim();
        var resultado = new HistorialRegistroDTO { Tabla = t, Clave = k };

        var alias = Alias();
        // The returned result still echoes the normalized table and key.
        if (string.IsNullOrEmpty(alias) || t.Length == 0 || k.Length == 0)
            return resultado;

        await using var db = _dbFactory.CreateDbContext(alias);
        if (!await DisponibleAsync(db, cancellationToken))
        {
            resultado.SinEstructura = true;
            return resultado;
        }

        await MigrarPreciosAsync(alias, cancellationToken);
        var vista = await VistaAsync(alias);

        // If the table is unknown or the key cannot be parsed into key values, Existe stays false,
        // which blocks every restore flag below.
        var entidad = VersionesModelo.Entidad(db, t);
        if (entidad is not null)
        {
            var valores = VersionesModelo.ValoresClave(entidad, k);
            if (valores is not null)
            {
                var actual = await db.FindAsync(entidad.ClrType, valores, cancellationToken);
                resultado.Existe = actual is not null;
                if (actual is not null)
                    resultado.Descripcion = Descripcion(entidad, p => p.PropertyInfo?.GetValue(actual));
            }
        }

        var renglones = await db.Versiones_Det.AsNoTracking()
            .Where(d => d.Tabla == t && d.Clave == k)
            .ToListAsync(cancellationToken);

        // All rows for the record are loaded, then only the newest distinct version numbers are
        // kept.
        var numeros = renglones.Select(r => r.Numver)
            .Distinct()
            .OrderByDescending(n => n)
            .Take(TopeHistorial)
            .ToList();

        // Filtering by visibility after the cap can leave fewer than TopeHistorial events.
        var versiones = await Visibles(db.Versiones.AsNoTracking(), vista)
            .Where(v => numeros.Contains(v.Numero))
            .OrderByDescending(v => v.Numero)
            .ToListAsync(cancellationToken);

        var datos = await DatosAsync(db, versiones, cancellationToken);

        var huboAltaOBaja = false;
        for (var i = 0; i < versiones.Count; i++)
        {
            var v = versiones[i];
            // Each version here came from these rows, so it has at least one matching row and the
            // group list is never empty.
            var grupo = Agrupar(renglones.Where(r => r.Numver == v.Numero).OrderBy(r => r.Orden).ToList()).First();

            // When the current row was not found, the description falls back to the newest event's
            // data.
            resultado.Descripcion ??= Descripcion(entidad, grupo);

            resultado.Eventos.Add(new HistorialEventoDTO
            {
                Version = Item(v, datos),
                Operacion = grupo.Operac,
                Campos = Campos(entidad, grupo),
                PuedeRestaurar = i > 0 && resultado.Existe && !huboAltaOBaja && grupo.Operac != "BAJA",
            });

            if (grupo.Operac is "ALTA" or "BAJA")
                huboAltaOBaja = true;
        }

        return resultado;
    }

    private static IQueryable<VersionesModel> Visibles(IQueryable<VersionesModel> q, Vista vista)
    {
        // Todas sees every version; otherwise users see their own, plus any PRECIOS version when
        // Precios is granted.
        if (vista.Todas)
            return q;

        var usuario = vista.Usuario;
        if (!vista.Precios)
            return q.Where(v => v.Usuari == usuario);

        return q.Where(v => v.Tipo == "PRECIOS" || v.Usuari == usuario);
    }

    private async Task<Vista> VistaAsync(string alias)
    {
        var todas = await VersionesPermisos.VeTodasAsync(_config, alias);
        // Seeing all implies seeing prices, and the short-circuit skips the second config read.
        var precios = todas || await VersionesPermisos.VePreciosAsync(_config, alias);
        return new Vista(todas, precios, Usuari());
    }

    private static VersionItemDTO Item(VersionesModel v, Datos datos)
    {
        var accion = (v.Accion ?? "").Trim().ToUpperInvariant();
        var (puede, motivo) = Revertible(v, datos);
        // When the version has no entry, sentido keeps its default value.
        datos.Sentido.TryGetValue(v.Numero, out var sentido);
        var origen = (v.Origen ?? "").Trim().ToUpperInvariant();
        var tipo = (v.Tipo ?? "").Trim();

        return new VersionItemDTO
        {
            Numero = v.Numero,
            Fecha = v.Fecha,
            Hora = (v.Hora ?? "").Trim(),
            UsuarioNumero = v.Usuari,
            Usuario = datos.Usuarios.GetValueOrDefault(v.Usuari, v.Usuari.ToString(CultureInfo.InvariantCulture)),
            Origen = origen,
            OrigenTexto = VersionesEtiquetas.Origen(origen, v.Modelo, v.Numimp),
            Modelo = v.Modelo?.Trim(),
            Tipo = tipo,
            TipoEtiqueta = VersionesEtiquetas.Tipo(tipo),
            Accion = accion,
            Titulo = (v.Titulo ?? "").Trim(),
            Campos = (v.Campos ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(c => VersionesEtiquetas.Campo(datos.EntidadDeTipo(tipo), c))
                .Distinct()
                .ToList(),
            Cantidad = v.Cantid,
            Estado = Estado(v, datos),
            Revierte = v.Revierte,
            Revertido = v.Revertido,
            PuedeRevertir = puede,
            MotivoNoRevertir = motivo,
            Proveedor = string.IsNullOrWhiteSpace(v.Proveed) ? null : v.Proveed.Trim(),
            Rubro = v.Rubro is short rubro ? datos.Rubros.GetValueOrDefault(rubro) : null,
            Archivo = datos.Archivos.GetValueOrDefault(v.Numero),
            Suben = sentido.Item1,
            Bajan = sentido.Item2,
            Depurada = v.Depura,
        };
    }

    /// <summary>
    /// Checks run in precedence order: a reversion or restoration row reports that first, then full
    /// reversion beats partial reversion, and purging is reported last.
    /// </summary>
    private static string Estado(VersionesModel v, Datos datos)
    {
        var accion = (v.Accion ?? "").Trim().ToUpperInvariant();
        if (accion == "REVIERTE")
            return "Reversión";
        if (accion == "RESTAURA")
            return "Restauración";
        if (v.Revertido.HasValue)
            return "Revertida";
        if (datos.RevertidasEnParte.Contains(v.Numero))
            return "Revertida en parte";
        if (!v.Depura.HasValue)
            return "Vigente";
        return "Depurada";
    }

    /// <summary>
    /// The first matching reason wins; for example, a fully reverted version that was also purged
    /// reports the reversion message.
    /// </summary>
    private static (bool Puede, string? Motivo) Revertible(VersionesModel v, Datos datos)
    {
        var accion = (v.Accion ?? "").Trim().ToUpperInvariant();
        if (accion == "REVIERTE")
            return (false, "Una reversión no se revierte. Para volver a esos valores, aplicá de nuevo o restaurá el registro desde su historial.");
        if (accion == "RESTAURA")
            return (false, "Una restauración no se revierte: restaurá de nuevo desde el historial del registro.");
        if (v.Revertido.HasValue)
            return (false, $"Ya se revirtió entera en la versión #{v.Revertido}.");
        if (v.Depura.HasValue)
            return (false, $"El detalle se depuró el {v.Depura.Value:dd/MM/yyyy}: se ve la cabecera, pero ya no se puede revertir.");
        if (v.Numimp is int importacion && datos.ImportacionesConScript.Contains(importacion))
            return (false, "La importación corrió un script final que pudo cambiar otras tablas: se ve qué cambió, pero no se revierte.");
        return (true, null);
    }

    /// <summary>
    /// Rows sharing a normalized (table, key) are merged into one group, and groups keep the order
    /// in which their first row appears.
    /// </summary>
    private static List<Grupo> Agrupar(IEnumerable<Versiones_DetModel> renglones)
    {
        var grupos = new List<Grupo>();
        var porClave = new Dictionary<(string, string), Grupo>();
        foreach (var d in renglones)
        {
            var clave = ((d.Tabla ?? "").Trim().ToUpperInvariant(), (d.Clave ?? "").Trim());
            if (!porClave.TryGetValue(clave, out var grupo))
            {
                grupo = new Grupo(clave.Item1, clave.Item2, new List<Versiones_DetModel>());
                porClave[clave] = grupo;
                grupos.Add(grupo);
            }
            grupo.Renglones.Add(d);
        }
        return grupos;
    }

    /// <summary>
    /// PRECIOS always maps to ARTICULOS; otherwise the type wins if a group uses it as a table
    /// name, else the table with the most groups. Example: groups on A, B, B give B. In a tie the
    /// table seen first wins because the ordering is stable, and with no groups the normalized type
    /// is returned.
    /// </summary>
    private static string TablaPrincipal(List<Grupo> grupos, string? tipo)
    {
        var t = (tipo ?? "").Trim().ToUpperInvariant();
        if (t == "PRECIOS")
            return "ARTICULOS";
        if (grupos.Any(g => g.Tabla == t))
            return t;

        return grupos.GroupBy(g => g.Tabla)
            .OrderByDescending(x => x.Count())
            .Select(x => x.Key)
            .FirstOrDefault() ?? t;
    }
}
