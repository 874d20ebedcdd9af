/*
 * Exposes the ARCA registry lookup as an agent tool that reads one or more document numbers from
 * the JSON arguments and writes one Markdown section per document. LeerDocumentos parses and
 * splits the input, and both DescribeCall and ExecuteAsync use it. ExecuteAsync sorts each entry
 * by its digit count. Eleven digits are checked and queried through the constancia service. Seven
 * or eight digits are handed to the cuentas service as a DNI. Any other length gets a short note.
 * The result counts the profiles found, and it becomes an error only when none was found and a
 * server-side message was seen.
 */
using System.Text;
using System.Text.Json;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Afip;
using QuataTia.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Consulta el padrón oficial de ARCA: devuelve la constancia de inscripción de un CUIT/CUIL (nombre,
/// condición frente al IVA, domicilio fiscal, actividades, impuestos) o, para un DNI, prueba los CUIL
/// posibles. Es la misma consulta que hace el wizard "+" del alta rápida
/// de cuentas (`/app/empresa/ver-cuenta#nuevaClienteModal`), así que los datos coinciden.
/// </summary>
public sealed class ArcaPadronTool(IAfipConstanciaService constancia, ICuentasService cuentas) : IAgentTool
{
    /// <summary>
    /// The schema requires only `documentos`, an array of strings. `sexo` is optional and only
    /// matters for DNI entries.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = "Constancia de inscripción de ARCA (padrón oficial, el mismo del «+» del alta rápida de cuentas) por CUIT,\r\nCUIL o DNI: nombre o razón social, condición frente al IVA (responsable inscripto, monotributo, exento o\r\nconsumidor final), domicilio fiscal, actividades, impuestos, regímenes y caracterizaciones. Usala para «¿es\r\nresponsable inscripto?», «¿qué factura le corresponde?», «traeme los datos de este CUIT», validar el CUIT que\r\npasó alguien o completar un alta. Es la fuente oficial: no lo busques en la web.\r\nCon un DNI prueba los CUIL posibles (pasá `sexo` si lo sabés). Hasta 10 documentos por llamada.",
        ParametersSchema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = new System.Text.Json.Nodes.JsonObject
            {
                ["documentos"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                    ["description"] = "CUIT o CUIL (11 dígitos, con o sin guiones) o DNI (7 u 8 dígitos)."
                },
                ["sexo"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Sólo para un DNI: M o F (acota a un CUIL). Vacío = prueba los dos."
                }
            },
            ["required"] = new System.Text.Json.Nodes.JsonArray("documentos")
        },
        Category = ToolCategory.Lectura,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(16_000, 90)
    };

    public const string ToolName = "arca_padron";
    /// <summary>
    /// The cap is checked after LeerDocumentos splits and deduplicates, so one string holding "a,b"
    /// counts as two documents.
    /// </summary>
    private const int TopeDocumentos = 10;

    public string DescribeCall(JsonElement arguments)
    {
        // The entry is shown as the caller wrote it, trimmed, not reformatted, for example
        // "Consultando 20-12345678-9 en ARCA".
        var docs = LeerDocumentos(arguments);
        return docs.Count == 1 ? $"Consultando {docs[0]} en ARCA" : "Consultando el padrón de ARCA";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var documentos = LeerDocumentos(arguments);
        // The list is empty when the arguments are not an object, `documentos` is missing, or no
        // entry contains a digit.
        if (documentos.Count == 0)
            return ToolResult.Error(
                "`documentos`: uno o más CUIT, CUIL o DNI (\"20-12345678-9\", \"30712345678\", \"28123456\").");
        if (documentos.Count > TopeDocumentos)
            return ToolResult.Error($"Hasta {TopeDocumentos} documentos por llamada: partí la lista.");

        // En un DNI, `sexo` acota a los CUIL del sexo del titular (si se sabe).
        var sexo = ToolArguments.GetString(arguments, "sexo")?.Trim();

        // `encontrados` counts profiles written, not documents, because one DNI can yield several.
        // `falloComun` keeps the first message FalloDelServicio classed as server-side.
        var sb = new StringBuilder();
        var encontrados = 0;
        string? falloComun = null;

        foreach (var doc in documentos)
        {
            // Cancellation is checked before each document, between remote calls, so a cancelled
            // request stops before the next lookup.
            cancellationToken.ThrowIfCancellationRequested();
            var digitos = CuitHelper.SoloDigitos(doc);

            // Routing is by digit count only. A 9-digit entry falls to the final branch and causes
            // no remote call.
            if (digitos.Length == 11)
            {
                // A bad check digit is noted without calling ARCA and never sets `falloComun`, so
                // it cannot turn the result into an error.
                if (!CuitHelper.EsCuitValido(digitos))
                {
                    sb.AppendLine($"## {doc}")
                      .AppendLine("El dígito verificador no cierra: no es un CUIT válido. Revisá el número con quien lo pasó.")
                      .AppendLine();
                    continue;
                }

                var consulta = await constancia.ConsultarPersonaAsync(digitos, cancellationToken);
                if (consulta.Success)
                {
                    encontrados++;
                    Escribir(sb, consulta);
                }
                else
                {
                    // `??=` keeps only the first server-side message for the final error, but
                    // every failing document still gets its own section with its message.
                    falloComun ??= FalloDelServicio(consulta.Mensaje);
                    sb.AppendLine($"## {CuitHelper.FormatearParaGrabar(digitos)}")
                      .AppendLine(consulta.Mensaje ?? "ARCA no devolvió datos.")
                      .AppendLine();
                }
            }
            else if (digitos.Length is 7 or 8)
            {
                // DNI: probar los CUIL posibles y quedarse con los que están en el padrón.
                var busqueda = await cuentas.BuscarDniEnArcaAsync(digitos, sexo);
                // Every CUIL the DNI search found is written, each tagged with "(DNI n)" so the
                // reader can see where it came from.
                if (busqueda.Encontrados.Count > 0)
                {
                    encontrados += busqueda.Encontrados.Count;
                    foreach (var p in busqueda.Encontrados) Escribir(sb, p, $"DNI {digitos}");
                }
                else
                {
                    // Mensaje is preferred over Error.Detail, the same order used for the section
                    // text below.
                    falloComun ??= FalloDelServicio(busqueda.Mensaje ?? busqueda.Error?.Detail);
                    sb.AppendLine($"## DNI {digitos}")
                      .AppendLine(busqueda.Mensaje
                                  ?? busqueda.Error?.Detail
                                  ?? "Ninguno de los CUIL posibles (" + string.Join(", ", busqueda.Probados.Select(CuitHelper.FormatearParaGrabar)) + ") está en el padrón: puede no estar inscripto, o tener otro CUIT.")
                      .AppendLine();
                }
            }
            else
            {
                sb.AppendLine($"## {doc}")
                  .AppendLine("No es un CUIT/CUIL (11 dígitos) ni un DNI (7 u 8).")
                  .AppendLine();
            }
        }

        // Partial success returns Ok with the failure sections included. If every entry was
        // malformed, `falloComun` stays null, so the result is Ok with only notes and
        // `encontrados` = 0.
        if (encontrados == 0 && falloComun is not null)
            return ToolResult.Error(falloComun
                + " Sin la consulta oficial: pedile al cliente su constancia de inscripción (o el CUIT con que factura) o buscala en la web, y aclará que no es la fuente oficial.");

        // TrimEnd drops the blank line that closes the last section.
        return ToolResult.Ok(
            sb.ToString().TrimEnd(),
            new Dictionary<string, object?> { ["encontrados"] = encontrados });
    }

    private static void Escribir(StringBuilder sb, QuataTia.DTOs.Cuentas.ABM.CuentaABMInscripcionAfipDTO p, string? desde = null)
    {
        // The heading reads "## formatted CUIT · RazonSocial", so the DNI and CUIT branches
        // produce the same shape.
        sb.Append("## ").Append(CuitHelper.FormatearParaGrabar(p.Cuit)).Append(" · ").Append(p.RazonSocial);
        if (desde is not null) sb.Append(" (").Append(desde).Append(')');
        sb.AppendLine();

        sb.AppendLine($"- Condición frente al IVA: {CondicionIva(p)}");

        // Blank parts are dropped before joining. Domicilio "Av X 1", blank Localidad, Provincia
        // "Córdoba" and CP "5000" give "Av X 1, Córdoba, CP 5000". If every part is blank, the
        // line is omitted.
        var domicilio = string.Join(", ", new[]
        {
            p.Domicilio, p.Localidad, p.Provincia,
            string.IsNullOrWhiteSpace(p.CodigoPostal) ? null : $"CP {p.CodigoPostal}"
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (domicilio.Length > 0) sb.AppendLine($"- Domicilio fiscal: {domicilio}");

        // Each list writes nothing when it has no items, so empty categories leave no header
        // behind.
        Lista(sb, "Actividades", p.Actividades);
        Lista(sb, "Impuestos", p.Impuestos);
        Lista(sb, "Regímenes", p.Regimenes);
        Lista(sb, "Caracterizaciones", p.Caracterizaciones);
        if (!string.IsNullOrWhiteSpace(p.RegistroMinero)) sb.AppendLine($"- Registro minero: {p.RegistroMinero}");

        // The blank line separates this section from the next document's heading.
        sb.AppendLine();
    }

    /// <summary>
    /// Condición frente al IVA: la descripción si vino (la del padrón es la autoritativa), y si no el
    /// código de ARCA (1 RI · 4 Exento · 6 Monotributo · resto CF).
    /// </summary>
    private static string CondicionIva(QuataTia.DTOs.Cuentas.ABM.CuentaABMInscripcionAfipDTO p)
    {
        // The description wins whenever it is non-blank. Only without it does the code apply, and
        // any code outside 1, 4 and 6, say 2, reads as consumidor final.
        if (!string.IsNullOrWhiteSpace(p.NomRegIva)) return p.NomRegIva.Trim();
        return p.RegIva switch
        {
            1 => "Responsable inscripto",
            4 => "Exento",
            6 => "Monotributo",
            _ => "Consumidor final (sin IVA ni monotributo en ARCA)"
        };
    }

    /// <summary>Las listas del DTO vienen como un string con un ítem por línea (a veces con guiones).</summary>
    private static void Lista(StringBuilder sb, string titulo, string? texto)
    {
        // Each entry is trimmed, which also removes a trailing '\r', and then stripped of leading
        // dashes and spaces. "- A\r\n-B\n--\n" yields "A; B". A line of only dashes becomes empty
        // and is dropped.
        var items = (texto ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(i => i.TrimStart('-', ' '))
            .Where(i => i.Length > 0)
            .ToList();
        if (items.Count == 0) return;
        sb.AppendLine($"- {titulo}: {string.Join("; ", items)}");
    }

    /// <summary>
    /// El mensaje del servicio si parece una falla del lado servidor, o null si habla del dato consultado
    /// (padrón, sin datos, INACTIVA, DNI). De una falla, el reintento es útil y se cuenta
    /// como fallo de la tool; si no, el resultado vacío habla por sí solo.
    /// </summary>
    private static string? FalloDelServicio(string? mensaje)
    {
        // Without a message there is nothing to report, so a lookup with no text never makes the
        // tool fail.
        if (string.IsNullOrWhiteSpace(mensaje)) return null;
        // The match is a case-insensitive substring test. "CUIT sin datos en el padrón" returns
        // null, so it is treated as about the data. "Timeout de conexión" contains none of the
        // four words and is returned trimmed.
        var fallo = mensaje.Contains("padrón", StringComparison.OrdinalIgnoreCase)
                    || mensaje.Contains("no devolvió", StringComparison.OrdinalIgnoreCase)
                    || mensaje.Contains("INACTIVA", StringComparison.OrdinalIgnoreCase)
                    || mensaje.Contains("DNI", StringComparison.OrdinalIgnoreCase);
        return fallo ? null : mensaje.Trim();
    }

    private static List<string> LeerDocumentos(JsonElement arguments)
    {
        var documentos = new List<string>();
        // Any other argument shape yields an empty list, which ExecuteAsync reports as a usage
        // error.
        if (arguments.ValueKind == JsonValueKind.Object
            && arguments.TryGetProperty("documentos", out var v))
        {
            // String items are taken as is and other kinds through ToString. OfType drops a null
            // result from GetString. A lone string or number is also accepted as a single
            // document.
            if (v.ValueKind == JsonValueKind.Array)
                documentos.AddRange(v.EnumerateArray()
                    .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString())
                    .OfType<string>());
            else if (v.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                documentos.Add(v.ToString());
        }

        // Each entry is split on comma, semicolon, newline or slash and trimmed. Pieces with no
        // digits are dropped. Distinct compares the trimmed text, so "20-12345678-9" and
        // "20123456789" stay as two entries.
        return documentos
            .SelectMany(s => s.Split(new[] { ',', ';', '\n', '/' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(s => CuitHelper.SoloDigitos(s).Length > 0)
            .Distinct()
            .ToList();
    }
}
