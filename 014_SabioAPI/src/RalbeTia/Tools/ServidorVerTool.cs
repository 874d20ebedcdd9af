/*
 * Implements a read-only agent tool that shows a server's configuration, either this server's or
 * that of an announced client server reached through `central_`. ExecuteAsync first passes the
 * context through `ServidoresSelrovik.Guardia`, then reads four optional arguments and picks one
 * mode. With no arguments it lists servers. Otherwise it resolves a target, checks that the target
 * is connected, and sends one request ("buscar", "seccion", "historial" or "resumen") through
 * `ServidoresSelrovik.PedirAsync`. Each mode turns the returned DTO into plain text and attaches
 * counts as metadata. Every request is given both injected services.
 */
using System.Text;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Configuration;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Selrovik mira la Configuración del servidor — los mismos datos de la pantalla /configuracion-servidor —
/// de este servidor o del de un cliente, por el canal de la central.</summary>
public sealed class ServidorVerTool(ConfiguracionServidorService local, ConfiguracionRemotaCentral central) : IAgentTool
{
    /// <summary>
    /// Lista reads its summary straight from `local_`, and every `PedirAsync` call gets `local_`
    /// and `central_` together, leaving the choice of local versus remote to that helper.
    /// </summary>
    private readonly ConfiguracionServidorService local_ = local;
    private readonly ConfiguracionRemotaCentral central_ = central;

    public const string ToolName = "servidor_ver";

    /// <summary>Cuánto del historial entra entero en una respuesta.</summary>
    private const int MaxHistorial = 60;

    /// <summary>
    /// The schema lists no required properties, so every argument may be omitted. The limits
    /// declare 40,000 result characters and 70 seconds, which a full section or a 60-entry history
    /// must fit within.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
        Mira la Configuración del servidor (la pantalla /configuracion-servidor) de este servidor o del de un cliente,
        por el canal de la central: no hace falta que ese cliente tenga a Selrovik ni clave de IA.
        Sin argumentos: la lista de servidores de clientes anunciados (nombre, código, empresas, versión del sistema,
        canal, si está en línea y si está conectado) y un renglón de este servidor.
        Con `servidor` (el código, una empresa suya, parte de su dirección, o `central` para éste): sus secciones y
        empresas. Sumale `seccion` (`@empresa:alias`, o la ruta: `Settings:Agenda`) para ver cada dato con su ruta,
        valor, tipo y para qué sirve; `buscar` para encontrar un dato por nombre, ruta o valor; o `historial: true`
        para los últimos cambios (quién, cuándo, antes y después).
        Los secretos (claves, contraseñas) vienen tapados: no se pueden leer, sólo saber si están cargados.
        Usala antes de cambiar algo con servidor_configurar: la ruta exacta de cada dato sale de acá.
        """,
        Category = ToolCategory.Read,
        RequiredCapability = "agent.servidores",
        Grupo = GruposDeTools.Servidores,
        ParametersSchema = new()
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["servidor"] = ServidoresSelrovik.Texto("Qué servidor: su código, el alias de una empresa suya, parte de su nombre o dirección, o `central` para éste. Vacío y sin más argumentos: la lista."),
                ["seccion"] = ServidoresSelrovik.Texto("La sección a ver: `@empresa:alias` (o sólo el alias) para una empresa con todo lo suyo, o la ruta de una sección (`Settings:Agenda`, `Settings:SabioIA:Agents`)."),
                ["buscar"] = ServidoresSelrovik.Texto("Texto a buscar en toda la configuración de ese servidor (al menos dos letras): etiqueta, descripción, ruta, empresa o valor."),
                ["historial"] = new JsonObject { ["type"] = "boolean", ["description"] = "true: los últimos cambios de la configuración de ese servidor." }
            }
        },
        Limits = new ToolLimits(MaxResultChars: 40_000, TimeoutSeconds: 70)
    };

    public string DescribeCall(System.Text.Json.JsonElement arguments)
    {
        // Only `servidor` shapes the progress label, so a call that passes just `seccion` or
        // `buscar` still reads "Mirando los servidores".
        var quien = ToolArguments.GetString(arguments, "servidor");
        return string.IsNullOrEmpty(quien) ? "Mirando los servidores" : $"Mirando la configuración de {quien}";
    }

    public async Task<ToolResult> ExecuteAsync(System.Text.Json.JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The access check runs before any argument is read; a non-null message from Guardia ends
        // the call as an error.
        if (ServidoresSelrovik.Guardia(context) is { } denegada) return ToolResult.Error(denegada);

        var servidor = ToolArguments.GetString(arguments, "servidor")?.Trim();
        var seccion = ToolArguments.GetString(arguments, "seccion")?.Trim();
        var buscar = ToolArguments.GetString(arguments, "buscar")?.Trim();
        // GetBool's result is compared with `true`, so a missing argument and an explicit false
        // both mean no history.
        var conHistorial = ToolArguments.GetBool(arguments, "historial") == true;

        // Sin nada pedido: los servidores de los clientes y el renglón del centro.
        if (string.IsNullOrEmpty(servidor) && string.IsNullOrEmpty(seccion) && string.IsNullOrEmpty(buscar) && !conHistorial)
            return Lista();

        // This can be reached with `servidor` empty when only `seccion`, `buscar` or `historial`
        // was given; resolving that case is left to Elegir. When no `destino` comes back,
        // `problema` becomes the error text.
        var (destino, problema) = ServidoresSelrovik.Elegir(central_, servidor);
        if (destino is null) return ToolResult.Error(problema!);

        // A known target that is not connected is rejected here, before any request is built.
        var sinConexion = ServidoresSelrovik.SinConectar(destino);
        if (sinConexion is not null) return ToolResult.Error(sinConexion);

        // Modes are exclusive and checked in order: `buscar`, then `seccion`, then `historial`,
        // then the summary. Extra arguments are ignored; for example, `buscar` plus `historial:
        // true` runs only the search.
        if (!string.IsNullOrEmpty(buscar))
            return await DatosAsync(destino, new QuataTia.DTOs.Configuration.PedidoRemotoDTO { Operacion = "buscar", Texto = buscar }, context, cancellationToken);

        // ClaveDeSeccion keeps any text that contains a colon unchanged and lowercases everything
        // else under the company prefix. So "ACME" becomes "@empresa:acme", "Settings:Agenda"
        // stays as is, and "@empresa:ACME" keeps its case.
        if (!string.IsNullOrEmpty(seccion))
            return await DatosAsync(destino, new QuataTia.DTOs.Configuration.PedidoRemotoDTO { Operacion = "seccion", Clave = ClaveDeSeccion(seccion) }, context, cancellationToken);

        if (conHistorial) return await HistorialAsync(destino, context, cancellationToken);
        return await ResumenAsync(destino, context, cancellationToken);
    }

    /// <summary>`@empresa:acme` o sólo `acme` son la misma empresa: el prefijo es lo que pinta el texto.</summary>
    private static string ClaveDeSeccion(string seccion)
        => seccion.Contains(':') ? seccion : "@empresa:" + seccion.ToLowerInvariant();

    /// <summary>La pregunta corta: de qué servidor vale mirar más (servidor_ver con `servidor`).</summary>
    private ToolResult Lista()
    {
        var texto = new StringBuilder();
        // When the local summary fails, its line is left out without any message, and the remote
        // listing still follows.
        var local = local_.Resumen();
        if (local.Success)
        {
            // Sections flagged as Playground are counted apart, so a Playground section that is
            // also marked as a company is counted only among the Playground bases.
            var empresas = local.Secciones.Count(s => s.EsEmpresa && !s.EsPlayground);
            var playground = local.Secciones.Count(s => s.EsPlayground);
            texto.AppendLine($"Este servidor (servidor: \"central\"): sistema {local.Sistema}{(string.IsNullOrWhiteSpace(local.Canal) ? string.Empty : ", canal " + local.Canal)}, configuración versión {local.Version}, {empresas} empresa(s){(playground > 0 ? $" y {playground} base(s) del Playground" : string.Empty)}.");
        }

        var remotos = central_.Listado();
        // Three outcomes are possible: this server is not the central, it is the central with
        // nothing announced, or it is the central with a list. In the first two cases the metadata
        // count is zero, provided the list is empty.
        if (!remotos.EsCentral)
            texto.AppendLine("Este servidor no es la central: no tiene servidores anunciados.");
        else if (remotos.Servidores.Count == 0)
            texto.AppendLine("Todavía no se anunció ningún servidor de cliente a esta central.");
        else
        {
            texto.AppendLine($"Servidores de clientes anunciados ({remotos.Servidores.Count}):");
            foreach (var s in remotos.Servidores) texto.AppendLine(ServidoresSelrovik.Linea(s));
            texto.AppendLine("Para ver uno: servidor_ver con `servidor` = su código o el alias de una empresa suya.");
        }

        return ToolResult.Ok(texto.ToString(), new Dictionary<string, object?> { ["servidores"] = remotos.Servidores.Count });
    }

    /// <summary>La foto de un servidor: secciones, empresas y datos que hay, con la versión y la llave-maestra.</summary>
    private async Task<ToolResult> ResumenAsync(ServidoresSelrovik.Destino destino, ToolExecutionContext context, CancellationToken ct)
    {
        // The summary needs nothing but the "resumen" operation; the target is carried by
        // `destino`.
        var (datos, error) = await ServidoresSelrovik.PedirAsync<QuataTia.DTOs.Configuration.ConfiguracionServidorDTO>(
            local_, central_, destino, new QuataTia.DTOs.Configuration.PedidoRemotoDTO { Operacion = "resumen" }, context, ct);
        // The message prefers the transport error, then the DTO's error detail; when both are null
        // the text simply ends after the colon.
        if (datos is null || !datos.Success)
            return ToolResult.Error($"No se pudo leer la configuración de {destino.Nombre}: {error ?? datos?.Error?.Detail}");

        var texto = new StringBuilder();
        texto.AppendLine($"{destino.Nombre}: sistema {datos.Sistema}{(string.IsNullOrWhiteSpace(datos.Canal) ? string.Empty : ", canal " + datos.Canal)} · " +
                         $"configuración versión {datos.Version} · {(datos.ConLlave ? "con llave maestra (los secretos se guardan cifrados)" : "sin llave maestra")}");

        // Sections are split into three disjoint groups: companies (company and not Playground),
        // Playground bases (any Playground flag), and system sections (neither flag).
        var empresas = datos.Secciones.Where(s => s.EsEmpresa && !s.EsPlayground).ToList();
        if (empresas.Count > 0)
        {
            texto.AppendLine($"Empresas ({empresas.Count}):");
            foreach (var e in empresas) texto.AppendLine($"- {e.Clave} · {e.Etiqueta} · {e.Cantidad} datos");
        }

        var bases = datos.Secciones.Where(s => s.EsPlayground).ToList();
        // Only the first 40 aliases are joined. With 45 bases the header says 45, 40 aliases are
        // printed, and "…" is appended.
        if (bases.Count > 0)
            texto.AppendLine($"Bases del Playground ({bases.Count}): {string.Join(", ", bases.Take(40).Select(b => b.Alias))}{(bases.Count > 40 ? "…" : string.Empty)} (cada una se ve con seccion: @empresa:alias).");

        var sistema = datos.Secciones.Where(s => !s.EsEmpresa && !s.EsPlayground).ToList();
        if (sistema.Count > 0)
        {
            texto.AppendLine("Secciones del servidor:");
            foreach (var s in sistema) texto.AppendLine($"- {s.Clave} · {s.Etiqueta} · {s.Cantidad} datos{(s.EsDeIa ? " · de la IA" : string.Empty)}{(string.IsNullOrWhiteSpace(s.Descripcion) ? string.Empty : " — " + s.Descripcion)}");
        }

        texto.AppendLine("Para ver los datos de una: `seccion` con su clave. Para encontrar un dato: `buscar`.");
        // The "secciones" metadata counts every section across all three groups.
        return ToolResult.Ok(texto.ToString(), new Dictionary<string, object?> { ["version"] = datos.Version, ["secciones"] = datos.Secciones.Count });
    }

    /// <summary>Una sección entera: cada dato con su ruta, su valor (los secretos tapados), su tipo y para qué sirve.</summary>
    private async Task<ToolResult> DatosAsync(ServidoresSelrovik.Destino destino, QuataTia.DTOs.Configuration.PedidoRemotoDTO pedido, ToolExecutionContext context, CancellationToken ct)
    {
        // Both `buscar` and `seccion` requests come back as the same section-detail DTO, so one
        // formatter serves both.
        var (detalle, error) = await ServidoresSelrovik.PedirAsync<QuataTia.DTOs.Configuration.ConfiguracionSeccionDetalleDTO>(local_, central_, destino, pedido, context, ct);
        if (detalle is null || !detalle.Success)
            return ToolResult.Error($"{destino.Nombre}: {error ?? detalle?.Error?.Detail ?? "no se pudo leer."} Las secciones y empresas que hay salen de servidor_ver con sólo `servidor`.");

        var texto = new StringBuilder();
        texto.AppendLine($"{detalle.Seccion.Etiqueta} ({detalle.Seccion.Clave}) en {destino.Nombre} · configuración versión {detalle.Version} · {detalle.Campos.Count} dato(s)");
        // A group header is printed each time `Grupo` changes between consecutive fields, and an
        // empty group prints none. For groups A, A, "", B the output is "[A]", two lines, one
        // line, "[B]", one line. A group that reappears later gets a second header.
        string? grupoActual = null;
        foreach (var c in detalle.Campos)
        {
            if (!string.Equals(grupoActual, c.Grupo, StringComparison.Ordinal))
            {
                grupoActual = c.Grupo;
                if (grupoActual.Length > 0) texto.AppendLine($"[{grupoActual}]");
            }
            texto.AppendLine(ServidoresSelrovik.Linea(c));
        }

        return ToolResult.Ok(texto.ToString(), new Dictionary<string, object?> { ["version"] = detalle.Version, ["datos"] = detalle.Campos.Count });
    }

    /// <summary>Los cambios de las últimas versiones guardadas: quién, cuándo, la versión, el antes y el después.</summary>
    private async Task<ToolResult> HistorialAsync(ServidoresSelrovik.Destino destino, ToolExecutionContext context, CancellationToken ct)
    {
        // The history request, like the summary, carries only its operation name.
        var (historial, error) = await ServidoresSelrovik.PedirAsync<QuataTia.DTOs.Configuration.ConfiguracionHistorialDTO>(
            local_, central_, destino, new QuataTia.DTOs.Configuration.PedidoRemotoDTO { Operacion = "historial" }, context, ct);
        if (historial is null || !historial.Success)
            return ToolResult.Error($"No se pudo leer el historial de {destino.Nombre}: {error ?? historial?.Error?.Detail}");

        // The header shows how many entries are listed out of the total. With 75 changes it reads
        // "(60 de 75)", and the first 60 in received order are printed.
        var texto = new StringBuilder($"Últimos cambios en {destino.Nombre} ({Math.Min(historial.Cambios.Count, MaxHistorial)} de {historial.Cambios.Count}):\n");
        // A null Antes prints "(no existía)" and a null Despues prints "(borrado)". Fecha goes
        // through `ServidoresSelrovik.Hora` before being formatted as dd/MM/yyyy HH:mm.
        foreach (var c in historial.Cambios.Take(MaxHistorial))
            texto.AppendLine($"- versión {c.Version} · {ServidoresSelrovik.Hora(c.Fecha):dd/MM/yyyy HH:mm} · {c.Usuario ?? "sin usuario"} ({c.Origen}) · {c.Clave}: {c.Antes ?? "(no existía)"} → {c.Despues ?? "(borrado)"}");
        // The undo hint appears only when there is at least one change.
        if (historial.Cambios.Count > 0) texto.AppendLine("Una versión entera se vuelve atrás con servidor_configurar y `deshacer`.");

        // The "cambios" metadata reports the full count, not the up to 60 entries shown.
        return ToolResult.Ok(texto.ToString(), new Dictionary<string, object?> { ["cambios"] = historial.Cambios.Count });
    }
}
