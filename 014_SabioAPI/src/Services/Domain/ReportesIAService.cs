/*
 * Builds and checks report proposals for the reports agent against one company's database, which
 * is chosen by alias. ArmarPropuestaAsync handles new reports and hands off to ArmarEdicionAsync
 * when a positive edit number comes in. Both paths check the name and the SQL length, require an
 * input for every @TOKEN, run the SQL once through the exports service's trial preview with Top
 * 20, shape outputs and warnings, and validate actions. Each returns either a filled proposal or
 * an error text, never both. LeerEsquemaAsync supplies the report detail used by the edit path,
 * and methods that query open a context from the factory per call and pass it to the helpers.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Servicio del agente de Reportes: busca informes vecinos, lee el esquema de un informe y arma
/// propuestas de informes nuevos o editados.
/// </summary>
public sealed partial class ReportesIAService : ServiceErrorBase, IReportesIAService
{
    /// <summary>
    /// Gives one database context per company alias; callers dispose it with await using when the
    /// method ends.
    /// </summary>
    private readonly ISabioDbContextFactory dbFactory;
    /// <summary>
    /// Exports service that provides the report detail and runs the trial of candidate SQL.
    /// </summary>
    private readonly IExportacionesAdminService exportaciones;
    private readonly ISistemaConfigService sistemaConfig;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor httpContext;

    public ReportesIAService(ISabioDbContextFactory dbFactory, IExportacionesAdminService exportaciones,
        ISistemaConfigService sistemaConfig, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContext)
    {
        this.dbFactory = dbFactory;
        this.exportaciones = exportaciones;
        this.sistemaConfig = sistemaConfig;
        this.httpContext = httpContext;
    }

    /// <summary>
    /// Puntaje más alto compartido por dos o más candidatos: en ese caso se avisa al agente que
    /// pregunte cuál antes de seguir, si el pedido es cambiar un informe existente.
    /// </summary>
    private static string? AvisoDeEmpate(IReadOnlyList<(int Puntos, InformeBaseCandidatoDTO Candidato)> candidatos)
    {
        // With fewer than two candidates there can be no tie, so there is no notice.
        if (candidatos.Count < 2) return null;

        int max = candidatos.Max(c => c.Puntos);
        // A best score of zero or less means nothing matched by name, so equal zeros do not count
        // as a tie.
        if (max <= 0) return null;

        // Only ties at the maximum count. Scores 3, 3, 1 give two tied candidates and a notice.
        // Scores 3, 2, 2 leave one at the top, and the next line returns null.
        var empatados = candidatos.Where(c => c.Puntos == max).Select(c => c.Candidato).ToList();
        if (empatados.Count < 2) return null;

        // At most the first five tied candidates are named, in list order, each as #number «name».
        string nombres = string.Join(", ", empatados.Take(5).Select(c => $"#{c.Numero} «{c.Nombre}»"));
        return $"Varios informes calzan igual por el nombre con lo que dijo ({nombres}). " +
            "Si el pedido es CAMBIAR uno que ya existe y ni la pantalla abierta ni un número que dio el usuario dicen cuál, " +
            "preguntá con `elegir` antes de leer esquemas o probar SQL: una opción por informe, con su nombre y dónde está en el menú (o que está oculto). " +
            "Si es un informe nuevo, elegí vos el vecino y seguí.";
    }

    /// <summary>
    /// Lee el detalle del informe y los nodos activos del menú, cada uno con el tipo de rama que le
    /// corresponde.
    /// </summary>
    public async Task<(ExportacionDetalleDTO? Detalle, IReadOnlyList<InformeBaseCandidatoDTO> Nodos)> LeerEsquemaAsync(
        string alias, int numero, CancellationToken ct)
    {
        // A null detail means there is no such report number for this alias. The caller then gets
        // an empty node list, and no context is opened.
        ExportacionDetalleDTO? detalle = await exportaciones.DetalleAsync(alias, numero, ct);
        if (detalle == null)
            return (null, Array.Empty<InformeBaseCandidatoDTO>());

        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

        // Finds the parent code of the report's own branch, comparing trimmed, lowercased codes so
        // case and padding do not matter. It stays null if the report has no branch, no row
        // matches, or the row has no parent.
        string? codigoPadre = string.IsNullOrWhiteSpace(detalle.Rama)
            ? null
            : await db.Arbol.AsNoTracking()
                .Where(a => a.Codigo != null && a.Codigo.Trim().ToLower() == detalle.Rama!.Trim().ToLower())
                .Select(a => a.Padre).FirstOrDefaultAsync(ct);

        // Lists only active nodes with a non-null Orden. Null Codigo, Label and Padre become empty
        // strings.
        List<InformeBaseCandidatoDTO> nodos = await db.Arbol.AsNoTracking()
            .Where(a => a.Orden != null && a.Activo == true)
            .Select(a => new InformeBaseCandidatoDTO
            {
                Rama = a.Codigo ?? string.Empty,
                RamaLabel = a.Label ?? string.Empty,
                Padre = a.Padre ?? "",
            })
            .ToListAsync(ct);

        for (int i = 0; i < nodos.Count; i++)
        {
            InformeBaseCandidatoDTO nodo = nodos[i];
            nodo.Nombre = nodo.RamaLabel ?? string.Empty;
            // The two exact labels win first. Every other node takes its kind from the single
            // codigoPadre found above. If the report's branch has parent "maestros", a node
            // labelled "Ventas" gets RamaMaestros. If that parent is null, it gets RamaRaiz. Any
            // other parent gives RamaReportes.
            nodo.RamaEs = string.Equals(nodo.RamaLabel, "Menú General", StringComparison.Ordinal)
                    ? ExportacionesDiseno.RamaMenuGeneral
                    : string.Equals(nodo.RamaLabel, "Gran Padre", StringComparison.Ordinal)
                        ? ExportacionesDiseno.RamaGranPadre
                        : codigoPadre == null
                            ? ExportacionesDiseno.RamaRaiz
                            : codigoPadre == "maestros" ? ExportacionesDiseno.RamaMaestros
                            : codigoPadre == "ayuda" ? ExportacionesDiseno.RamaAyuda
                            : ExportacionesDiseno.RamaReportes;
        }

        return (detalle, nodos);
    }

    /// <summary>
    /// Arma la propuesta de un informe nuevo (o delega en la edición si trae número): valida nombre y
    /// SQL, resuelve la rama de menú, deriva el código, prueba el SQL y valida las acciones.
    /// </summary>
    public async Task<(InformePropuestaDTO? Propuesta, string? Error)> ArmarPropuestaAsync(string alias,
        InformePropuestaDTO pedido, CancellationToken ct, bool permitirLegal = false)
    {
        // Any positive edit number goes to the edit path, which keeps that report's number. Null,
        // zero or negative means a new report.
        if (pedido.NumeroEditar is > 0)
            return await ArmarEdicionAsync(alias, pedido, ct);

        // Checked on name plus description before anything else. Unless permitirLegal is set, the
        // detector's text comes back as the error.
        string? packLegal = DetectarPackLegal(pedido.Nombre + " " + pedido.Descri);
        if (packLegal != null && !permitirLegal)
            return (null, packLegal);

        // A blank description falls back to the name after the name has gone through Recortar with
        // 50.
        string nombre = Recortar(pedido.Nombre, 50);
        string descri = Recortar(string.IsNullOrWhiteSpace(pedido.Descri) ? nombre : pedido.Descri, 50);

        // The check runs on the result of Recortar, so a name of only spaces is rejected.
        if (string.IsNullOrWhiteSpace(nombre))
            return (null, "Falta el nombre del informe.");
        if (string.IsNullOrWhiteSpace(pedido.Sql))
            return (null, "Falta el SQL.");
        // The limit counts raw characters, whitespace included; the SQL is trimmed only later, in
        // the proposal.
        if (pedido.Sql.Length > 10242)
            return (null, "El SQL supera 10242 caracteres. Acortalo: la mediana del parque es 521.");

        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

        // Si la rama pedida no existe, se usa una rama de menú que sí exista.
        string rama = (pedido.Rama ?? string.Empty).Trim();

        // The branch must equal a Codigo exactly. A blank or unknown branch is replaced by one
        // that exists. With an empty tree the request fails, and no branch is created.
        bool ramaExiste = rama.Length > 0 && await db.Arbol.AsNoTracking().AnyAsync(a => a.Codigo == rama, ct);
        if (!ramaExiste)
        {
            (string Codigo, string Label)? elegida = await ElegirRamaExistenteAsync(db, ct);
            if (elegida == null)
                return (null, "No hay ramas de menú (ARBOL) en esta empresa. No se crean ramas.");

            rama = elegida.Value.Codigo;
        }

        Dictionary<string, string> rutasPorRama = await CargarRutasAsync(db, ct);
        // The label comes from the route map first and otherwise from the tree row's own Label. It
        // can still end up null.
        string? ramaLabel = rutasPorRama.GetValueOrDefault(rama.Trim()) ??
            await db.Arbol.AsNoTracking().Where(a => a.Codigo == rama).Select(a => a.Label).FirstOrDefaultAsync(ct);

        // The source is the requested use-case code, or the name when that is blank. The result
        // then goes through UnicizarCodigoAsync on this context.
        string codigo = DerivarCodigo(string.IsNullOrWhiteSpace(pedido.CodigoUseCase) ? nombre : pedido.CodigoUseCase);
        codigo = await UnicizarCodigoAsync(db, codigo, ct);
        string label = Recortar(string.IsNullOrWhiteSpace(pedido.LabelUseCase) ? nombre : pedido.LabelUseCase, 40);

        // Si ya hay un informe que no es del sistema con ese nombre, se pide editarlo o cambiar el nombre.
        List<bool?> sistemas = await db.Exportaciones.AsNoTracking()
            .Where(e => e.Nombre == nombre)
            .Select(e => e.Sistema)
            .ToListAsync(ct);
        // Same-name reports flagged as system are ignored, and a null flag counts as not system.
        // The number quoted in the error comes from the first matching row the query returns.
        if (sistemas.Any(s => !s.GetValueOrDefault()))
        {
            int numeroEditar = await db.Exportaciones.AsNoTracking()
                .Where(e => e.Nombre == nombre)
                .Select(e => e.Numero)
                .FirstOrDefaultAsync(ct);
            return (null, $"Ya hay un informe llamado «{nombre}» (número {numeroEditar}). Si hay que cambiarlo, " +
                $"volvé a llamar con numero_editar={numeroEditar}. Si es una variante, cambiá el nombre.");
        }

        // Runs before the trial, so SQL whose parameters have no inputs is never executed.
        List<string> huerfanos = TokensHuerfanos(pedido.Sql, pedido.Entradas);
        if (huerfanos.Count > 0)
            return (null, "Cada @TOKEN del SQL tiene que tener su entrada. Faltan: " + string.Join(", ", huerfanos) + ".");

        // Trial with the test filters and Top 20. A failed run returns the service's error text
        // behind a fixed prefix.
        SqlReportePreviewResponseDTO prueba = await exportaciones.ProbarSqlCandidatoLibreAsync(alias, new SqlReportePreviewRequestDTO
        {
            Sql = pedido.Sql,
            Entradas = pedido.Entradas,
            Filtros = pedido.FiltrosPrueba,
            Top = 20,
        });
        if (!prueba.Ok)
            return (null, "La prueba del SQL falló: " + prueba.Error);

        // Outputs are completed from the trial's columns, starting from the requested ones.
        // Warnings that contain the "no output configured" text are then dropped.
        List<SalidaExportacionDTO> salidas = SalidasInformeArmado.Completar(prueba.Columnas, pedido.Salidas);
        List<string> warnings = (prueba.Warnings ?? new List<string>())
            .Where(w => !w.Contains("no tiene una salida configurada", StringComparison.Ordinal))
            .ToList();
        // A new report has no stored fields, so no set of taken names is passed to the long-alias
        // check.
        string? avisoAlias = SalidasInformeArmado.AdvertenciaAliasLargos(salidas, null);
        if (avisoAlias != null)
            warnings.Add(avisoAlias);

        (List<InformeAccionDTO>? acciones, List<string> editables, string? errorAcciones) = await ValidarAccionesAsync(alias, pedido, prueba.Columnas, pedido.Entradas);
        // Action validation needs the trial's columns, so it can only run after a successful
        // trial.
        if (errorAcciones != null)
            return (null, errorAcciones);

        // The ! assumes actions are set whenever validation returned no error.
        return (new InformePropuestaDTO
        {
            Acciones = acciones!,
            ColumnasEditables = editables,
            Nombre = nombre,
            Descri = descri,
            CodigoUseCase = codigo,
            LabelUseCase = label,
            Rama = rama,
            RamaLabel = ramaLabel,
            NumeroBase = pedido.NumeroBase,
            NombreBase = pedido.NombreBase,
            Sql = pedido.Sql.Trim(),
            Entradas = pedido.Entradas,
            Salidas = salidas,
            FiltrosPrueba = pedido.FiltrosPrueba,
            FilasPrueba = prueba.TotalFilasLeidas,
            Columnas = prueba.Columnas,
            FilasMuestra = prueba.Filas,
            Warnings = warnings,
            PerformanceWarnings = prueba.PerformanceWarnings,
            Plan = prueba.Plan,
            Supuestos = pedido.Supuestos,
        }, null);
    }

    /// <summary>
    /// Cambio de un informe que ya existe y tiene un solo archivo: se conserva su número, se prueba
    /// el SQL nuevo y se devuelve la propuesta con el SQL anterior al lado.
    /// </summary>
    private async Task<(InformePropuestaDTO? Propuesta, string? Error)> ArmarEdicionAsync(string alias, InformePropuestaDTO pedido, CancellationToken ct)
    {
        // Only reached when NumeroEditar is positive, so the value is present.
        int numero = pedido.NumeroEditar!.Value;

        (ExportacionDetalleDTO? detalle, _) = await LeerEsquemaAsync(alias, numero, ct);
        // The menu nodes from LeerEsquemaAsync are discarded; only the detail is used. It rejects
        // missing reports, system reports and reports without exactly one file.
        if (detalle == null)
            return (null, $"No hay un informe número {numero} en esta empresa. Buscalo con buscar_informe_base.");
        if (detalle.Sistema == true)
            return (null, $"El informe {numero} es del sistema: no se edita. Armá una variante con otro nombre.");
        // Zero files is rejected as well as several. Archivos[0] below depends on exactly one
        // file.
        if (detalle.Archivos.Count != 1)
            return (null,
                $"El informe {numero} tiene {detalle.Archivos.Count} archivos: desde el chat sólo se edita uno de " +
                "un archivo. Cambialo en la pantalla de Exportaciones o armá una variante.");

        if (string.IsNullOrWhiteSpace(pedido.Sql))
            return (null, "Falta el SQL nuevo.");
        if (pedido.Sql.Length > 10242)
            return (null, "El SQL supera 10242 caracteres. Acortalo: la mediana del parque es 521.");

        ArchivoExportacionDTO archivo = detalle.Archivos[0];
        // A blank name keeps the stored one. The description uses the request first, then the
        // stored one, then the name.
        string nombre = Recortar(string.IsNullOrWhiteSpace(pedido.Nombre) ? detalle.Nombre : pedido.Nombre, 50);
        string descri = Recortar(!string.IsNullOrWhiteSpace(pedido.Descri)
            ? pedido.Descri : string.IsNullOrWhiteSpace(detalle.Descri) ? nombre : detalle.Descri, 50);

        // El nombre no puede ser el de otro informe.
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        // The report's own number is excluded, so keeping its current name passes.
        bool nombreOcupado = await db.Exportaciones.AsNoTracking()
            .AnyAsync(e => e.Nombre == nombre && e.Numero != numero, ct);
        if (nombreOcupado)
            return (null, $"Ya hay otro informe llamado «{nombre}». Dejale el nombre que tenía o elegí otro.");

        // A non-empty input list replaces the stored one completely. An empty list keeps the
        // stored inputs, and the token check and the trial use the same list.
        List<EntradaExportacionDTO> entradas = pedido.Entradas.Count > 0 ? pedido.Entradas : detalle.Entradas;
        List<string> huerfanos = TokensHuerfanos(pedido.Sql, entradas);
        if (huerfanos.Count > 0)
            return (null, "Cada @TOKEN del SQL tiene que tener su entrada. Faltan: " + string.Join(", ", huerfanos) + ".");

        SqlReportePreviewResponseDTO prueba = await exportaciones.ProbarSqlCandidatoLibreAsync(alias, new SqlReportePreviewRequestDTO
        {
            Sql = pedido.Sql,
            Entradas = entradas,
            Filtros = pedido.FiltrosPrueba,
            Top = 20,
        });
        if (!prueba.Ok)
            return (null, "La prueba del SQL falló: " + prueba.Error);

        // Stored outputs of the single file, looked up by the file's number.
        List<SalidaExportacionDTO> existentes = await SalidasDeArchivoAsync(db, archivo.Numero, ct);
        List<string> warnings = (prueba.Warnings ?? new List<string>())
            .Where(w => !w.Contains("no tiene una salida configurada", StringComparison.Ordinal))
            .ToList();

        // Tipo 3: las salidas se completan con las columnas de la prueba. Los demás tipos conservan
        // las posiciones guardadas.
        List<SalidaExportacionDTO> salidas;
        if (archivo.Tipo == 3)
        {
            // Requested outputs are used when there are any; otherwise the stored ones seed the
            // completion. Stored field names are passed as taken names to the long-alias check.
            salidas = SalidasInformeArmado.Completar(prueba.Columnas,
                pedido.Salidas.Count > 0 ? pedido.Salidas : existentes);
            HashSet<string> ocupados = existentes.Select(s => s.Campo).Where(c => !string.IsNullOrWhiteSpace(c))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            string? aviso = SalidasInformeArmado.AdvertenciaAliasLargos(salidas, ocupados);
            if (aviso != null)
                warnings.Add(aviso);
        }
        else
        {
            salidas = existentes;
            // Trial columns are matched to stored fields ignoring case. Columns CLIENTE and total
            // against a stored field Cliente give a warning that lists only total.
            List<string> sinPosicion = prueba.Columnas.Select(c => c.Nombre)
                .Where(c => existentes.All(s => !s.Campo.Equals(c, StringComparison.OrdinalIgnoreCase))).ToList();
            if (sinPosicion.Count > 0)
                warnings.Add("El archivo es de texto y sus posiciones no se tocan. Columnas nuevas sin posición: "
                    + string.Join(", ", sinPosicion) + ". Hay que ubicarlas en la pantalla de Exportaciones.");
        }

        (List<InformeAccionDTO>? acciones, List<string> editables, string? errorAcciones) = await ValidarAccionesAsync(alias, pedido, prueba.Columnas, entradas);
        // An action error stops the edit before any menu lookup.
        if (errorAcciones != null)
            return (null, errorAcciones);

        // Code, label and branch come from the report's own menu entry (a visible one first). With
        // none, code and branch are empty and the label falls back to the name.
        InformeBaseCandidatoDTO? nodo = (await ObtenerCandidatosInformeBaseAsync(numero, alias, ct)).Campos.FirstOrDefault(c => c.Numero == numero);

        // The route map is loaded only when a menu entry was found and is keyed by that entry's
        // trimmed branch; otherwise RamaLabel is null. NumeroBase is set to the edited report
        // itself. SqlAnterior carries the file's stored SQL so it can be shown beside the new one.
        return (new InformePropuestaDTO
        {
            Acciones = acciones!,
            ColumnasEditables = editables,
            NumeroEditar = numero,
            Nombre = nombre,
            Descri = descri,
            CodigoUseCase = nodo?.CodigoUseCase ?? string.Empty,
            LabelUseCase = nodo?.Nombre ?? nombre,
            Rama = nodo?.Rama ?? string.Empty,
            RamaLabel = nodo == null ? null : (await CargarRutasAsync(db, ct)).GetValueOrDefault(nodo.Rama?.Trim() ?? string.Empty),
            NumeroBase = numero,
            NombreBase = detalle.Nombre,
            Sql = pedido.Sql.Trim(),
            SqlAnterior = archivo.Sql,
            Entradas = entradas,
            Salidas = salidas,
            FiltrosPrueba = pedido.FiltrosPrueba,
            FilasPrueba = prueba.TotalFilasLeidas,
            Columnas = prueba.Columnas,
            FilasMuestra = prueba.Filas,
            Warnings = warnings,
            PerformanceWarnings = prueba.PerformanceWarnings,
            Plan = prueba.Plan,
            Supuestos = pedido.Supuestos,
        }, null);
    }

    /// <summary>
    /// Salidas guardadas de un archivo de exportación, en orden de posición.
    /// </summary>
    private static async Task<List<SalidaExportacionDTO>> SalidasDeArchivoAsync(SabioDbContext.SabioDbContext db, int numdet, CancellationToken ct)
    {
        // Outputs come back ordered by their Orden, as SALIDAEXPORTACIONES holds them.
        return await db.Salidaexportaciones.Where(s => s.Numdet == numdet).OrderBy(s => s.Orden)
            .Select(s => new SalidaExportacionDTO
            {
                Numero = s.Numero,
                Numdet = s.Numdet,
                Campo = s.Campo ?? string.Empty,
                Nombre = s.Nombre ?? string.Empty,
                Tipo = s.Tipo ?? string.Empty,
                Desde = s.Desde,
                Hasta = s.Hasta,
                Orden = s.Orden,
                Format = s.Format,
            })
            .ToListAsync(ct);
    }
}
