using System.Linq;
using System.Text;
using System.Text.Json;
using SabioAPI.Interfaces;
using SabioAPI.Services.Comprobantes;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.UseCases;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Consulta de comprobantes con los mismos filtros que la pantalla y el mismo
/// alcance del usuario.
/// </summary>
/// <remarks>
/// El punto de esta tool es que el agente no tenga que inventar y no tenga que cerrar
/// el asunto: devuelve el enlace que abre la misma consulta. Los totales los saca del
/// conjunto entero, no de la página, así que coinciden con los que ve el usuario y
/// pueden verificarse desde afuera.
/// </remarks>
public sealed class ConsultarComprobantesTool : IAgentTool
{
    public const string ToolName = "consultar_comprobantes";

    /// <summary>
    /// Filas del detalle que se le devuelven al agente.
    /// </summary>
    /// <remarks>
    /// El enlace es la vista completa. Los totales salen del conjunto entero y este
    /// número es independiente de eso.
    /// </remarks>
    private const int MaxFilasRender = 25;

    private readonly IConsultaComprobantesService _consulta;
    private readonly IUseCaseCatalog _casosDeUso;

    public ConsultarComprobantesTool(
        IConsultaComprobantesService consulta,
        IUseCaseCatalog casosDeUso)
    {
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Consulta comprobantes (facturas, pedidos, remitos, recibos, notas) por el mismo\r\n" +
                "camino que la pantalla Consulta de Comprobantes, y devuelve el enlace que la abre\r\n" +
                "con estos filtros ya puestos.\r\n" +
                "\r\n" +
                "Usala en lugar de `sql_readonly` para cualquier pregunta sobre comprobantes: los\r\n" +
                "totales que devuelve son los del conjunto filtrado completo (no de la página) y\r\n" +
                "coinciden exactamente con los que el usuario ve en su pantalla. Un SELECT propio\r\n" +
                "se equivoca con el signo, los anulados, los aplicados parciales y los presupuestos.\r\n" +
                "\r\n" +
                "No inventes códigos: los valores de tipo, comprobante, vendedor, sucursal, estado y\r\n" +
                "moneda salen de `lookups_comprobantes`. La cuenta corriente es el número de CTACTE.\r\n" +
                "\r\n" +
                "Devuelve hasta 25 filas de la página pedida. Si hacen falta más, no pagines: acotá\r\n" +
                "los filtros y ofrecé el enlace, que es donde el usuario ve la lista entera.\r\n" +
                "\r\n" +
                "El resultado trae un bloque `sabio-view` ya armado (la pantalla con estos filtros):\r\n" +
                "copialo tal cual donde mejor se lea, en general al cierre. El usuario la abre ahí\r\n" +
                "mismo, usable, o a pantalla completa. No armes el JSON vos ni escribas la URL en el\r\n" +
                "texto: una URL suelta en la prosa se ve rota.",
            ParametersSchema = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "object",
                ["properties"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["fecha_desde"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Fecha desde, inclusive, en formato yyyy-MM-dd." },
                    ["fecha_hasta"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Fecha hasta, inclusive, en formato yyyy-MM-dd." },
                    ["tipo_fecha"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Sobre qué fecha filtra: emision (default) | vencimiento." },
                    ["tipo"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer", ["description"] = "TIPOCOM: 1 ventas, 2 compras, 3 stock. Omitir para todos." },
                    ["compro"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Código de comprobante de 3 letras (FAC, NCV, PED). Para varios a la vez, separalos con coma o punto y coma: \"DVC,DVN\" cuenta los dos juntos en una sola consulta. De lookups_comprobantes." },
                    ["grupo"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "todos (default) | contables | no_contables." },
                    ["cuenta"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer", ["description"] = "Cuenta corriente (CTACTE) del cliente o proveedor." },
                    ["vendedor"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer", ["description"] = "Número de vendedor. De lookups_comprobantes." },
                    ["sucursal"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer", ["description"] = "Número de sucursal. De lookups_comprobantes." },
                    ["moneda"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer", ["description"] = "Número de moneda. De lookups_comprobantes." },
                    ["estado"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer", ["description"] = "Estado no contable (NUMEST). De lookups_comprobantes." },
                    ["saldos"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "todos (default) | con_saldo | sin_saldo | solo_anulados | no_anulados." },
                    ["aplicaciones"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "todos (default) | no_aplicados | aplicados | parcial." },
                    ["registracion"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "todos (default) | reales | presupuestos." },
                    ["cae"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "todos (default) | con_cae | sin_cae." },
                    ["numero"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Número del comprobante, o el pedazo que el usuario nombre. Busca por coincidencia dentro de NROCOM, así que \"4140\" encuentra A-0007-00014140. **Para buscar UN comprobante puntual usá esto, no `texto`.**" },
                    ["articulo"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Código de artículo presente en el detalle." },
                    ["texto"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Texto libre sobre el nombre de la cuenta. NO sirve para buscar por número de comprobante ni combinando cliente y número (\"OBDEMEX 4140\" no encuentra nada): para el número usá `numero`, y para el cliente `cuenta`. Tampoco busca vendedor: para eso, `vendedor` con el número que da lookups_comprobantes." },
                    ["pagina"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer", ["description"] = "Página base 1. Default 1. No pagines para sumar: usá los totales." },
                },
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.comprobantes",
            Grupo = GruposDeTools.Comprobantes,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(14000, 40),
        };

        _consulta = consulta;
        _casosDeUso = casosDeUso;
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// The progress text is the same for every call and does not read the arguments.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Consultando comprobantes";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The first invalid value ends parsing with a message the agent can act on, and the
        // service is never called with partial filters.
        var (filtros, error) = ArmarFiltros(arguments);
        if (error != null)
        {
            return ToolResult.Error(error);
        }

        var r = await _consulta
            .ConsultarAsync(filtros, context.Principal.AliasDatos)
            .ConfigureAwait(false);

        // El error llega a la conversación igual: "eligió una moneda que no existe"
        // es material para que el agente se corrija, no un fallo suyo.
        if (!r.Success)
        {
            return ToolResult.Error(
                r.Error?.Detail ?? r.Error?.ErrorTitle ?? "No se pudo consultar comprobantes.");
        }

        // The screen is resolved only after the query succeeds, and it uses the same TipoCom the
        // query used. That way the link opens a screen of the matching type.
        var pantalla = await ResolverPantallaAsync(context, filtros.TipoCom, cancellationToken)
            .ConfigureAwait(false);

        // The link is built from the same filters object sent to the service, so the screen
        // reproduces the totals reported here.
        var link = ComprobantesAgente.ArmarLink(pantalla?.Codigo, filtros);

        // The metadata carries the full-set totals and the chosen screen code. The screen code is
        // null when the user has no suitable screen.
        return ToolResult.Ok(Render(r, link, pantalla), new Dictionary<string, object>
        {
            ["filas"] = r.TotalCount,
            ["monto_total"] = r.Totales.MontoTotal,
            ["saldo_total"] = r.Totales.SaldoTotal,
            ["usecase"] = pantalla?.Codigo,
        });
    }

    /// <summary>
    /// Arma los filtros del contrato del agente.
    /// </summary>
    /// <remarks>
    /// PageSize lo pone el código, no el agente: el agente nunca pagina para sumar,
    /// y los totales son del conjunto entero.
    /// </remarks>
    private static (ConsultaComprobantesFiltrosDTO Filtros, string? Error) ArmarFiltros(JsonElement a)
    {
        var filtros = new ConsultaComprobantesFiltrosDTO
        {
            Pagina = Math.Max(1, ToolArguments.GetInt(a, "pagina") ?? 1),
            PageSize = 50,
        };

        var desde = ToolArguments.GetString(a, "fecha_desde");
        if (!string.IsNullOrWhiteSpace(desde))
        {
            // Only the date part of the parsed value is kept, so a time in the input does not
            // shrink the inclusive day range.
            if (!DateTime.TryParse(desde, out var f))
                return (null!, "`fecha_desde` tiene que ser yyyy-MM-dd.");
            filtros.FechaDesde = f.Date;
        }

        var hasta = ToolArguments.GetString(a, "fecha_hasta");
        if (!string.IsNullOrWhiteSpace(hasta))
        {
            if (!DateTime.TryParse(hasta, out var f))
                return (null!, "`fecha_hasta` tiene que ser yyyy-MM-dd.");
            filtros.FechaHasta = f.Date;
        }

        var tipoFecha = ToolArguments.GetString(a, "tipo_fecha");
        if (!string.IsNullOrWhiteSpace(tipoFecha))
        {
            var n = ComprobantesAgente.LeerTipoFecha(tipoFecha);
            if (n == null) return (null!, "`tipo_fecha` acepta: emision | vencimiento.");
            filtros.TipoFecha = n.Value;
        }

        var tipo = ToolArguments.GetInt(a, "tipo");
        // Zero, negative or missing means no type filter, which is the "omit for all" in the
        // schema. The same rule applies to cuenta, vendedor, sucursal, moneda and estado below.
        if (tipo is > 0)
        {
            filtros.TipoCom = (short)tipo.Value;
        }

        // Uno va a `Compro`; varios (separados por coma o punto y coma) van juntos
        // a `Compros`, para contarlos en una sola consulta.
        var compro = ToolArguments.GetString(a, "compro");
        if (!string.IsNullOrWhiteSpace(compro))
        {
            // Splits on comma or semicolon, trims and drops empty entries, uppercases, and removes
            // duplicates. For example, "dvc; DVN,dvc" becomes DVC and DVN, sent as "DVC;DVN".
            // Input made only of separators leaves zero codes, and then neither Compro nor Compros
            // is set.
            var codigos = compro.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(c => c.ToUpperInvariant())
                .Distinct()
                .ToList();

            // A single code goes to Compro and several go to Compros, never both from the same
            // argument.
            if (codigos.Count == 1)
            {
                filtros.Compro = codigos[0];
            }
            else if (codigos.Count > 1)
            {
                filtros.Compros = string.Join(';', codigos);
            }
        }

        var grupo = ToolArguments.GetString(a, "grupo");
        if (!string.IsNullOrWhiteSpace(grupo))
        {
            var n = ComprobantesAgente.LeerTablas(grupo);
            if (n == null)
                return (null!, "`grupo` acepta: todos | contables | no_contables.");
            filtros.TablaGrupo = n.Value;
        }

        var saldos = ToolArguments.GetString(a, "saldos");
        if (!string.IsNullOrWhiteSpace(saldos))
        {
            var n = ComprobantesAgente.LeerSaldos(saldos);
            if (n == null)
                return (null!, "`saldos` acepta: " + ComprobantesAgente.ValoresSaldos + ".");
            filtros.Saldos = n.Value;
        }

        var aplicaciones = ToolArguments.GetString(a, "aplicaciones");
        if (!string.IsNullOrWhiteSpace(aplicaciones))
        {
            var n = ComprobantesAgente.LeerAplicaciones(aplicaciones);
            if (n == null)
                return (null!, "`aplicaciones` acepta: " + ComprobantesAgente.ValoresAplicaciones + ".");
            filtros.Aplicaciones = n.Value;
        }

        var registracion = ToolArguments.GetString(a, "registracion");
        if (!string.IsNullOrWhiteSpace(registracion))
        {
            var n = ComprobantesAgente.LeerRegistracion(registracion);
            if (n == null)
                return (null!, "`registracion` acepta: " + ComprobantesAgente.ValoresRegistracion + ".");
            filtros.Registracion = n.Value;
        }

        var cae = ToolArguments.GetString(a, "cae");
        if (!string.IsNullOrWhiteSpace(cae))
        {
            var n = ComprobantesAgente.LeerCae(cae);
            if (n == null)
                return (null!, "`cae` acepta: todos | con_cae | sin_cae.");
            filtros.FiltroCae = n.Value;
        }

        var cuenta = ToolArguments.GetInt(a, "cuenta");
        if (cuenta is > 0)
        {
            filtros.Cuenta = (int)cuenta;
        }

        var vendedor = ToolArguments.GetInt(a, "vendedor");
        if (vendedor is > 0)
        {
            filtros.Vendedor = (short)vendedor.Value;
        }

        var sucursal = ToolArguments.GetInt(a, "sucursal");
        if (sucursal is > 0)
        {
            filtros.Sucursal = (short)sucursal.Value;
        }

        var moneda = ToolArguments.GetInt(a, "moneda");
        if (moneda is > 0)
        {
            filtros.Moneda = (short)moneda.Value;
        }

        var estado = ToolArguments.GetInt(a, "estado");
        if (estado is > 0)
        {
            filtros.Estado = (short)estado.Value;
        }

        var numero = ToolArguments.GetString(a, "numero");
        if (!string.IsNullOrWhiteSpace(numero))
        {
            // El `NROCOM` se busca por coincidencia, pero mostrado va armado a ancho fijo
            // (`PTOVENTA` 4 + número 8): el servicio recibe el mismo valor que la vista.
            filtros.Numero = NumeroParaLaVista(numero);
        }

        var articulo = ToolArguments.GetString(a, "articulo");
        if (!string.IsNullOrWhiteSpace(articulo))
        {
            filtros.Articulo = articulo.Trim();
        }

        var texto = ToolArguments.GetString(a, "texto");
        if (!string.IsNullOrWhiteSpace(texto))
        {
            filtros.SearchText = texto.Trim();
        }

        return (filtros, null);
    }

    /// <summary>
    /// Elige la consulta de comprobantes que el usuario tiene.
    /// </summary>
    /// <remarks>
    /// Si su tipo es uno de los tres, prefiere la pantalla de ese tipo —`CONSCOMVEN`,
    /// `CONSCOMCOM`, `CONSCOMSTK`—; si no la tiene, la consulta genérica.
    /// </remarks>
    private async Task<UseCaseEntry?> ResolverPantallaAsync(
        ToolExecutionContext context, short? tipoCom, CancellationToken cancellationToken)
    {
        var otorgados = await _casosDeUso
            .ListGrantedAsync(context.Principal, null, cancellationToken)
            .ConfigureAwait(false);

        // Only granted entries that are screens and pass EsPantallaDeConsulta are candidates. With
        // none, no link is offered at all.
        var consultas = otorgados
            .Where(u => u.EsPantalla && ComprobantesAgente.EsPantallaDeConsulta(u.Formul))
            .ToList();

        if (consultas.Count == 0)
        {
            return null;
        }

        // Follows the TIPOCOM values in the schema: 1 sales, 2 purchases, 3 stock. Any other
        // value, or no type, skips the dedicated screen.
        var preferido = tipoCom switch
        {
            1 => "CONSCOMVEN",
            2 => "CONSCOMCOM",
            3 => "CONSCOMSTK",
            _ => null,
        };

        if (preferido != null)
        {
            // The code comparison ignores case.
            var dedicada = consultas.FirstOrDefault(u =>
                string.Equals(u.Codigo, preferido, StringComparison.OrdinalIgnoreCase));
            if (dedicada != null)
            {
                return dedicada;
            }
        }

        // La que muestra todo sin filtrar por tipo.
        var generica = consultas.FirstOrDefault(u => ComprobantesAgente.EsConsultaGenerica(u.Codigo));
        // The generic query is the fallback for every type, and also when the user lacks the
        // dedicated screen for a type.
        if (generica != null)
        {
            return generica;
        }

        // Ninguna lo muestra completo. No se abre una consulta acotada a otro tipo.
        return null;
    }

    private static string Render(ConsultaComprobantesResponseDTO r, string? link, UseCaseEntry? pantalla)
    {
        var sb = new StringBuilder();

        sb.Append("## Comprobantes\n\n");

        // Los totales son del conjunto filtrado entero, no de la página.
        sb.Append("Totales del conjunto filtrado completo (no de esta página):\n");
        sb.Append("- Comprobantes: ").Append(r.Totales.Cantidad).Append('\n');
        sb.Append("- Monto total: ").Append(ComprobantesAgente.Monto(r.Totales.MontoTotal)).Append('\n');
        sb.Append("- Saldo total: ").Append(ComprobantesAgente.Monto(r.Totales.SaldoTotal)).Append('\n');
        // The result and profitability line is written only when Resultado is nonzero.
        if (r.Totales.Resultado != 0m)
        {
            sb.Append("- Resultado: ").Append(ComprobantesAgente.Monto(r.Totales.Resultado))
              .Append(" · rentabilidad ").Append(ComprobantesAgente.Monto(r.Totales.Rentabilidad))
              .Append(" %\n");
        }

        // TotalCount and TotalPaginas describe the whole filtered set. Items holds only the
        // requested page.
        sb.Append("\nFilas: ").Append(r.TotalCount)
          .Append(" · página ").Append(r.Pagina).Append(" de ").Append(r.TotalPaginas)
          .Append('\n');

        sb.Append('\n');

        // An empty page returns instructions to widen the search in the same turn, so the agent
        // does not answer that the document does not exist.
        if (r.Items.Count == 0)
        {
            // No es un "no hay": es "no lo encontré con ESTOS filtros". Le anticipamos
            // lo que tiene que probar: sin filtro de cuenta ni de fecha, porque la cuenta
            // pudo estar mal informada.
            sb.Append("Sin comprobantes con esos filtros. NO concluyas que no existe todavía: ampliá en esta misma vuelta ");
            sb.Append("(sin el comprobante puntual, con el mes o el año entero, sin la cuenta y con el número si lo dijo, y ");
            sb.Append("el otro tipo: un remito puede ser no contable o de stock). Si sigue sin aparecer, decí qué filtros ");
            sb.Append("probaste y pedile el número o la fecha.\n");
        }
        else
        {
            foreach (var item in r.Items.Take(MaxFilasRender))
            {
                ComprobantesAgente.EscribirFila(sb, item);
            }

            // For example, 50 rows on the page give 25 listed rows and "… 25 más en esta página".
            if (r.Items.Count > MaxFilasRender)
            {
                sb.Append("- … ").Append(r.Items.Count - MaxFilasRender).Append(" más en esta página\n");
            }
        }

        // Without a link, the text tells the agent to give the figure without pointing to any
        // screen.
        if (link != null)
        {
            sb.Append("\n### Enlace (informativo — NO lo escribas en tu respuesta)\n");
            sb.Append(link).Append('\n');

            // El MISMO link viaja en el bloque visual: una sola fuente, y la vista previa
            // es exactamente la pantalla que abre. El agente lo copia en vez de armar el
            // JSON y escribir la URL en la prosa.
            //
            // La consulta sale del link y no de `filtros`: así no hay dos codificadores
            // que puedan divergir.
            var consulta = link.Contains('?') ? link[(link.IndexOf('?') + 1)..] : null;

            // The visual block reuses the query string cut from the link, so the preview and the
            // opened screen use the same encoding. When BloqueVisual returns null, only the
            // informative link is written.
            var bloque = ComprobantesAgente.BloqueVisual(
                pantalla!.Codigo, pantalla.Label, [pantalla.Label], consulta);

            if (bloque != null)
            {
                sb.Append("\n### Bloque visual — esto SÍ va en tu respuesta, al final\n");
                sb.Append("Copialo tal cual, sin editarlo. Es el enlace y la vista previa a la vez: ");
                sb.Append("el usuario ve la pantalla ya filtrada y la abre de un clic.\n\n");
                sb.Append(bloque).Append('\n');
            }
        }
        else
        {
            // This text explains that the missing link comes from the user's screen permissions,
            // so the agent does not invent a URL.
            sb.Append("\n### Sin enlace\n");
            sb.Append("Este usuario no tiene una consulta de comprobantes que muestre esto: o no ");
            sb.Append("tiene ninguna, o las que tiene están recortadas a un tipo puntual (una ");
            sb.Append("consulta de garantías no muestra devoluciones, por ejemplo). **No inventes ");
            sb.Append("un enlace ni lo mandes a una pantalla parecida:** un total que la pantalla ");
            sb.Append("no reproduce parece un error tuyo. Dale la cifra y decile que no tiene una ");
            sb.Append("pantalla habilitada para verla.\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// El número exacto que pide el usuario, usable como filtro del enlace.
    /// </summary>
    private static string NumeroParaLaVista(string numero)
    {
        var partes = NumeroComprobante.Partes(numero);
        // When NumeroComprobante.Partes cannot split the input, the text goes through
        // NormalizarNumero instead, so free fragments like "4140" still reach the filter.
        if (partes == null)
        {
            return ComprobantesAgente.NormalizarNumero(numero);
        }

        var (sucursal, numeroComprobante) = partes.Value;

        // Rebuilds the number at the fixed width the screen shows. For example, branch 7 and
        // number 14140 give "0007-00014140". Without a branch part it becomes "-00014140", which
        // still matches as a fragment of NROCOM.
        return sucursal is > 0
            ? $"{sucursal.Value:0000}-{numeroComprobante:00000000}"
            : $"-{numeroComprobante:00000000}";
    }
}
