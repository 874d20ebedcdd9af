/*
 * Runs a bank reconciliation for the agent on one statement file attached to the current turn. It
 * picks a readable attachment and optionally resolves the requested bank account. It then decodes
 * the file and hands it to the reconciliation service for the matching pass. A successful preview
 * is saved in the proposal store and announced as a fact event for the chat card. The tool then
 * tries a best-effort wider ledger search on the unmatched amounts and renders everything as
 * markdown text for the agent. Any failure before the preview succeeds ends the call with an error
 * result. Only the wider search is allowed to fail silently.
 */
using Comunes;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Tesoreria;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Corre la conciliación bancaria (el cruce determinista contra el libro banco + el
/// desempate por IA sobre el residuo) sobre el extracto que el usuario subió en este
/// turno, y devuelve el resumen y el listado de lo que quedó sin match de los dos
/// lados.
///
/// La propuesta se guarda en el store de propuestas para que el usuario la pueda
/// aplicar desde la tarjeta del chat, y el residuo ya viene con su búsqueda ampliada
/// en el libro banco.
/// </summary>
public sealed class ConciliarExtractoTool : IAgentTool
{
    /// <summary>
    /// Used as the descriptor name, so it is the identifier the agent calls the tool by.
    /// </summary>
    public const string ToolName = "conciliar_extracto";

    /// <summary>
    /// Caps how many rows each rendered list shows: matches to review, both unmatched lists and
    /// consolidated groups. Recortado reports how many were left out.
    /// </summary>
    private const int TopeResiduo = 60;
    /// <summary>
    /// Caps how many unmatched rows per side have their amounts searched in the wider search and
    /// listed in its section.
    /// </summary>
    private const int TopeBusqueda = 30;
    /// <summary>
    /// How many ledger rows are shown per searched amount; the rest are only counted.
    /// </summary>
    private const int AciertosPorImporte = 2;
    /// <summary>
    /// At most this many other accounts of the same bank are queried, taken in the order the
    /// account list comes.
    /// </summary>
    private const int TopeCuentasHermanas = 6;
    /// <summary>
    /// Widened window around the statement period. For a statement from 01/08 to 31/08, the search
    /// runs from 02/06, which is 60 days earlier, to 30/09, which is 30 days later.
    /// </summary>
    private const int DiasAntesBusqueda = 60;
    private const int DiasDespuesBusqueda = 30;

    /// <summary>
    /// None of the schema properties is marked required, so every argument is optional. The tool
    /// needs the bank reconciliation capability and company scope. Its output is limited to 30000
    /// characters and its run to 300 seconds.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Concilia el extracto bancario que el usuario adjuntó en este turno contra los
            movimientos no conciliados del libro banco del ERP.

            Lee el archivo adjunto (PDF, CSV, TXT, Excel, imagen o un zip con el extracto adentro),
            identifica la cuenta bancaria, normaliza los movimientos y los cruza en dos pasadas:
            primero un motor exacto por importe y referencia, después un desempate contable del
            residuo. Devuelve el resumen, el detalle de lo que quedó SIN pareja a cada lado, y deja
            la propuesta completa guardada para que el usuario la revise y la aplique desde la
            tarjeta (pantalla Conciliación bancaria).

            Además ya trae hecha la búsqueda ampliada del residuo: cada importe sin pareja buscado en
            el libro banco de la misma cuenta en una ventana más ancha (todos los estados) y en las
            otras cuentas del mismo banco. No la repitas con `movimientos_libro_banco`.

            Necesita un archivo adjunto. Cruza UN extracto por llamada: si hay varios adjuntos, elegí
            cuál con `archivo` (sin `archivo` cruza el primero y te avisa de los otros). Si lo que
            subió no parece un extracto bancario (una factura, un recibo, otra cosa), esta
            herramienta corta y te dice por qué: decíselo al usuario y no armes una conciliación. Si
            todavía no mandó nada, pedíselo en vez de llamar acá.

            Esta herramienta es la primera mitad del trabajo del especialista de conciliación
            bancaria. Si tenés `llamar_specialist` y ese especialista está en la lista, delegale el
            pedido entero en vez de llamar acá: él hace el cruce y además explica el residuo con su
            propio criterio contable, que es la parte que el usuario no puede resolver solo.

            Lo que devuelve es el punto de partida de tu trabajo, no el final: los movimientos sin
            pareja son lo que tenés que explicar. No los repitas como lista; explicá por qué cada
            grupo quedó afuera con lo que ya trae el cruce. `movimientos_libro_banco` (no SQL) sólo
            para un dato que el cruce no tenga.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["cuenta"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Cuenta bancaria contra la que conciliar: el número interno del ERP (el # de la lista de cuentas) o el número de cuenta del banco o del extracto (por ejemplo 000431403551); los dos se reconocen. Omitila si no la sabés: el archivo suele traer el número de cuenta y se detecta solo. Si el usuario nombró una cuenta, pasala.",
                },
                ["archivo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Cuál de los adjuntos cruzar, si hay más de uno: parte de su nombre. Los identificadores (A1, A2) del pedido son de toda la conversación y pueden no ser los tuyos. Omitilo si hay uno solo. Un extracto por llamada.",
                },
                ["identificador_extracto"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Identificador del extracto a grabar (MOVBANCOS.EXTCON), por ejemplo '202608'. Omitilo y se usa el período del propio archivo.",
                },
                ["instrucciones"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Aclaración del usuario sobre cómo leer este extracto: que está en dólares, que ignore los gravámenes, etc. Omitila si no dijo nada. No la uses para elegir el archivo (para eso está `archivo`) ni para dictar o resumir los movimientos: el archivo se lee entero.",
                },
                ["margen_dias"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Días antes de la primera fecha del extracto para buscar no conciliados en el ERP. Sin indicarlo se cruza sólo el período del extracto: lo anterior sin conciliar no se lista como faltante en el banco. Indicalo (por ejemplo 30) si el usuario espera movimientos viejos sin conciliar.",
                },
            },
        },
        Category = ToolCategory.Catalog,
        RequiredCapability = "agent.conciliacion.bancaria",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 30000, TimeoutSeconds: 300),
    };

    /// <summary>
    /// The reconciliation service does the actual reading and matching; this tool only prepares its
    /// inputs and renders its preview.
    /// </summary>
    private readonly IConciliacionIAService _conciliacion;
    /// <summary>
    /// Holds the preview under an id so the user can apply it later from the chat card.
    /// </summary>
    private readonly RalbeTiaPropuestaStore _propuestas;
    /// <summary>
    /// Used only by the wider search, to query the bank ledger of each account over the widened
    /// window.
    /// </summary>
    private readonly ILibroBancoService _libroBanco;
    /// <summary>
    /// Used to load the company's bank accounts, both for resolving the `cuenta` argument and for
    /// finding sibling accounts.
    /// </summary>
    private readonly ISabioDbContextFactory _dbFactory;

    /// <summary>
    /// Only stores the injected dependencies; all the work happens in ExecuteAsync.
    /// </summary>
    public ConciliarExtractoTool(
        IConciliacionIAService conciliacion,
        RalbeTiaPropuestaStore propuestas,
        ILibroBancoService libroBanco,
        ISabioDbContextFactory dbFactory)
    {
        _conciliacion = conciliacion;
        _propuestas = propuestas;
        _libroBanco = libroBanco;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns the same fixed progress text whatever the arguments are.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
        => "Cruzando el extracto contra el libro banco";

    /// <summary>
    /// Checks the company scope and chooses the attachment, then resolves the account and decodes
    /// the bytes. After that it analyses the file, saves and announces the proposal, runs the wider
    /// search and renders the result. Each early exit returns an error result instead of throwing.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // All later lookups use the session alias, so a turn pointed at another company is refused
        // rather than reconciled against the wrong data.
        if (context.Principal.ConsultaOtraEmpresa)
        {
            return ToolResult.Error(
                $"Este turno está consultando la empresa '{context.Principal.AliasDatos}', pero la conciliación siempre " +
                "corre sobre la empresa de la sesión. Volvé a la empresa propia para conciliar.");
        }

        // Only document and image attachments are candidates; any other kind is ignored for
        // choosing the file.
        var legibles = context.Attachments
            .Where(a => a.Kind is AgentAttachmentKind.Document or AgentAttachmentKind.Image)
            .ToList();

        // The error text depends on whether the user attached nothing at all or attached only
        // files of unreadable kinds.
        if (legibles.Count == 0)
        {
            return ToolResult.Error(context.Attachments.Count > 0
                ? "El usuario adjuntó algo, pero no se puede leer como extracto (hace falta PDF, CSV, TXT, Excel, imagen o un zip). Pedile el extracto tal como lo exporta el banco."
                : "No hay ningún extracto adjunto en este turno. Pedile al usuario que suba el archivo del extracto tal como lo exporta el banco.");
        }

        // Returns null together with an error message when the `archivo` argument matches none of
        // the readable attachments.
        var extracto = ElegirAdjunto(
            legibles, ToolArguments.GetString(arguments, "archivo"), out var errorEleccion);
        if (extracto == null) return ToolResult.Error(errorEleccion!);

        // Compared by reference, so two attachments with the same file name are still told apart
        // and the one not chosen is reported.
        var otros = legibles.Where(a => !ReferenceEquals(a, extracto)).ToList();

        // Si el modelo pasó el número de cuenta del banco (el mismo que viaja en el
        // extracto), se resuelve contra las cuentas de la empresa antes del cruce.
        var alias = context.Principal.Alias;
        // Left null unless the request names an account. The wider search later loads it with ??=
        // only if it is still missing, so the list is read at most once per call.
        List<MovimientosLibroBancoTool.CuentaBancaria>? cuentas = null;
        // Stays 0 when no account was requested, and 0 is what is passed to the analysis in that
        // case.
        short cuenta = 0;
        // Absent, zero or negative values skip resolution. Matching the value to a company account
        // is left to ResolverCuenta, whose error is returned with a hint to retry without
        // `cuenta`.
        var cuentaPedida = ToolArguments.GetInt(arguments, "cuenta") ?? 0;
        if (cuentaPedida > 0)
        {
            cuentas = await MovimientosLibroBancoTool.CargarCuentasAsync(_dbFactory, alias, cancellationToken).ConfigureAwait(false);
            var resuelta = MovimientosLibroBancoTool.ResolverCuenta(cuentas, cuentaPedida, out var errorCuenta);
            if (resuelta == null) return ToolResult.Error(errorCuenta + "\nSi no sabés cuál es, llamá sin `cuenta`: el archivo suele traerla.");
            cuenta = resuelta.Numero;
        }

        // A payload that is not valid base64 ends the call with an error naming the file, before
        // any analysis runs.
        byte[] bytes;
        try { bytes = Convert.FromBase64String(extracto.Base64Content); }
        catch (FormatException) { return ToolResult.Error($"El archivo '{extracto.FileName}' llegó dañado y no se pudo leer."); }

        // The same value feeds both the margin parameter and the options below. The first option
        // flag is true exactly when no margin was given.
        int? margenDias = ToolArguments.GetInt(arguments, "margen_dias");

        // No explicit date range is passed. The statement identifier and the user's instructions
        // go through as given, or as null when absent.
        var preview = await _conciliacion.AnalizarAsync(
            bytes,
            extracto.FileName,
            cuenta,
            desde: null,
            hasta: null,
            ToolArguments.GetString(arguments, "identificador_extracto"),
            ToolArguments.GetString(arguments, "instrucciones"),
            margenDias,
            cancellationToken,
            new ConciliacionIAOpciones(!margenDias.HasValue, null, null)).ConfigureAwait(false);

        // The error is prefixed with the file name. If other readable attachments exist, the
        // ready-to-repeat calls for them are appended so the agent can try another file.
        if (!preview.Success)
        {
            var error = $"«{extracto.FileName}»: {preview.Error?.Detail ?? "No se pudo analizar el extracto bancario."}";
            return ToolResult.Error(otros.Count > 0 ? $"{error}\n{TextoOtrosAdjuntos(otros)}" : error);
        }

        // The proposal is keyed by company alias and user under the kind "conciliacion". The
        // returned id appears in the event, the facts and the rendered text.
        var propuestaId = _propuestas.Guardar(
            context.Principal.Alias, context.Principal.Usuario, "conciliacion", preview);

        // Emitted before the wider search, so the card gets its counts even if that search fails
        // later.
        await context.Emitter.EmitFactAsync(
            AgentEventType.ToolResult,
            new Dictionary<string, object?>
            {
                ["tipo"] = "conciliacion",
                ["propuesta"] = propuestaId,
                ["cuenta"] = preview.CuentaUtilizada,
                ["cuentaDescripcion"] = preview.CuentaUtilizadaDescripcion,
                ["movimientosExtracto"] = preview.CantExtracto,
                ["matches"] = preview.Matches.Count,
                ["sinMatchBanco"] = preview.ExtractoSinMatch.Count,
                ["sinMatchErp"] = preview.ErpSinMatch.Count,
            },
            cancellationToken).ConfigureAwait(false);

        // Structured counts returned with the text. They repeat the event values but leave out the
        // account description and the type.
        var hechos = new Dictionary<string, object?>
        {
            ["propuesta"] = propuestaId,
            ["cuenta"] = preview.CuentaUtilizada,
            ["movimientosExtracto"] = preview.CantExtracto,
            ["matches"] = preview.Matches.Count,
            ["sinMatchBanco"] = preview.ExtractoSinMatch.Count,
            ["sinMatchErp"] = preview.ErpSinMatch.Count,
        };

        // La búsqueda ampliada es un extra: si falla, el cruce se devuelve igual.
        BusquedaAmpliada? busqueda = null;
        // Set only when the caller asked for one account but the analysis reconciled against a
        // different one, which makes Render add a warning line.
        MovimientosLibroBancoTool.CuentaBancaria? pedida = null;
        // The wider search is best-effort: any exception except cancellation is logged and the
        // reconciliation result is still returned. Cancellation still propagates. Without a
        // company account matching the one used, the search is skipped.
        try
        {
            cuentas ??= await MovimientosLibroBancoTool.CargarCuentasAsync(_dbFactory, alias, cancellationToken).ConfigureAwait(false);
            var propia = cuentas.FirstOrDefault(c => c.Numero == preview.CuentaUtilizada);
            if (propia != null)
            {
                busqueda = await BuscarFueraDelCruceAsync(alias, preview, propia, cuentas, cancellationToken).ConfigureAwait(false);
            }
            if (cuenta > 0 && cuenta != preview.CuentaUtilizada)
            {
                pedida = cuentas.FirstOrDefault(c => c.Numero == cuenta);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Warning(ex, "ConciliarExtractoTool: no se pudo hacer la búsqueda ampliada de la cuenta {Cuenta}", preview.CuentaUtilizada);
        }

        // A wider-search failure only drops its section from the text, since busqueda stays null.
        return ToolResult.Ok(Render(preview, propuestaId, pedida, otros, busqueda), hechos);
    }

    /// <summary>
    /// El archivo sobre el que el agente pidió cruzar. Sin `archivo` vale el primero;
    /// con `archivo`, el que coincida por identificador o por nombre.
    /// </summary>
    private static AgentAttachment? ElegirAdjunto(
        List<AgentAttachment> legibles, string? pedido, out string error)
    {
        // Empty on success; the caller reads it only when the result is null.
        error = string.Empty;
        // A blank or missing `archivo` selects the first readable attachment. The caller
        // guarantees the list is non-empty.
        if (string.IsNullOrWhiteSpace(pedido)) return legibles[0];

        // Un número suelto se toma como la posición del adjunto; lo demás se resuelve
        // por identificador o por nombre.
        var numerados = ArchivosDelTurno.Numerar(legibles, Array.Empty<AgentAttachment>());
        var id = pedido.Trim();
        // NumberStyles.None accepts only plain digits, with no sign or spaces. A request of "2"
        // becomes the identifier of index 1, the second attachment.
        if (int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var posicion))
            id = ArchivosDelTurno.Id(posicion - 1);
        // When nothing resolves, the error lists every identifier with its file name so the agent
        // can pick one exactly.
        var numerado = ArchivosDelTurno.Resolver(numerados, id);
        if (numerado != null) return numerado.Archivo;

        error = $"No encuentro el archivo «{pedido}» entre los adjuntos: " +
            string.Join(", ", numerados.Select(n => $"{n.Id} «{n.Archivo.FileName}»")) +
            ". Pasá en `archivo` uno de esos identificadores o parte del nombre.";
        return null;
    }

    /// <summary>
    /// Los archivos del turno que no se cruzaron: cada uno con la llamada lista para
    /// repetirla, así el agente no tiene que adivinar los parámetros.
    /// </summary>
    private static string TextoOtrosAdjuntos(List<AgentAttachment> otros)
        => string.Join("\n", otros.Select(o =>
            $"Hay otro archivo adjunto, «{o.FileName}», que no se cruzó: si también es un extracto, llamá de nuevo " +
            $"con archivo=\"{o.FileName}\" (un extracto por llamada)."));

    // ---------------------------------------------------------------------
    // Búsqueda ampliada: cada faltante a cada lado buscado fuera del cruce
    // ---------------------------------------------------------------------

    /// <summary>
    /// Tolerancia de importe para considerar iguales dos montos.
    /// </summary>
    private static readonly decimal ToleranciaImporte = 0.005m;

    /// <summary>
    /// Both dates and amounts use this culture, so 1234.5 renders as "1.234,50" regardless of the
    /// server's locale.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Una fila del libro banco con el mismo importe que un faltante, y la cuenta en
    /// la que se encontró.
    /// </summary>
    private sealed record Hallazgo(MovimientosLibroBancoTool.CuentaBancaria Cuenta, LibroBancoFilaDTO Fila);

    /// <summary>
    /// Resultado de la búsqueda ampliada: la ventana buscada, la cuenta propia, las
    /// otras cuentas del mismo banco, lo encontrado y las cuentas que no se pudieron
    /// consultar.
    /// </summary>
    private sealed record BusquedaAmpliada(
        DateTime Desde,
        DateTime Hasta,
        MovimientosLibroBancoTool.CuentaBancaria Propia,
        List<MovimientosLibroBancoTool.CuentaBancaria> Hermanas,
        List<Hallazgo> Hallazgos,
        List<MovimientosLibroBancoTool.CuentaBancaria> NoConsultadas);

    /// <summary>
    /// Para lo que quedó afuera del cruce, lo que el libro banco muestra en un rango más
    /// ancho que el del extracto y sin el filtro de "no conciliados": en la cuenta propia
    /// se buscan los importes sin pareja de los dos lados, y en las otras cuentas
    /// habilitadas del mismo banco y moneda, los del banco.
    ///
    /// Lo que no pueda consultarse no se inventa: se nombra en la respuesta.
    /// </summary>
    private async Task<BusquedaAmpliada?> BuscarFueraDelCruceAsync(
        string alias,
        ConciliacionIAPreviewResponseDTO preview,
        MovimientosLibroBancoTool.CuentaBancaria propia,
        List<MovimientosLibroBancoTool.CuentaBancaria> cuentas,
        CancellationToken cancellationToken)
    {
        // Without both statement dates there is no window to widen, so the search is skipped and
        // its section never appears.
        if (preview.FechaExtractoDesde is not { } primerDia || preview.FechaExtractoHasta is not { } ultimoDia) return null;
        // With nothing unmatched on either side there is nothing to look for.
        if (preview.ExtractoSinMatch.Count == 0 && preview.ErpSinMatch.Count == 0) return null;

        // Each row contributes its debit if positive, otherwise its credit. Only the first
        // TopeBusqueda rows of each side are used, matching what RenderBusqueda later walks.
        var importesBanco = preview.ExtractoSinMatch.Take(TopeBusqueda)
            .Select(m => m.Debito > 0 ? m.Debito : m.Credito).ToList();
        var importesErp = preview.ErpSinMatch.Take(TopeBusqueda)
            .Select(f => f.Debe > 0 ? f.Debe : f.Haber).ToList();
        // The own account is searched with both sides' amounts, while sibling accounts get only
        // the bank-side amounts.
        var todosLosImportes = importesBanco.Concat(importesErp).ToList();

        var desde = primerDia.Date.AddDays(-DiasAntesBusqueda);
        var hasta = ultimoDia.Date.AddDays(DiasDespuesBusqueda);
        // Normalised and trimmed once here, so MismoBanco does not redo it for every candidate
        // account.
        var propiaBanco = MovimientosLibroBancoTool.Plano(propia.Banco).Trim();
        // A sibling is a different account that is enabled, in the same currency and at the same
        // bank by MismoBanco. At most TopeCuentasHermanas are kept.
        var hermanas = cuentas
            .Where(c => c.Numero != propia.Numero && !c.Deshabilitada && c.Moneda == propia.Moneda
                        && MismoBanco(propia, propiaBanco, c))
            .Take(TopeCuentasHermanas)
            .ToList();
        // Ledger rows already paired by the match, identified by entry and line, are excluded from
        // the own account's hits so they are not offered again.
        var emparejados = preview.Matches
            .Where(m => m.NumeroCuenta == propia.Numero)
            .Select(m => (m.Asient, m.Reglon)).ToHashSet();

        var hallazgos = new List<Hallazgo>();
        var noConsultadas = new List<MovimientosLibroBancoTool.CuentaBancaria>();

        // The own account is queried first, then each sibling with only the bank-side amounts.
        var consultas = new[] { (Cuenta: propia, Importes: todosLosImportes) }
            .Concat(hermanas.Select(h => (Cuenta: h, Importes: importesBanco)));

        foreach (var (consultada, importes) in consultas)
        {
            // Skips a query with no amounts to compare against, for example siblings when the bank
            // side has nothing unmatched.
            if (importes.Count == 0) continue;
            // Checked between queries, so a cancelled call stops before starting another ledger
            // query.
            cancellationToken.ThrowIfCancellationRequested();

            var respuesta = await _libroBanco.ConsultarEnEmpresaAsync(alias, new LibroBancoFiltrosDTO
            {
                CuentaBancaria = consultada.Numero,
                TipoFecha = 0,
                Desde = desde,
                Hasta = hasta,
                Conciliado = -2,
            }).ConfigureAwait(false);

            // A failed query is recorded and the loop continues with the next account. The
            // rendered text names it instead of presenting it as having no hits.
            if (!respuesta.Success)
            {
                noConsultadas.Add(consultada);
                continue;
            }

            // En la cuenta propia no cuenta lo que el cruce ya emparejó.
            hallazgos.AddRange(respuesta.Filas
                .Where(f => consultada.Numero != propia.Numero || !emparejados.Contains((f.Asient, f.Reglon)))
                .Where(f => importes.Any(i => MismoImporte(f.Monto, i)))
                .Select(f => new Hallazgo(consultada, f)));
        }

        // The window, the siblings and the failed accounts are carried along so the rendered
        // section can state exactly what was searched.
        return new BusquedaAmpliada(desde, hasta, propia, hermanas, hallazgos, noConsultadas);
    }

    /// <summary>
    /// Requiring the trailing space in the prefix test keeps "ALFA" matching "ALFA SUR" but not
    /// "ALFAX".
    /// </summary>
    private static bool MismoBanco(
        MovimientosLibroBancoTool.CuentaBancaria propia,
        string propiaBanco,
        MovimientosLibroBancoTool.CuentaBancaria otra)
    {
        // Mismo número de banco o, si no, el mismo nombre (o uno que empieza con el otro).
        if (otra.BancoNumero == propia.BancoNumero) return true;
        var otroNombre = MovimientosLibroBancoTool.Plano(otra.Banco).Trim();
        // An empty name on either side never matches by name, since it would otherwise be a prefix
        // of anything.
        if (propiaBanco.Length == 0 || otroNombre.Length == 0) return false;
        return otroNombre == propiaBanco
               || otroNombre.StartsWith(propiaBanco + " ", StringComparison.Ordinal)
               || propiaBanco.StartsWith(otroNombre + " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Signs are ignored and amounts within 0.005 count as equal. So 100.00 matches -100.004, but
    /// does not match 100.01.
    /// </summary>
    private static bool MismoImporte(decimal a, decimal b)
        => Math.Abs(Math.Abs(a) - Math.Abs(b)) <= ToleranciaImporte;

    /// <summary>
    /// Renderiza el resumen del cruce y, después, los faltantes de los dos lados — el
    /// extracto de este turno y el ERP en el período que cubre — para que el agente
    /// los explique.
    /// </summary>
    private static string Render(
        ConciliacionIAPreviewResponseDTO preview,
        string propuestaId,
        MovimientosLibroBancoTool.CuentaBancaria? pedida,
        List<AgentAttachment> otros,
        BusquedaAmpliada? busqueda)
    {
        // Sections come in a fixed order: the summary, possible consolidated charges, matches
        // needing review, the wider search, unmatched bank rows and unmatched ERP rows.
        var salida = new StringBuilder();

        salida.Append("## Cruce del extracto\n\n");
        // Falls back to the account number when the service gave no description.
        salida.Append($"- Cuenta: {preview.CuentaUtilizadaDescripcion ?? preview.CuentaUtilizada.ToString()} (cuenta #{preview.CuentaUtilizada})");
        if (preview.CuentaDetectadaPorIA) salida.Append(" (detectada del propio archivo)");
        salida.Append('\n');
        if (pedida != null)
            salida.Append($"- Ojo: se pidió la cuenta {pedida.Descripcion} (cuenta #{pedida.Numero}), pero el archivo es de la de arriba y se concilió contra ésa. Decíselo al usuario de entrada.\n");
        if (preview.FechaExtractoDesde.HasValue && preview.FechaExtractoHasta.HasValue)
            salida.Append($"- Período del extracto: {Fecha(preview.FechaExtractoDesde)} a {Fecha(preview.FechaExtractoHasta)}\n");
        salida.Append($"- Movimientos leídos del extracto: {preview.CantExtracto}\n");
        salida.Append($"- No conciliados del ERP analizados: {preview.CantNoConciliado}\n");
        salida.Append($"- Emparejados: {preview.Matches.Count} ({preview.CantDeterminista} por importe y referencia exactos, {preview.CantIA} por desempate contable)\n");
        // Statement rows that are neither matched nor unmatched are taken as already reconciled.
        // For example, 50 read, 40 matched and 6 unmatched give 4, and the line appears only when
        // that number is positive.
        var yaConciliados = preview.CantExtracto - preview.Matches.Count - preview.ExtractoSinMatch.Count;
        if (yaConciliados > 0)
            salida.Append($"- Ya conciliados en el ERP con este extracto o como parte de un cargo consolidado (no se proponen de nuevo): {yaConciliados}\n");
        salida.Append($"- Identificador de extracto propuesto: {preview.ExtractoIdDefault ?? "—"}, con fecha {Fecha(preview.FechaExtractoDefault)}\n");
        salida.Append($"- Identificador de esta propuesta: `{propuestaId}` (ya quedó guardada; el usuario la revisa y aplica desde la tarjeta, pantalla Conciliación bancaria, ");
        salida.Append("donde también carga los faltantes con la opción «Aplicar y cargar los faltantes en ERP»)\n");
        // The joined notes are separated by newlines, so each newline is turned into a new bullet.
        if (otros.Count > 0)
            salida.Append($"- {TextoOtrosAdjuntos(otros).Replace("\n", "\n- ")}\n");

        // Consolidated groups are computed from the two unmatched lists. Their rows still appear
        // in the lists below.
        RenderConsolidados(salida, ConciliacionGruposConsolidados.Buscar(
            preview.ExtractoSinMatch, preview.ErpSinMatch));

        // Only matches flagged as needing review are listed; the rest appear only in the count.
        var revision = preview.Matches.Where(m => m.RequiereRevision).ToList();
        if (revision.Count > 0)
        {
            salida.Append($"\n### Emparejados que quedaron para revisar ({revision.Count})\n\n");
            foreach (var m in revision.Take(TopeResiduo))
            {
                // A statement amount is its debit when positive, otherwise its credit, the same
                // rule used across the tool.
                var importe = m.DebitoExtracto > 0 ? m.DebitoExtracto : m.CreditoExtracto;
                salida.Append($"- {Fecha(m.FechaExtracto)} | {Importe(importe)} | banco: {Corto(m.DescripcionExtracto)} | ERP: {Corto(m.MovimientoErp)} | {m.Confianza} — {Corto(m.Justificacion, 160)}\n");
            }
        }

        // Placed before the residual lists, and missing entirely when the search was skipped or
        // failed.
        if (busqueda != null) RenderBusqueda(salida, preview, busqueda);

        salida.Append($"\n### En el banco y sin contrapartida en el ERP ({preview.ExtractoSinMatch.Count})\n\n");
        if (preview.ExtractoSinMatch.Count == 0)
        {
            salida.Append("Ninguno: todo lo del extracto encontró su movimiento.\n");
        }
        else
        {
            foreach (var m in preview.ExtractoSinMatch.Take(TopeResiduo))
            {
                // A row is labelled a debit only when its debit is positive; anything else,
                // including zero, is labelled a credit.
                var importe = m.Debito > 0 ? m.Debito : m.Credito;
                salida.Append($"- {Fecha(m.Fecha)} | {(m.Debito > 0 ? "débito" : "crédito")} {Importe(importe)} | {Corto(m.Descripcion)}");
                if (!string.IsNullOrWhiteSpace(m.Referencia)) salida.Append($" | ref {m.Referencia}");
                if (!string.IsNullOrWhiteSpace(m.Cuit)) salida.Append($" | CUIT {m.Cuit}");
                if (m.CodigoBancoSugerido.HasValue) salida.Append($" | tipo sugerido: {m.CodigoBancoNombre}");
                salida.Append('\n');
            }
            // Adds the count of rows hidden by TopeResiduo, if any.
            Recortado(salida, preview.ExtractoSinMatch.Count);
        }

        salida.Append($"\n### En el ERP sin conciliar y sin contrapartida en el extracto ({preview.ErpSinMatch.Count})\n\n");
        if (preview.ErpSinMatch.Count == 0)
        {
            salida.Append("Ninguno: no quedaron movimientos del ERP sueltos en el período.\n");
        }
        else
        {
            foreach (var f in preview.ErpSinMatch.Take(TopeResiduo))
            {
                var importe = f.Debe > 0 ? f.Debe : f.Haber;
                // The due date is shown when present, otherwise the entry date. The entry/line
                // pair lets the user locate the row.
                salida.Append($"- {Fecha(f.FecVen ?? f.FecAsi)} | {(f.Debe > 0 ? "débito" : "crédito")} {Importe(importe)} | {Corto(f.Movimi)} | asiento {f.Asient}/{f.Reglon}");
                if (!string.IsNullOrWhiteSpace(f.NumChe)) salida.Append($" | ref {f.NumChe}");
                salida.Append('\n');
            }
            Recortado(salida, preview.ErpSinMatch.Count);
        }

        return salida.ToString();
    }

    /// <summary>
    /// Los sueltos de los dos lados que suman exacto: una fila de un lado que
    /// corresponde a varias del otro. La propuesta no los junta, así que se le avisa
    /// al agente que se concilian a mano.
    /// </summary>
    private static void RenderConsolidados(StringBuilder sb, List<ConciliacionGrupoConsolidado> grupos)
    {
        // With no groups the whole section, heading included, is left out.
        if (grupos.Count == 0) return;

        sb.Append("\n### Posibles cargos consolidados (").Append(grupos.Count).Append(")\n\n");
        sb.Append("Sueltos de los dos lados que suman exacto, con el mismo signo y fechas cercanas (también ")
            .Append("figuran en las listas de abajo): probablemente ")
            .Append("la misma operación registrada en una sola fila de un lado y desglosada del otro. No se cargan ")
            .Append("de nuevo: ese movimiento se concilia a mano contra sus partes (la propuesta no los junta). ")
            .Append("Confirmalo por concepto antes de afirmarlo.\n\n");
        foreach (var g in grupos.Take(TopeResiduo))
        {
            // One ERP row split into several bank lines. The group's first ERP row is shown
            // against all its bank lines, and the else branch covers the reverse case.
            if (g.VariasDelBanco)
            {
                var f = g.Erp[0];
                sb.Append("- ERP ").Append(Fecha(f.FecVen ?? f.FecAsi)).Append(" | ")
                    .Append(f.Debe > 0 ? "débito" : "crédito").Append(' ').Append(Importe(f.Debe > 0 ? f.Debe : f.Haber)).Append(" | ")
                    .Append(Corto(f.Movimi)).Append(" | asiento ").Append(f.Asient)
                    .Append('/').Append(f.Reglon).Append(" = ").Append(g.Banco.Count).Append(" líneas del banco: ")
                    .Append(string.Join("; ", g.Banco.Select(m =>
                        $"{Fecha(m.Fecha)} {Corto(m.Descripcion, 60)} {Importe(m.Debito > 0 ? m.Debito : m.Credito)}")))
                    .Append('\n');
            }
            else
            {
                var m = g.Banco[0];
                sb.Append("- Banco ").Append(Fecha(m.Fecha)).Append(" | ")
                    .Append(m.Debito > 0 ? "débito" : "crédito").Append(' ').Append(Importe(m.Debito > 0 ? m.Debito : m.Credito)).Append(" | ")
                    .Append(Corto(m.Descripcion)).Append(" = ").Append(g.Erp.Count).Append(" movimientos del ERP: ")
                    .Append(string.Join("; ", g.Erp.Select(f =>
                        $"{Fecha(f.FecVen ?? f.FecAsi)} {Corto(f.Movimi, 60)} {Importe(f.Debe > 0 ? f.Debe : f.Haber)} (asiento {f.Asient}/{f.Reglon})")))
                    .Append('\n');
            }
        }
    }

    /// <summary>
    /// Qué se encontró de lo que quedó sin match, con la cuenta en la que apareció: del
    /// lado del banco, en cualquiera de las cuentas buscadas; del lado del ERP, otra
    /// fila de la misma cuenta con el mismo importe.
    /// </summary>
    private static void RenderBusqueda(StringBuilder sb, ConciliacionIAPreviewResponseDTO preview, BusquedaAmpliada b)
    {
        // The heading tells the agent the search is already done so it does not repeat it with
        // another tool.
        sb.Append("\n### Búsqueda ampliada (ya hecha: no la repitas)\n\n");
        sb.Append("Cada importe sin pareja buscado entre el ").Append(Fecha(b.Desde)).Append(" y el ").Append(Fecha(b.Hasta))
            .Append(", conciliado o no, en la cuenta #").Append(b.Propia.Numero);
        if (b.Hermanas.Count > 0)
            sb.Append(" y (los del banco) en las otras ").Append(b.Hermanas.Count).Append(" cuentas habilitadas del mismo banco (")
                .Append(string.Join(", ", b.Hermanas.Select(h => $"#{h.Numero}"))).Append(')');
        else
            sb.Append(" (no hay otras cuentas habilitadas del mismo banco en esa moneda)");
        // This warns that the same amount in another period or already reconciled is not proof of
        // a match.
        sb.Append(". Lo conciliado con un extracto anterior es de otro período aunque tenga el mismo importe; un ")
            .Append("mismo importe en otra fecha se confirma por concepto antes de afirmarlo.\n\n");

        // Collects the labels of bank amounts with no hit anywhere, so they can be listed together
        // on a single line.
        var sinHallazgos = new List<string>();

        foreach (var m in preview.ExtractoSinMatch.Take(TopeBusqueda))
        {
            var importe = m.Debito > 0 ? m.Debito : m.Credito;
            var rotulo = (m.Debito > 0 ? "débito" : "crédito") + " " + Importe(importe);
            // Bank-side hits can come from any queried account, the own one included, sorted by
            // Ordenar.
            var hits = Ordenar(b.Hallazgos.Where(h => MismoImporte(h.Fila.Monto, importe)), m.Fecha);
            if (hits.Count == 0)
            {
                sinHallazgos.Add(rotulo);
                continue;
            }
            sb.Append("- Banco ").Append(Fecha(m.Fecha)).Append(' ').Append(rotulo).Append(' ')
                .Append(Corto(m.Descripcion, 50)).Append(" → ");
            RenderHallazgos(sb, hits, b.Propia.Numero);
        }

        var conOtraFila = 0;
        foreach (var f in preview.ErpSinMatch.Take(TopeBusqueda))
        {
            var importe = f.Debe > 0 ? f.Debe : f.Haber;
            // ERP-side hits are limited to the own account and exclude the very row being
            // explained, matched by entry and line.
            var hits = Ordenar(b.Hallazgos
                .Where(h => h.Cuenta.Numero == b.Propia.Numero && MismoImporte(h.Fila.Monto, importe)
                    && (h.Fila.Asient != f.Asient || h.Fila.Reglon != f.Reglon)),
                f.FecVen ?? f.FecAsi);
            if (hits.Count == 0) continue;
            // Counted so the closing line can say how many searched ERP rows had no other row with
            // the same amount.
            conOtraFila++;
            sb.Append("- ERP ").Append(Fecha(f.FecVen ?? f.FecAsi)).Append(' ')
                .Append(f.Debe > 0 ? "débito" : "crédito").Append(' ').Append(Importe(importe)).Append(' ')
                .Append(Corto(f.Movimi, 50)).Append(" (asiento ").Append(f.Asient).Append('/').Append(f.Reglon)
                .Append(") → mismo importe en otra fila de la cuenta: ");
            RenderHallazgos(sb, hits, b.Propia.Numero);
        }

        if (sinHallazgos.Count > 0)
            sb.Append("- No figuran en ninguna de esas cuentas en esa ventana, en ningún estado: ")
                .Append(string.Join("; ", sinHallazgos)).Append('\n');

        // Only the searched ERP rows are considered. With 45 unmatched and 12 having another row,
        // this gives 30 - 12 = 18.
        var angosto = Math.Min(preview.ErpSinMatch.Count, TopeBusqueda) - conOtraFila;
        if (angosto > 0)
            sb.Append("- De los sueltos del ERP, ").Append(angosto)
                .Append(" no tienen otra fila con el mismo importe en la cuenta en esa ventana.\n");

        // Notes the truncation when either side had more rows than were searched.
        if (preview.ExtractoSinMatch.Count > TopeBusqueda ||
            preview.ErpSinMatch.Count > TopeBusqueda)
            sb.Append("- Se buscaron los primeros ").Append(TopeBusqueda).Append(" de cada lado.\n");

        // Names the accounts whose query failed, so their absence of hits is not read as "not
        // found".
        if (b.NoConsultadas.Count > 0)
            sb.Append("- No se pudo consultar: ").Append(string.Join(", ",
                b.NoConsultadas.Select(c => $"#{c.Numero} {c.Descripcion}"))).Append('\n');
    }

    /// <summary>
    /// Lo encontrado para un mismo importe: primero lo que está sin conciliar y, entre
    /// eso, lo más cerca de la fecha buscada.
    /// </summary>
    private static List<Hallazgo> Ordenar(IEnumerable<Hallazgo> hits, DateTime? fecha)
        => hits.OrderBy(h => h.Fila.Concil)
            .ThenBy(h => fecha.HasValue ? Math.Abs((h.Fila.Fecha.Date - fecha.Value.Date).TotalDays) : 0)
            .ToList();

    /// <summary>
    /// Los primeros hallazgos de un importe, con la cuenta y el estado de conciliación
    /// de cada fila.
    /// </summary>
    private static void RenderHallazgos(StringBuilder sb, List<Hallazgo> hits, short propia)
    {
        // Only the first AciertosPorImporte hits are detailed, in the order Ordenar produced.
        sb.Append(string.Join("; ", hits.Take(AciertosPorImporte).Select(h =>
        {
            var f = h.Fila;
            // Reconciled rows show their reconciliation date and, when present, the trimmed
            // statement identifier they were reconciled with.
            var estado = f.Concil
                ? "conciliado " + Fecha(f.FecCon) + (string.IsNullOrWhiteSpace(f.ExtCon) ? string.Empty : " con el extracto " + f.ExtCon.Trim())
                : "sin conciliar";
            // Hits in a sibling account are flagged as a different account so the agent does not
            // treat them as this account's rows.
            var donde = h.Cuenta.Numero == propia ? "esta cuenta" : $"OTRA cuenta: {h.Cuenta.Descripcion} (#{h.Cuenta.Numero})";
            // A ledger row counts as a debit whenever its debit is non-zero.
            return $"{donde}, {Fecha(f.Fecha)}, asiento {f.Asient}/{f.Reglon}, {Corto(f.Movimi, 50)}, {(f.Debe != 0 ? "débito" : "crédito")}, {estado}";
        })));
        // For example, five hits with a limit of two add "(y 3 más con el mismo importe)".
        if (hits.Count > AciertosPorImporte) sb.Append(" (y ").Append(hits.Count - AciertosPorImporte).Append(" más con el mismo importe)");
        sb.Append('\n');
    }

    /// <summary>
    /// With 75 rows and a cap of 60, this appends "…y 15 más".
    /// </summary>
    private static void Recortado(StringBuilder sb, int total)
    {
        if (total > TopeResiduo)
            sb.Append("- […y ").Append(total - TopeResiduo).Append(" más del mismo tenor]\n");
    }

    /// <summary>
    /// A null date renders as "sin fecha" instead of an empty string.
    /// </summary>
    private static string Fecha(DateTime? fecha) => fecha?.ToString("dd/MM/yyyy", Cultura) ?? "sin fecha";

    /// <summary>
    /// Two decimals with the thousands and decimal separators of the culture above.
    /// </summary>
    private static string Importe(decimal valor) => valor.ToString("N2", Cultura);

    /// <summary>
    /// Line breaks become spaces so each row stays on one bullet line. Empty text becomes "sin
    /// descripción", and text over max is cut, so 100 characters with the default 90 keeps 90 plus
    /// an ellipsis.
    /// </summary>
    private static string Corto(string? texto, int max = 90)
    {
        var limpio = (texto ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (limpio.Length == 0) return "sin descripción";
        return limpio.Length > max ? limpio[..max] + "…" : limpio;
    }
}
