/*
 * Covers report administration: permission checks, the report library list, importing a report
 * from a DataSet XML, restoring a saved version through that same import, and building an Excel
 * for a caller without an HTTP context. It also holds helpers that read XML row values, write
 * action columns, sync files and their outputs, and save grid rows through the generic object
 * service. Permission checks and database contexts rely on GetAlias, which uses _aliasExplicito
 * once ExcelDeInformeAsync has set it. The import reads the Exportaciones, Entradas, Archivos and
 * Salidas tables into one ExportacionDetalleDTO and saves it through GuardarInformeAsync.
 * VolverAVersionAsync feeds that import with the stored XML snapshot of a version.
 */
#nullable enable

using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using QuataTia.DTOs.Exportaciones;
using QuataTia;
using SabioDbContext;

namespace SabioAPI.Services;

// Los miembros de IExportacionesAdminService que ninguna pieza tenía, escritos desde sus callers
// (ExportacionesAdminMinimalController, AccionEnvioInforme) y los docs de la interfaz.
public partial class ExportacionesAdminService
{
    // Columnas de las acciones en la tabla Exportaciones del XML: los nombres de columna del modelo.
    private static readonly string[] ColumnasAccionesXml =
    {
        "PARBT1", "SQLBT1", "PRESQL1", "POSSQL1", "PARBT2", "SQLBT2", "PRESQL2", "POSSQL2",
        "PARBT3", "SQLBT3", "PRESQL3", "POSSQL3", "URL_POST_LOGIN", "JSON_POST_LOGIN", "JSON_MODEL_POST",
        "URL_POST_TABLE", "ROWS_PER_PAGE", "CRON", "KEY_HEADER_TOKEN", "CONFIGWEB"
    };

    // El alias que trae el caller sin HttpContext (ExcelDeInformeAsync); GetAlias lo prefiere al claim.
    private string? _aliasExplicito;

    /// <summary>
    /// Supervisors can always design. Because of the short-circuiting ||, the EXP.ENTRADA
    /// permission is only queried for users who are not supervisors.
    /// </summary>
    public async Task<bool> PuedeDisenarAsync()
    {
        var alias = GetAlias();
        return await _sistemaConfig.EsUsuarioSupervisorAsync(alias)
            || await _sistemaConfig.TienePermisoAsync(alias, "EXP.ENTRADA");
    }

    /// <summary>
    /// Anyone who may design can open any report. Everyone else needs either INFORMES/ABRIR or
    /// INFORMES/AVANZADO.
    /// </summary>
    public async Task<bool> PuedeAbrirInformeAsync(int numero)
    {
        if (await PuedeDisenarAsync()) return true;
        var alias = GetAlias();
        return await _sistemaConfig.TienePermisoAsync(alias, "INFORMES/ABRIR")
            || await _sistemaConfig.TienePermisoAsync(alias, "INFORMES/AVANZADO");
    }

    /// <summary>
    /// Four untracked queries load the headers, files, outputs and filters once each, and the
    /// per-report figures are matched in memory instead of being queried per report.
    /// </summary>
    public async Task<List<ExportacionBibliotecaDTO>> BibliotecaAsync()
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var cabeceras = await db.Exportaciones.AsNoTracking().OrderBy(e => e.Nombre).ToListAsync();
        var archivos = await db.Detexportaciones.AsNoTracking().Select(d => new { d.Numero, d.Numexp }).ToListAsync();
        var salidas = await db.Salidaexportaciones.AsNoTracking().Select(s => new { s.Numero, s.Numdet }).ToListAsync();
        var entradas = await db.Entradaexportaciones.AsNoTracking().Select(e => new { e.Numexp, e.Nombre }).ToListAsync();
        // Each report's files become a set of detail numbers, and its outputs are the ones whose
        // Numdet is in that set. A button counts toward ConFunciones only when both its parameters
        // and its SQL have text. ConApi needs both the table URL and the JSON model, and Editable
        // needs Ismodi true plus Edicam text.
        return cabeceras.Select(e =>
        {
            var nrosArchivo = archivos.Where(a => a.Numexp == e.Numero).Select(a => a.Numero).ToHashSet();
            return new ExportacionBibliotecaDTO
            {
                Numero = e.Numero,
                Nombre = e.Nombre?.Trim() ?? string.Empty,
                Descri = e.Descri,
                Sistema = e.Sistema ?? false,
                TieneFastre = HayTexto(e.Fastre),
                Archivos = nrosArchivo.Count,
                ConCheck = e.Conchk ?? false,
                Editable = e.Ismodi == true && HayTexto(e.Edicam),
                ConFunciones = HayTexto(e.Parnoc) || HayTexto(e.Parcon) || (HayTexto(e.Parbt1) && HayTexto(e.Sqlbt1)) || (HayTexto(e.Parbt2) && HayTexto(e.Sqlbt2)) || (HayTexto(e.Parbt3) && HayTexto(e.Sqlbt3)),
                ConApi = HayTexto(e.Url_Post_Table) && HayTexto(e.Json_Model_Post),
                Salidas = salidas.Where(s => nrosArchivo.Contains(s.Numdet)).Select(s => s.Numero).ToList(),
                Filtros = entradas.Where(x => x.Numexp == e.Numero).Select(x => x.Nombre?.Trim() ?? string.Empty).ToList()
            };
        }).ToList();
    }

    public async Task<(bool Exito, string Mensaje)> VolverAVersionAsync(int numero, int version)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        // Sólo las versiones de este informe: el título empieza por "Informe {numero}:" como en HistorialAsync.
        var prefijo = $"Informe {numero}:";
        // A version number alone is not trusted: it must be of the report-version type and have a
        // title starting with the report's prefix, or the restore is refused before any snapshot
        // is read.
        var esDelInforme = await db.Versiones.AsNoTracking()
            .AnyAsync(v => v.Numero == version && v.Tipo == TipoVersionInforme && v.Titulo != null && v.Titulo.StartsWith(prefijo));
        if (!esDelInforme) return (false, $"La versión {version} no es del informe {numero}.");
        // The snapshot is the first archive row of the snapshot type for that version. Missing or
        // zero-length data fails with a message instead of importing an empty stream.
        var foto = await db.Versiones_Arc.AsNoTracking()
            .Where(a => a.Numver == version && a.Tipo == TipoFotoInforme)
            .Select(a => a.Data)
            .FirstOrDefaultAsync();
        if (foto is null || foto.Length == 0) return (false, $"La versión {version} no guardó la foto del informe.");
        using var stream = new MemoryStream(foto);
        // Passing numero as reemplazar makes the import overwrite this same report, and the
        // summary records which version it came from. On failure the import's own message is
        // returned.
        var (ok, mensaje, _) = await ImportarXmlAsync(stream, numero, $"volvió a la versión {version}");
        return ok ? (true, $"El informe {numero} volvió a la versión {version}.") : (false, mensaje);
    }

    public async Task<(bool Exito, string Mensaje, int? Numero)> ImportarXmlAsync(Stream xmlStream, int? reemplazar = null, string? resumen = null)
    {
        var ds = new DataSet();
        try
        {
            // ReadSchema applies the schema carried inside the XML. Any read error is returned as
            // a message together with a null number instead of being thrown.
            ds.ReadXml(xmlStream, XmlReadMode.ReadSchema);
        }
        catch (Exception ex)
        {
            return (false, $"El XML no se pudo leer: {ex.Message}", null);
        }
        var dtExp = ds.Tables["Exportaciones"];
        if (dtExp is null || dtExp.Rows.Count == 0) return (false, "El XML no tiene la tabla Exportaciones del informe.", null);
        // Only the first row of Exportaciones is read; any further rows are ignored.
        var cab = dtExp.Rows[0];

        // Numero 0 asks GuardarInformeAsync for a new report, and a reemplazar value targets that
        // existing number. Columns missing from the XML come through as null, because Texto and
        // Valor check each column first.
        var dto = new ExportacionDetalleDTO
        {
            Numero = reemplazar ?? 0,
            Nombre = Texto(cab, "NOMBRE") ?? string.Empty,
            Descri = Texto(cab, "DESCRI") ?? string.Empty,
            Sistema = Valor<bool>(cab, "SISTEMA"),
            Tiprep = Valor<int>(cab, "TIPREP"),
            Parnoc = Texto(cab, "PARNOC"),
            Parcon = Texto(cab, "PARCON"),
            Conchk = Valor<bool>(cab, "CONCHK"),
            Ismodi = Valor<bool>(cab, "ISMODI"),
            Edicam = Texto(cab, "EDICAM"),
            Combexp = Valor<bool>(cab, "COMBEXP"),
            Codificacion = Texto(cab, "CODIFI"),
            Web = ConfigWebJson.Leer<EsquemaConfigWebDTO>(Texto(cab, "CONFIGWEB"))
        };
        // The action fields are read only when PARBT1 is present, so XML without action columns
        // leaves Acciones as the DTO builds it.
        if (dtExp.Columns.Contains("PARBT1"))
        {
            dto.Acciones = new AccionesEsquemaDTO
            {
                Parbt1 = Texto(cab, "PARBT1"), Sqlbt1 = Texto(cab, "SQLBT1"), Presql1 = Texto(cab, "PRESQL1"), Possql1 = Texto(cab, "POSSQL1"),
                Parbt2 = Texto(cab, "PARBT2"), Sqlbt2 = Texto(cab, "SQLBT2"), Presql2 = Texto(cab, "PRESQL2"), Possql2 = Texto(cab, "POSSQL2"),
                Parbt3 = Texto(cab, "PARBT3"), Sqlbt3 = Texto(cab, "SQLBT3"), Presql3 = Texto(cab, "PRESQL3"), Possql3 = Texto(cab, "POSSQL3"),
                UrlPostLogin = Texto(cab, "URL_POST_LOGIN"), JsonPostLogin = Texto(cab, "JSON_POST_LOGIN"), JsonModelPost = Texto(cab, "JSON_MODEL_POST"),
                UrlPostTable = Texto(cab, "URL_POST_TABLE"), RowsPerPage = Valor<int>(cab, "ROWS_PER_PAGE"), Cron = Texto(cab, "CRON"),
                KeyHeaderToken = Texto(cab, "KEY_HEADER_TOKEN")
            };
        }
        // Las filas del XML traen los números del informe de origen: entran como nuevas (número 0).
        foreach (DataRow r in ds.Tables["Entradas"]?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
            dto.Entradas.Add(new EntradaExportacionDTO
            {
                Nombre = Texto(r, "NOMBRE") ?? string.Empty, Key = Texto(r, "KEY") ?? string.Empty, Tipo = Texto(r, "TIPO") ?? string.Empty,
                Tablafo = Texto(r, "TABLAFO"), Campfo = Texto(r, "CAMPFO"), Opcion = Valor<bool>(r, "OPCION"), Valdef = Texto(r, "VALDEF"),
                Web = ConfigWebJson.Leer<EntradaConfigWebDTO>(Texto(r, "CONFIGWEB"))
            });
        var dtSal = ds.Tables["Salidas"];
        // A file keeps its source NUMERO only to pick up its outputs, which are matched by NUMDET
        // within the same XML and then attached to the file.
        foreach (DataRow r in ds.Tables["Archivos"]?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
        {
            var nroOrigen = Valor<int>(r, "NUMERO");
            var archivo = new ArchivoExportacionDTO
            {
                Nombre = Texto(r, "NOMBRE") ?? string.Empty, Archiv = Texto(r, "ARCHIV") ?? string.Empty, Tipo = Valor<int>(r, "TIPO") ?? 0,
                Sql = Texto(r, "SQL"), Separa = Texto(r, "SEPARA"), Sincab = Valor<bool>(r, "SINCAB")
            };
            foreach (DataRow s in dtSal?.Rows.Cast<DataRow>().Where(s => Valor<int>(s, "NUMDET") == nroOrigen) ?? Enumerable.Empty<DataRow>())
                archivo.Salidas.Add(new SalidaExportacionDTO
                {
                    Campo = Texto(s, "CAMPO") ?? string.Empty, Orden = Valor<int>(s, "ORDEN"), Nombre = Texto(s, "NOMBRE") ?? string.Empty,
                    Tipo = Texto(s, "TIPO") ?? string.Empty, Desde = Valor<int>(s, "DESDE"), Hasta = Valor<int>(s, "HASTA"), Format = Texto(s, "FORMAT"),
                    Web = ConfigWebJson.Leer<SalidaConfigWebDTO>(Texto(s, "CONFIGWEB"))
                });
            dto.Archivos.Add(archivo);
        }
        // The name is checked only after every table has been read, and a blank name fails without
        // anything being saved.
        if (string.IsNullOrWhiteSpace(dto.Nombre)) return (false, "El XML no trae el nombre del informe.", null);

        // FASTRE is passed separately as empty text when absent. Without an explicit summary, the
        // text records either an import or a replacement by the report's trimmed name.
        var (numero, error) = await GuardarInformeAsync(dto, Texto(cab, "FASTRE") ?? string.Empty, resumen ?? (reemplazar is null ? $"importó «{dto.Nombre.Trim()}»" : $"reemplazó con «{dto.Nombre.Trim()}»"));
        return error is null ? (true, $"Informe {numero} importado.", numero) : (false, error, null);
    }

    /// <summary>
    /// The alias is lower-cased and stored before ExcelPlanoAsync runs, so every alias lookup
    /// inside it uses this value. A failed result is turned into an InvalidOperationException that
    /// carries its error message.
    /// </summary>
    public async Task<byte[]> ExcelDeInformeAsync(string alias, int numero, Dictionary<string, object?> filtros)
    {
        _aliasExplicito = alias.ToLower();
        var r = await ExcelPlanoAsync(numero, new VistaPreviaRequestDTO { Filtros = filtros });
        if (!r.Success) throw new InvalidOperationException(r.ErrorMessage ?? $"No se pudo generar el Excel del informe {numero}.");
        return r.Content;
    }

    // Las acciones y la config web del esquema, como columnas de la tabla Exportaciones del XML.
    private static void AgregarAccionesAlXml(DataTable dt, DataRow row, AccionesEsquemaDTO ac, EsquemaConfigWebDTO? web)
    {
        // The columns are added here, so the table must not already contain them, since
        // DataColumnCollection.Add throws on a duplicate name. ROWS_PER_PAGE is the only integer
        // column.
        foreach (var c in ColumnasAccionesXml)
            dt.Columns.Add(c, c == "ROWS_PER_PAGE" ? typeof(int) : typeof(string));
        // The values follow the order of ColumnasAccionesXml, and the loop pairs them by index, so
        // both lists must stay aligned. A null value is written as DBNull.
        object?[] valores =
        {
            ac.Parbt1, ac.Sqlbt1, ac.Presql1, ac.Possql1, ac.Parbt2, ac.Sqlbt2, ac.Presql2, ac.Possql2,
            ac.Parbt3, ac.Sqlbt3, ac.Presql3, ac.Possql3, ac.UrlPostLogin, ac.JsonPostLogin, ac.JsonModelPost,
            ac.UrlPostTable, ac.RowsPerPage, ac.Cron, ac.KeyHeaderToken, ConfigWebJson.Escribir(web)
        };
        for (int i = 0; i < ColumnasAccionesXml.Length; i++)
            row[ColumnasAccionesXml[i]] = valores[i] ?? DBNull.Value;
    }

    /// <summary>
    /// A missing column and a DBNull value both give null; any other value is converted to its
    /// string form.
    /// </summary>
    private static string? Texto(DataRow r, string columna) =>
        r.Table.Columns.Contains(columna) && r[columna] is not DBNull ? Convert.ToString(r[columna]) : null;

    /// <summary>
    /// Missing or DBNull gives null, and any other value goes through Convert.ChangeType. For
    /// example, the text "1" becomes 1 as an int, while text that cannot be converted throws.
    /// </summary>
    private static T? Valor<T>(DataRow r, string columna) where T : struct =>
        r.Table.Columns.Contains(columna) && r[columna] is not DBNull ? (T)Convert.ChangeType(r[columna], typeof(T)) : null;

    // Tipo de Detexportaciones: 1 es el archivo de texto de posiciones fijas (el "case 1: // TXT" de GenerarArchivoAsync).
    private static class TipoDetalle
    {
        public const int Texto = 1;
    }

    // BuscarEnSqlAsync: el SQL de detalle contiene el texto buscado, sin distinguir mayúsculas.
    private static bool RCompatible(string? sql, string buscado) =>
        sql is not null && sql.Contains(buscado, StringComparison.OrdinalIgnoreCase);

    /// <summary>Opciones para el combo de artículos: por código exacto con clave, o por código/descripción con texto.</summary>
    private static async Task<List<SelectOption>> BuscarArticulosAsync(SabioDbContext.SabioDbContext db, string texto, string? clave, int tope)
    {
        // A clave takes precedence and matches the code exactly. Only the column side of the text
        // search is upper-cased, so texto needs to arrive upper-case to match regardless of case.
        // With neither, the first tope articles by description are returned.
        IQueryable<ArticulosModel> query = db.Articulos.AsNoTracking();
        if (clave is not null)
            query = query.Where(a => a.Codigo == clave);
        else if (texto.Length > 0)
            query = query.Where(a => (a.Codigo != null && a.Codigo.ToUpper().Contains(texto)) || (a.Descri != null && a.Descri.ToUpper().Contains(texto)));
        var lista = await query.OrderBy(a => a.Descri).Take(tope).Select(a => new { a.Codigo, a.Descri }).ToListAsync();
        // The option value is the trimmed code, or empty for a null code. The label shows the
        // description with the code in brackets.
        return lista.Select(a => new SelectOption(a.Codigo?.Trim() ?? string.Empty, $"{a.Descri?.Trim()} ({a.Codigo?.Trim()})")).ToList();
    }

    // Un parámetro de la empresa que se enciende con BOOLE1 (SIN-TOKEN, USA-PUT de la subida a la API).
    private static bool ParametroActivo(Dictionary<string, ParametrosModel> parametros, string codigo) =>
        parametros.TryGetValue(codigo, out var parametro) && parametro.Boole1.GetValueOrDefault();

    // Un filtro del encabezado del Excel: "Etiqueta: valor", o sólo la etiqueta si no tiene valor.
    private static string FormatearFiltroAplicado(FiltroAplicadoDTO filtro) =>
        string.IsNullOrWhiteSpace(filtro.Valor) ? filtro.Etiqueta?.Trim() ?? string.Empty : $"{filtro.Etiqueta?.Trim()}: {filtro.Valor.Trim()}";

    // Los archivos del informe con sus salidas, como SincronizarEntradasAsync: los que no vienen con
    // número son nuevos, los quitados se borran (con sus salidas).
    private static async Task SincronizarArchivosAsync(SabioDbContext.SabioDbContext db, int numero, List<ArchivoExportacionDTO> archivos)
    {
        // The current files and all their outputs are loaded once, so the matching below is done
        // in memory.
        var actuales = await db.Detexportaciones.Where(d => d.Numexp == numero).ToListAsync();
        var nrosActuales = actuales.Select(a => a.Numero).ToList();
        var salidasActuales = await db.Salidaexportaciones.Where(s => nrosActuales.Contains(s.Numdet)).ToListAsync();
        // Only positive numbers sent by the caller keep a file. Current files outside that set are
        // deleted together with their outputs, and a positive number with no current match is
        // treated as a new file.
        var quedan = archivos.Where(a => a.Numero > 0).Select(a => a.Numero).ToHashSet();
        foreach (var borrar in actuales.Where(a => !quedan.Contains(a.Numero)))
        {
            db.Salidaexportaciones.RemoveRange(salidasActuales.Where(s => s.Numdet == borrar.Numero));
            db.Detexportaciones.Remove(borrar);
        }
        foreach (var a in archivos)
        {
            var model = a.Numero > 0 ? actuales.FirstOrDefault(x => x.Numero == a.Numero) : null;
            if (model is null)
            {
                // A new file takes its number from ObtenerSiguienteNumeroArchivo before its
                // outputs are handled, because they use model.Numero as their Numdet.
                model = new DetexportacionesModel { Numero = await ObtenerSiguienteNumeroArchivo(db), Numexp = numero };
                db.Detexportaciones.Add(model);
            }
            model.Nombre = a.Nombre?.Trim() ?? string.Empty;
            model.Archiv = a.Archiv?.Trim() ?? string.Empty;
            model.Tipo = a.Tipo;
            model.Sql = a.Sql;
            model.Separa = a.Separa;
            model.Sincab = a.Sincab;

            // For a new file this list is empty, so every output it carries is created.
            var suyas = salidasActuales.Where(s => s.Numdet == model.Numero).ToList();
            var quedanSalidas = a.Salidas.Where(s => s.Numero > 0).Select(s => s.Numero).ToHashSet();
            db.Salidaexportaciones.RemoveRange(suyas.Where(s => !quedanSalidas.Contains(s.Numero)));
            foreach (var s in a.Salidas)
            {
                var salida = s.Numero > 0 ? suyas.FirstOrDefault(x => x.Numero == s.Numero) : null;
                if (salida is null)
                {
                    salida = new SalidaexportacionesModel { Numero = await ObtenerSiguienteNumeroSalida(db), Numdet = model.Numero };
                    db.Salidaexportaciones.Add(salida);
                }
                salida.Campo = s.Campo?.Trim() ?? string.Empty;
                salida.Orden = s.Orden;
                salida.Nombre = s.Nombre?.Trim() ?? string.Empty;
                salida.Tipo = s.Tipo?.Trim() ?? string.Empty;
                salida.Desde = s.Desde;
                salida.Hasta = s.Hasta;
                salida.Format = s.Format;
                salida.Configweb = ConfigWebJson.Escribir(s.Web);
            }
        }
        // One SaveChangesAsync at the end saves the deletions, updates and inserts together.
        await db.SaveChangesAsync();
    }

    // AccionFilasRequestDTO.Filtros llega como el JSON de los filtros del formulario; los valores
    // quedan como JsonElement, que ObtenerParametrosEntradaAsync desempaqueta.
    private static Dictionary<string, object> FiltrosDeJson(string? filtros) =>
        string.IsNullOrWhiteSpace(filtros)
            ? new Dictionary<string, object>()
            : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(filtros) ?? new Dictionary<string, object>();

    // Una fila de AccionFilasRequestDTO.Filas: llega del body como JsonElement (objeto campo → valor).
    private static Dictionary<string, object?> FilaComoDiccionario(object fila) => fila switch
    {
        Dictionary<string, object?> d => d,
        System.Text.Json.JsonElement e => System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(e.GetRawText()) ?? new Dictionary<string, object?>(),
        _ => System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(System.Text.Json.JsonSerializer.Serialize(fila)) ?? new Dictionary<string, object?>()
    };

    // Las tres operaciones de la grilla de GrabarFilasAsync, por el OBJ genérico (que aplica sus
    // filtros y permisos); una fila rechazada lanza y IntentarFilaAsync anota el motivo.
    private async Task BorrarFilaAsync(IEntityType entidad, IReadOnlyList<IProperty> clave, Dictionary<string, object> fila)
    {
        // Deletion uses the entity's CLR type name and a key built with no output configuration. A
        // false result from DeleteAsync is thrown so the caller can record the reason.
        var id = IdDeFila(entidad, clave, fila, new Dictionary<string, SalidaConfigWebDTO>());
        if (!await _objGenerico.DeleteAsync(((IReadOnlyTypeBase)entidad).ClrType.Name, id))
            throw new InvalidOperationException("La fila no se pudo borrar.");
    }

    private async Task CambiarFilaAsync(GrabarFilasResponseDTO resp, IEntityType entidad, IReadOnlyList<IProperty> clave,
        IReadOnlyDictionary<string, SalidaConfigWebDTO> salidas, string nombreEntidad, GrabarFilaCambioDTO cambio)
    {
        // When the change leaves no values to update, nothing is sent and the change is not
        // counted. Cambios only grows after UpdateAsync succeeds.
        var id = IdDeFila(entidad, clave, cambio.Clave, salidas);
        var valores = ValoresDeFila(entidad, cambio.Valores, salidas, false);
        if (valores.Count == 0) return;
        if (!await _objGenerico.UpdateAsync(nombreEntidad, id, valores))
            throw new InvalidOperationException("La fila no se pudo cambiar.");
        resp.Cambios++;
    }

    private async Task AgregarFilaAsync(GrabarFilasResponseDTO resp, IEntityType entidad, IReadOnlyList<IProperty> clave,
        IReadOnlyDictionary<string, SalidaConfigWebDTO> salidas, string nombreEntidad, Dictionary<string, object> alta)
    {
        // CompletarClaveAsync works on the values before CreateAsync, so anything it adds to the
        // key is part of the insert. Altas only grows after the insert succeeds.
        var valores = ValoresDeFila(entidad, alta, salidas, true);
        await CompletarClaveAsync(nombreEntidad, clave, valores);
        if (!await _objGenerico.CreateAsync(nombreEntidad, valores))
            throw new InvalidOperationException("La fila no se pudo agregar.");
        resp.Altas++;
    }
}
