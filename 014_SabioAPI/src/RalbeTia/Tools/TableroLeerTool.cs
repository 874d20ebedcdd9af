/*
 * Implements the agent tool that reads dashboards ("tableros") and renders them as Markdown text
 * for the agent. The constructor stores its services and builds the tool descriptor once.
 * ExecuteAsync first lets TablerosSelrovik.SinFuncion veto the call, then resolves the caller with
 * TablerosSelrovik.Quien. From there it takes one of three paths: with no `codigo` it lists
 * tableros; with a `codigo` and design rights it dumps the serialized definition; otherwise it
 * describes the published view page by page. Each path returns a ToolResult whose text starts with
 * the same "## Tableros" heading, and most also attach small metadata.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Tableros;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// TABLERO-17, lo que el agente necesita para armar o cambiar un tablero con criterio: lo que hay
    /// (`tablero_leer`), los datos que le llegan a un visual (`tablero_datos`) y escribirlo en JSON
    /// (`tablero_editar`).
    /// </summary>
    public sealed class TableroLeerTool : IAgentTool
    {
        public const string ToolName = "tablero_leer";

        /// <summary>
        /// The descriptor text and schema are what the agent sees; the only parameter, `codigo`, is
        /// optional, and an empty value selects the list.
        /// </summary>
        public TableroLeerTool(ITablerosService tableros, IHttpContextAccessor http, ISistemaConfigService sistema, Microsoft.Extensions.Configuration.IConfiguration configuracion)
        {
            _tableros = tableros;
            _http = http;
            _sistema = sistema;
            _configuracion = configuracion;
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description = "Sin `codigo`: los tableros que el usuario puede ver (con el oficio de tableros, todos: borradores y archivados).\r\n"
                              + "Con `codigo` (TABLERO-07): sus páginas, campos (columnas con su rol), medidas y visuales con sus ids, y de\r\n"
                              + "cuándo son los datos. Con el oficio de tableros trae el JSON entero del borrador (o de lo publicado si no hay\r\n"
                              + "borrador), consultas incluidas: es lo que cambia `tablero_editar`. Para los números, `tablero_datos`.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "TABLERO-nn. Vacío = la lista." },
                    },
                },
                Category = ToolCategory.ReadOnly,
                Grupo = GruposDeTools.Tableros,
                Limits = new ToolLimits(40_000, 30),
            };
        }

        public ToolDescriptor Descriptor { get; }

        /// <summary>
        /// A missing, null or empty `codigo` gives the list label. Otherwise the raw value is
        /// echoed untrimmed, so "  TABLERO-07 " appears with its spaces.
        /// </summary>
        public string DescribeCall(JsonElement arguments)
        {
            var codigo = ToolArguments.GetString(arguments, "codigo");
            if (string.IsNullOrEmpty(codigo))
                return "Buscando los tableros";
            return "Leyendo el tablero " + codigo;
        }

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // A non-null result from SinFuncion is returned unchanged, before any service call or
            // argument parsing.
            var negada = TablerosSelrovik.SinFuncion(_configuracion, context);
            if (negada is not null) return negada;

            var quien = TablerosSelrovik.Quien(context, _http, _sistema);
            // Trimming makes a whitespace-only `codigo` empty, so it takes the list branch. The
            // `?.` keeps a missing argument as null rather than throwing.
            var codigo = ToolArguments.GetString(arguments, "codigo")?.Trim();
            var sb = new StringBuilder("## Tableros\n\n");

            if (string.IsNullOrEmpty(codigo))
            {
                // Designers read from ListaDisenoAsync and everyone else from VisiblesAsync; both
                // results expose `.Tableros`, so the loop below handles either.
                var lista = quien.PuedeDisenar
                    ? (await _tableros.ListaDisenoAsync(quien, cancellationToken)).Tableros
                    : (await _tableros.VisiblesAsync(quien, cancellationToken)).Tableros;
                // An empty list is still a success. The message depends on design rights, and no
                // metadata is attached.
                if (lista.Count == 0)
                    return ToolResult.Ok(sb.Append(quien.PuedeDisenar ? "La empresa no tiene tableros todavía. Se arman con `tablero_editar` (cargá antes la skill `tableros`)." : "No hay tableros que este usuario pueda ver.").ToString());
                foreach (var t in lista)
                {
                    // Each entry is one line, and the optional parts appear only when they apply.
                    // The status part is chosen in order: archived first, then never published,
                    // then pending draft changes. An archived tablero that also has a draft shows
                    // only " · archivado".
                    sb.Append("- ").Append(t.Codigo).Append(" · **").Append(t.Nombre).Append("** · ")
                        .Append(t.Paginas).Append(t.Paginas == 1 ? " página, " : " páginas, ").Append(t.Visuales).Append(" visuales")
                        .Append(t.Inicio ? " · en el inicio" : string.Empty).Append(t.Menu ? string.Empty : " · fuera del menú")
                        .Append(t.Archivado ? " · archivado" : !t.Publicado ? " · borrador sin publicar" : t.TieneBorrador ? " · con cambios sin publicar" : string.Empty)
                        .Append(string.IsNullOrWhiteSpace(t.Descripcion) ? string.Empty : " — " + t.Descripcion)
                        .Append('\n');
                }
                // The metadata carries the count, e.g. three listed tableros give `tableros` = 3.
                return ToolResult.Ok(sb.ToString(), new() { ["tableros"] = lista.Count });
            }

            if (quien.PuedeDisenar)
            {
                // The design path reads the draft when one exists, and the serialized definition
                // below is the same JSON shape that `tablero_editar` changes.
                var diseno = await _tableros.DisenoAsync(quien, codigo, cancellationToken);
                if (!diseno.Success || diseno.Tablero is null)
                    return ToolResult.Error(diseno.Error?.Detail ?? $"No hay un tablero {codigo}.");
                // EsBorrador with Publicado means pending changes. EsBorrador without Publicado
                // means a draft that was never published. Anything else is the published
                // definition.
                sb.Append(diseno.EsBorrador ? (diseno.Publicado ? "Borrador con cambios sin publicar" : "Borrador, nunca publicado") : "Publicado, sin cambios pendientes")
                    .Append(". Definición (JSON):\n```json\n")
                    .Append(JsonSerializer.Serialize(diseno.Tablero, TableroAlmacen.Json))
                    .Append("\n```\n");
                // Per-page states are printed after the JSON block, one line per (page, state)
                // pair.
                foreach (var (pagina, estado) in diseno.Estados)
                    sb.Append("Página ").Append(pagina).Append(": ").Append(TablerosSelrovik.Estado(estado)).Append('\n');
                TablerosSelrovik.Avisos(sb, diseno.Avisos);
                // The version is returned as metadata alongside the code.
                return ToolResult.Ok(sb.ToString(), new() { ["codigo"] = codigo, ["version"] = diseno.Tablero.Version });
            }

            // Without design rights only the published view is read, and the fallback error
            // message says so.
            var vista = await _tableros.VistaAsync(quien, codigo, cancellationToken);
            if (!vista.Success || vista.Tablero is null)
                return ToolResult.Error(vista.Error?.Detail ?? $"No hay un tablero {codigo} publicado.");
            var tablero = vista.Tablero;
            sb.Append("**").Append(tablero.Nombre).Append("**").Append(string.IsNullOrWhiteSpace(tablero.Descripcion) ? string.Empty : " — " + tablero.Descripcion).Append('\n');
            foreach (var pagina in tablero.Paginas)
            {
                sb.Append("\n### Página ").Append(pagina.Id).Append(" · ").Append(pagina.Nombre).Append('\n');
                // A page with no entry in Estados simply gets no status line.
                if (vista.Estados.TryGetValue(pagina.Id, out var estado)) sb.Append(TablerosSelrovik.Estado(estado)).Append('\n');
                // Hidden fields are left out. Each shown field prints as name plus role, with its
                // label in «» only when one is set, e.g. "fecha (Eje, «Mes»)".
                if (pagina.Campos.Count > 0)
                    sb.Append("Campos: ").Append(string.Join(", ", pagina.Campos.Where(c => !c.Oculto).Select(c => $"{c.Nombre} ({c.Rol}{(string.IsNullOrWhiteSpace(c.Etiqueta) ? string.Empty : ", «" + c.Etiqueta + "»") })"))).Append('\n');
                if (pagina.Medidas.Count > 0)
                    sb.Append("Medidas: ").Append(string.Join(", ", pagina.Medidas.Select(m => $"{m.Id} «{m.Nombre}» = {m.Formula}"))).Append('\n');
                foreach (var visual in pagina.Visuales)
                {
                    // Each visual is printed with its id and type name. Title, axis, series,
                    // values and field are appended only when present, so a bare visual prints
                    // just "- id · type".
                    sb.Append("- ").Append(visual.Id).Append(" · ").Append(TableroVisualTipos.Nombre(visual.Tipo))
                        .Append(string.IsNullOrWhiteSpace(visual.Titulo) ? string.Empty : " «" + visual.Titulo + "»")
                        .Append(visual.Eje is null ? string.Empty : " · eje " + visual.Eje)
                        .Append(visual.Serie is null ? string.Empty : " · serie " + visual.Serie)
                        .Append(visual.Valores.Count == 0 ? string.Empty : " · valores " + string.Join(", ", visual.Valores))
                        .Append(visual.Campo is null ? string.Empty : " · campo " + visual.Campo)
                        .Append('\n');
                }
            }
            return ToolResult.Ok(sb.ToString(), new() { ["codigo"] = codigo });
        }

        /// <summary>
        /// These are assigned in the constructor. The `null!` initializer only silences nullable
        /// warnings.
        /// </summary>
        private ITablerosService _tableros = null!;
        private IHttpContextAccessor _http = null!;
        private ISistemaConfigService _sistema = null!;
        private Microsoft.Extensions.Configuration.IConfiguration _configuracion = null!;
    }
}
