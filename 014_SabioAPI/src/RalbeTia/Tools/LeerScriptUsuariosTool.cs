/*
 * Implements a read-only agent tool that takes the first document attached to the current turn,
 * decodes it from base64 as UTF-8 text, and asks the users service to check the names it mentions
 * against the caller's data alias. The text is cut to a fixed length before the service sees it.
 * The result is rendered as Markdown, one block per kind of reference with existing ones first,
 * plus loose numbers and a reminder that nothing ran. There is no path argument: only the turn's
 * attachments are read.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lee un .sql/.txt/.csv de perfil, nombre tras nombre, contra esta base.
///
/// NUNCA ejecuta nada: lee y compara. Si después hay que aplicar algo, se arma por
/// grabar_usuario / otorgar_pantallas.
///
/// No se le pasa path: el adjunto es el del turno actual, así el modelo no elige lo que lee.
/// </summary>
public sealed class LeerScriptUsuariosTool : IAgentTool
{
    public const string ToolName = "leer_script_usuarios";

    // El tope evita que un archivo desviado gaste una ronda entera antes de que el modelo
    // pueda decir qué no encontró.
    private const int TopeTexto = 200_000;

    private readonly IUsuariosIAService _usuarios;

    public LeerScriptUsuariosTool(IUsuariosIAService usuarios)
    {
        _usuarios = usuarios;

        // The parameter schema is empty because the file comes from the context, not from
        // arguments. Output is capped at 10,000 characters.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = "Cuando adjuntan un .sql, .txt o .csv de perfil (\"implementá esto acá\",\r\n" +
                          "\"corré este script\"). Lo LEE y lo contrasta con esta base: qué logins,\r\n" +
                          "pantallas, carpetas y grupos que nombra existen acá y cuáles no.\r\n" +
                          "NUNCA lo ejecuta y vos tampoco: no hay SQL de escritura en este oficio.\r\n" +
                          "Con eso armá el trabajo con las tools de siempre (grabar_usuario,\r\n" +
                          "otorgar_pantallas) y decí en cristiano qué no se puede porque no existe.\r\n" +
                          "Si el script habla de clientes o vendedores de la tienda, acordate de\r\n" +
                          "que no son internos.",
            ParametersSchema = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.usuarios",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 10_000, TimeoutSeconds: 30)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Leyendo el script adjunto";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Only the first Document-kind attachment is used; later ones are ignored. If the turn has
        // attachments but none is a document, the error says the file is unreadable rather than
        // missing.
        var adjunto = context.Attachments.FirstOrDefault(a => a.Kind == AgentAttachmentKind.Document);
        if (adjunto is null)
            return ToolResult.Error(context.Attachments.Count > 0
                ? "Lo que adjuntaron no se puede leer como texto. Hace falta un .sql, .txt, .csv o .md."
                : "No hay ningún archivo adjunto en este turno. Pedile que suba el script.");

        string texto;
        try
        {
            // Invalid base64 throws FormatException and is reported as a damaged file. Invalid
            // UTF-8 bytes decode to replacement characters instead of throwing.
            texto = Encoding.UTF8.GetString(Convert.FromBase64String(adjunto.Base64Content));
        }
        catch (FormatException)
        {
            return ToolResult.Error($"El archivo '{adjunto.FileName}' llegó dañado y no se pudo leer.");
        }

        // The cut counts UTF-16 characters. Anything past 200,000 is never sent to the service.
        if (texto.Length > TopeTexto)
            texto = texto[..TopeTexto];

        var lectura = await _usuarios
            .LeerScriptAsync(context.Principal.AliasDatos, texto, cancellationToken)
            .ConfigureAwait(false);

        var sb = new StringBuilder();
        sb.Append("## Script ").Append(adjunto.FileName)
          .Append(" contra ").Append(context.Principal.AliasDatos).Append('\n');
        sb.Append("NO se ejecutó nada. Esto es lo que el archivo nombra y lo que hay en esta base.\n");

        // Bloque skips empty lists, so only kinds that the script actually mentions get a heading.
        Bloque(sb, "Personas que nombra", lectura.Logins);
        Bloque(sb, "Pantallas (USECASE)", lectura.Pantallas);
        Bloque(sb, "Carpetas del menú", lectura.Carpetas);
        Bloque(sb, "Grupos", lectura.Grupos);

        if (lectura.Numeros.Count > 0)
            sb.Append("\nNúmeros sueltos (usuario o grupo) que usa el script: ")
              .Append(string.Join(", ", lectura.Numeros))
              .Append(". Ojo: los números no viajan entre bases, resolvé por nombre.\n");

        sb.Append("\nLo que NO exista acá no se puede otorgar: decilo y no lo inventes. ");
        sb.Append("Lo que sí exista, armalo con grabar_usuario / otorgar_pantallas como siempre.\n");

        // "faltan" adds missing logins, screens and groups, but not folders. Example: 2 missing
        // logins, 1 missing screen and 3 missing folders give 3.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["logins"] = lectura.Logins.Count,
            ["pantallas"] = lectura.Pantallas.Count,
            ["faltan"] = lectura.Logins.Count(x => !x.Existe)
                       + lectura.Pantallas.Count(x => !x.Existe)
                       + lectura.Grupos.Count(x => !x.Existe)
        });
    }

    /// <summary>Primero lo que existe, después lo que falta.</summary>
    private static void Bloque(StringBuilder sb, string titulo,
        IReadOnlyList<QuataTia.DTOs.RalbeTia.ScriptReferenciaDTO> filas)
    {
        // OrderByDescending on a bool puts true first, then each half sorts by text ignoring case.
        // Example: "NO b", "yes A", "NO a" print as A, then a, then b.
        if (filas.Count == 0) return;
        sb.Append('\n').Append(titulo).Append(":\n");
        foreach (var f in filas.OrderByDescending(x => x.Existe).ThenBy(x => x.Texto,
            StringComparer.OrdinalIgnoreCase))
        {
            sb.Append(f.Existe ? "- está: " : "- NO está acá: ").Append(f.Texto);
            // Detail is printed only for rows that exist.
            if (f.Existe && !string.IsNullOrWhiteSpace(f.Detalle))
                sb.Append(" — ").Append(f.Detalle);
            sb.Append('\n');
        }
    }
}
