using System.Text;
using System.Text.Json;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Los maestros que pide el alta, en una sola lectura: los TIPOS de cuenta con cuál se
/// comporta como deudor acá, las condiciones de IVA, zonas, categorías, monedas, vendedores,
/// las localidades que la empresa realmente usa y las plantillas de permisos del portal.
///
/// Son distintos empresa por empresa — hay bases con varios tipos deudores y la diferencia
/// entre «cliente» y «prestador» es de ESTA empresa. Acertar por costumbre es lo que tiene
/// que dar error.
/// </summary>
public sealed class CatalogoCuentasTool : IAgentTool
{
    public const string ToolName = "catalogo_cuentas";

    private readonly IMaestrosIAService _maestros;

    public CatalogoCuentasTool(IMaestrosIAService maestros)
    {
        _maestros = maestros;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Para un alta, o si no está claro qué tipo factura en esta base: llamala en la misma\r\n" +
            "vuelta que la búsqueda. Para cambiar una cuenta que ya existe no hace falta: su ficha\r\n" +
            "ya dice el tipo y si es deudor. Devuelve los tipos de cuenta de\r\n" +
            "ESTA base con cuál se comporta como deudor (o sea, cuál factura y entra al portal), más\r\n" +
            "las condiciones de IVA, Ingresos Brutos y Ganancias, zonas, categorías, monedas,\r\n" +
            "actividades, vendedores, las localidades que la empresa realmente usa y las plantillas\r\n" +
            "de permisos del portal.\r\n\r\n" +
            "Los tipos NO son iguales en todas las bases: hay empresas con varios tipos deudores.\r\n" +
            "Nunca asumas que \"cliente\" es el tipo 1.\r\n\r\n" +
            "No la uses para buscar una cuenta concreta: para eso está radiografia_cuenta.",
        ParametersSchema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = new System.Text.Json.Nodes.JsonObject(),
        },
        Category = ToolCategory.Datos,
        RequiredCapability = "agent.cuentas",
        // Desde la ficha hay que resolver la base de la empresa de esa ficha igual que en el
        // resto de las tools que pegan en una base de datos.
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 60),
    };

    public string DescribeCall(JsonElement arguments) => "Leyendo los maestros de cuentas de la base";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Reads the master data of the alias in the principal's data context, so the list always
        // reflects the company resolved for this call and never a shared default.
        var maestros = await _maestros.ObtenerAsync(
            context.Principal.AliasDatos, context.Principal.EsRoot, cancellationToken).ConfigureAwait(false);

        var sb = new StringBuilder();
        sb.Append("## Maestros de cuentas en ").Append(context.Principal.AliasDatos).Append("\n\n");

        // Account types are written first and always in full, with no 30-item cap, because the
        // deudor mark is what the model needs to decide which type bills here.
        sb.Append("Tipos de cuenta (el que manda para saber si factura es «deudor»):\n");
        foreach (var t in maestros.Tipos)
        {
            // An empty string is appended for non-debtor types so every line keeps the same shape
            // and only debtor types carry the marker.
            sb.Append("- ").Append(t.Numero).Append(" — ").Append(t.Nombre)
              .Append(t.EsDeudor ? " · DEUDOR" : "")
              .Append(" · ").Append(t.Cuantas).Append(" cuenta(s)\n");
        }

        Listar(sb, "Condiciones de IVA", maestros.RegimenesIva);
        Listar(sb, "Vendedores habilitados", maestros.Vendedores);
        Listar(sb, "Zonas", maestros.Zonas);
        Listar(sb, "Categorías", maestros.Categorias);
        Listar(sb, "Monedas", maestros.Monedas);
        Listar(sb, "Plantillas de permisos del portal", maestros.PlantillasWeb);

        // Localities show only the frequent subset; the total is printed beside it so a missing
        // town reads as "not frequent" rather than "does not exist".
        if (maestros.LocalidadesFrecuentes.Count > 0)
        {
            sb.Append("\nLocalidades más usadas (de ").Append(maestros.LocalidadesTotal).Append(" en total):\n");
            foreach (var loc in maestros.LocalidadesFrecuentes)
                sb.Append("- ").Append(loc.Numero).Append(" — ").Append(loc.Nombre).Append('\n');
        }

        // Warnings from the service are shown only when there are any, keeping the output short
        // for clean catalogs.
        if (maestros.Avisos.Count > 0)
        {
            sb.Append("\nOjo:\n");
            foreach (var a in maestros.Avisos)
                sb.Append("- ").Append(a).Append('\n');
        }

        // The metadata counts debtor types separately, since a base may have several or none.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object>
        {
            ["tipos"] = maestros.Tipos.Count,
            ["deudores"] = maestros.Tipos.Count(t => t.EsDeudor),
            ["vendedores"] = maestros.Vendedores.Count,
        });
    }

    /// <summary>
    /// Each list is capped at 30 items to stay within the 12000-character output limit; for example
    /// 42 vendors print 30 lines plus "… y 12 más". Empty lists print nothing, not even the
    /// heading.
    /// </summary>
    private static void Listar(System.Text.StringBuilder sb, string titulo,
        System.Collections.Generic.List<QuataTia.DTOs.RalbeTia.MaestroOpcionDTO> opciones)
    {
        if (opciones.Count == 0) return;
        sb.Append('\n').Append(titulo).Append(":\n");
        foreach (var o in opciones.Take(30))
            sb.Append("- ").Append(o.Numero).Append(" — ").Append(o.Nombre).Append('\n');
        if (opciones.Count > 30)
            sb.Append("- … y ").Append(opciones.Count - 30).Append(" más\n");
    }
}
