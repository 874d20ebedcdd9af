/*
 * Turns the rows of a spreadsheet attached to the chat into account addition and change proposals
 * for the masters draft, without writing accounts directly. ExecuteAsync checks the company scope,
 * resolves the file and sheet, and, when no `mapa` argument is given, returns a sample of the
 * columns so the caller can build the field-to-column map and call again. With a map, it loads
 * existing CUITs once and classifies each row as a change (matched by Numint or by CUIT) or an
 * addition, listing the rows it cannot place. Up to the batch threshold, each row is proposed on
 * its own and the replies are tallied; above it, all requests go as one batch. The draft is then
 * emitted and a Markdown summary is returned.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// <c>cuentas_desde_archivo</c> — con el Excel/CSV de la charla, el agente arma
/// las cuentas (las que no están) y actualiza las que ya están, todo al borrador de maestros.
/// </summary>
public sealed class CuentasDesdeArchivoTool : IAgentTool
{
    public const string ToolName = "cuentas_desde_archivo";

    /// <summary>Arriba de este número va UN solo renglón con todo el lote, en vez de uno por cuenta.</summary>
    private const int FilasParaLote = 50;

    private readonly IMaestrosIAService        _maestros;
    private readonly ImportacionesExcelStore _archivos;
    private readonly ISabioDbContextFactory    _dbFactory;

    public CuentasDesdeArchivoTool(IMaestrosIAService maestros, ImportacionesExcelStore archivos, ISabioDbContextFactory dbFactory)
    {
        _maestros = maestros;
        _archivos = archivos;
        _dbFactory    = dbFactory;
    }

    /// <summary>
    /// The field names listed in Description are the keys that the row loop looks up in `mapa`.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name        = ToolName,
        Description =
            "Altas y cambios de cuentas (clientes, proveedores) desde una planilla de la charla (Excel o CSV), al borrador de\r\n" +
            "maestros, como grabar_cuenta pero con todas las filas de una. No graba: el humano aprueba la tarjeta.\r\n" +
            "Sin `mapa`, devuelve las columnas y una muestra. `mapa`: campo → columna (encabezado o letra). Campos: Nombre,\r\n" +
            "Denominacion, Cuit, Domicilio, Telefono, Mail, Localidad, Zona, Categoria, Vendedor, RegimenIva, LimiteCuenta,\r\n" +
            "Obsolmedornes, Numint. Los números (localidad, zona, vendedor, régimen) tienen que ser los de la base: si la\r\n" +
            "planilla trae nombres, no los mapees y decilo. `tipo`: tipo de cuenta para las altas (de catalogo_cuentas).\r\n" +
            "Una cuenta existente se reconoce por Numint o por CUIT y se modifica; el resto son altas. Sin tope de filas:\r\n" +
            "hasta 50 va un renglón por cuenta; con más, un solo renglón con todo el lote (cuántas altas y cambios, una\r\n" +
            "muestra y lo que no va a entrar), que al grabar va por tandas con su versión.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["mapa"]          = new JsonObject { ["type"] = "object", ["description"] = "Campo → columna (encabezado o letra)." },
                ["tipo"]          = new JsonObject { ["type"] = "integer", ["description"] = "Tipo de cuenta para las altas." },
                ["archivo"]       = new JsonObject { ["type"] = "string",  ["description"] = "Parte del nombre del archivo, si hay varios." },
                ["hoja"]          = new JsonObject { ["type"] = "string",  ["description"] = "Hoja del Excel, si no es la primera con datos." },
                ["solo_cambios"] = new JsonObject { ["type"] = "boolean", ["description"] = "True: sólo modifica las que existen; las demás quedan afuera." },
            },
        },
        Category           = ToolCategory.Read,
        RequiredCapability = "agent.cuentas",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 9_000, TimeoutSeconds: 300),
    };

    public string DescribeCall(JsonElement arguments) => "Preparando las cuentas de la planilla";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // When SiMiraOtraEmpresa yields a result, that result is returned as is and nothing else
        // runs.
        if (MaestrosToolJson.SiMiraOtraEmpresa(context) is { } empresaAjena)
        {
            return empresaAjena;
        }
        if (!ImportacionMasiva.TryArchivo(context, _archivos, ToolArguments.GetString(arguments, "archivo"), out var archivo, out var error))
        {
            return ToolResult.Error(error);
        }
        var (planilla, problemaHojas) = PlanillaSelrovik.Leer(archivo, ToolArguments.GetString(arguments, "hoja"));
        if (planilla is null)
        {
            return ToolResult.Error(problemaHojas);
        }
        // The map is built only when `mapa` is a JSON object; any other kind counts as missing and
        // leads to the sample. Keys compare ignoring case, so "cuit" finds the "Cuit" field.
        var mapa = arguments.TryGetProperty("mapa", out var campoMapa) && campoMapa.ValueKind == JsonValueKind.Object
            ? campoMapa.EnumerateObject().ToDictionary(p => p.Name, p => ArticulosMasivo.Texto(p.Value), StringComparer.OrdinalIgnoreCase)
            : null;
        if (mapa is null)
        {
            return ToolResult.Ok($"{PlanillaSelrovik.Muestra(planilla, 5)}\nArmá `mapa` (campo → columna) y volvé a llamar.");
        }
        // Every mapped column is checked before any row is read, so a single wrong header or
        // letter aborts the call with a two-row sample. Fields left out of the map later resolve
        // to null.
        var faltan = mapa.Values.Where(c => !PlanillaSelrovik.Existe(planilla, c)).ToList();
        if (faltan.Count > 0)
        {
            return ToolResult.Error($"No encuentro las columnas {string.Join(", ", faltan.Select(f => $"«{f}»"))}. {PlanillaSelrovik.Muestra(planilla, 2)}");
        }
        var tipo        = ToolArguments.GetInt(arguments, "tipo");
        // Only an explicit true restricts the run to changes; an absent or false value allows
        // additions.
        var soloCambios = ToolArguments.GetBool(arguments, "solo_cambios") == true;

        // Quiénes ya están — para saber si la fila es alta o cambio. Por Numint, o por CUIT si trae uno.
        Dictionary<string, int> porCuit;
        await using (var db = this._dbFactory.CreateDbContext(context.Principal.AliasDatos))
        {
            // Only accounts with a non-empty Cuit are loaded, as a read-only lookup of Numint and
            // Cuit.
            var existentes = await db.Cuentas.AsNoTracking()
                .Where(c => c.Cuit != null && c.Cuit != "")
                .Select(c => new { c.Numint, c.Cuit })
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            // CUITs are reduced to digits, so "20-12345678-9" and "20123456789" share one key.
            // Keys shorter than 7 digits are dropped, and when several accounts share a CUIT, the
            // first one in the group wins.
            porCuit = existentes
                .GroupBy(c => Digitos(c.Cuit))
                .Where(g => g.Key.Length >= 7)
                .ToDictionary(g => g.Key, g => g.First().Numint);
        }
        var sesion = MaestrosToolJson.Sesion(context);
        var lote = planilla.Filas.Count > FilasParaLote;

        var pedidos = new List<CuentaGrabarRequestDTO>();
        int altas = 0, cambios = 0;
        var afuera = new List<string>();
        // Counts identical first lines of the per-row proposal replies; it is filled only outside
        // batch mode.
        var recuadros = new Dictionary<string, int>();
        foreach (var fila in planilla.Filas)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Yields the trimmed cell text of the mapped column, or null when the field is
            // unmapped or the cell is blank, so both cases leave the DTO property null.
            string? Clave(string campo) => mapa.TryGetValue(campo, out var col) ? PlanillaSelrovik.Valor(planilla, fila, col).Trim() is { Length: > 0 } v ? v : null : null;
            // Casting the parsed value to int drops any fractional part, so 12.7 becomes 12.
            int? Numero(string campo) => ArticulosMasivo.Numero(Clave(campo) ?? "") is { } d ? (int)d : null;

            // A positive Numint from the sheet wins. The CUIT is looked up only when Numint is
            // missing or not positive. For example, a blank Numint with Cuit "30-71234567-8" that
            // matches account 415 turns the row into a change on 415.
            var numint = Numero("Numint") ?? 0;
            if (numint <= 0)
            {
                var cuit = Digitos(Clave("Cuit"));
                if (cuit.Length >= 7 && porCuit.TryGetValue(cuit, out var ya))
                {
                    numint = ya;
                }
            }
            // Nombre is preferred, and Denominacion is used as the name only when Nombre is empty.
            var nombre = Clave("Nombre") ?? Clave("Denominacion");
            if (numint <= 0 && soloCambios)
            {
                afuera.Add(nombre ?? "(sin nombre)");
                continue;
            }
            // An addition needs both a positive `tipo` and a name; otherwise the row goes to
            // afuera with its reason.
            if (numint <= 0 && (tipo is null or <= 0 || nombre is null))
            {
                afuera.Add(nombre is null ? "una fila sin nombre" : $"{nombre}: alta sin `tipo`");
                continue;
            }
            // NumInt 0 marks an addition. Tipo is sent only for additions, and changes carry null.
            var pedido = new CuentaGrabarRequestDTO
            {
                NumInt       = numint,
                Nombre       = Clave("Nombre"),
                Denominacion = Clave("Denominacion"),
                Tipo         = numint <= 0 && tipo is > 0 ? (short)tipo.Value : null,
                Cuit         = Clave("Cuit"),
                RegimenIva   = Numero("RegimenIva") is { } regimen ? (short)regimen : null,
                Vendedor     = Numero("Vendedor") is { } vendedor ? (short)vendedor : null,
                Localidad    = Numero("Localidad"),
                Domicilio    = Clave("Domicilio"),
                Telefono     = Clave("Telefono"),
                Mail         = Clave("Mail"),
                Zona         = Numero("Zona") is { } zona ? (short)zona : null,
                Categoria    = Numero("Categoria") is { } categoria ? (short)categoria : null,
                LimiteCuenta = ArticulosMasivo.Numero(Clave("LimiteCuenta") ?? ""),
                Obsolmedornes = Clave("Obsolmedornes"),
            };
            // Counts are taken before proposing, so they include rows whose proposal later comes
            // back with a message.
            if (numint > 0) { cambios++; } else { altas++; }
            if (lote)
            {
                pedidos.Add(pedido);
                continue;
            }
            // Each reply's first line, trimmed, becomes a grouping key, and a null or empty reply
            // adds nothing. For example, three rows answering with the same first line show up
            // once as "3×".
            var devuelto = await _maestros.ProponerCuentaAsync(context.Principal.AliasDatos, sesion, pedido, cancellationToken).ConfigureAwait(false);
            var rechazado = (devuelto ?? "").Split('\n')[0].Trim();
            if (rechazado.Length > 0)
            {
                recuadros[rechazado] = recuadros.GetValueOrDefault(rechazado) + 1;
            }
        }
        // In batch mode, all requests are sent in one call after the loop, together with the file
        // name, and the returned text is appended to the summary.
        var tandasDelLote = lote ? await this._maestros.ProponerLoteCuentasAsync(context.Principal.AliasDatos, sesion, archivo.FileName, pedidos, cancellationToken).ConfigureAwait(false) : null;
        // The draft is emitted in both modes, after every proposal has been made.
        await MaestrosToolJson.EmitirDraftAsync(this._maestros, context, cancellationToken).ConfigureAwait(false);

        var sb = new StringBuilder($"## Planilla «{archivo.FileName}»: {altas:N0} altas y {cambios:N0} cambios al borrador{(lote ? " (un renglón con todo el lote)" : "")}\n\n");
        if (afuera.Count > 0)
        {
            // Only the first 20 names are listed, with an ellipsis when there are more.
            sb.Append($"Quedan afuera ({afuera.Count}): {string.Join(", ", afuera.Take(20))}{(afuera.Count > 20 ? "…" : "")}\n");
        }
        if (tandasDelLote is not null)
        {
            sb.Append('\n').Append(tandasDelLote).Append('\n');
        }
        if (recuadros.Count > 0)
        {
            sb.Append($"\nLo que dijo cada fila (agrupado):\n");
            // Shows at most the 10 most frequent messages, highest count first.
            foreach (var (encabezado, cuantos) in recuadros.OrderByDescending(kv => kv.Value).Take(10))
            {
                sb.Append($"- {cuantos}× {encabezado}\n");
            }
        }
        return ToolResult.Ok(MaestrosToolJson.ConEstadoDelBorrador(this._maestros, context, sb.ToString()));
    }

    /// <summary>
    /// Keeps only digit characters; null gives an empty string, which fails the 7-digit checks.
    /// </summary>
    private static string Digitos(string? texto) => new string((texto ?? "").Where(char.IsDigit).ToArray());
}
