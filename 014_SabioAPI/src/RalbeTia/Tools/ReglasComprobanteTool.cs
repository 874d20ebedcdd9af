/*
 * Answers the model's question of which voucher rules apply to a destination code and which of a
 * supplier's source vouchers still have a pending balance. ExecuteAsync checks the account, asks
 * ICargaFacturaIAService under the principal's Alias, then formats the DTO as text through Render.
 * The reply also carries the rule, balance and source counts as metadata.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lee las reglas declaradas (REGLACOMPR) para un destino y, si hay saldo,
/// los orígenes de ese proveedor con saldo pendiente.
/// </summary>
public sealed class ReglasComprobanteTool(
	ICargaFacturaIAService carga) : IAgentTool
{
	public const string ToolName = "reglas_comprobante_disponibles";

	public ToolDescriptor Descriptor { get; } = new()
	{
		Name = ToolName,
		Description = """
			Lista las reglas de comprobante declaradas (REGLACOMPR) para un destino y, si hay,
			los orígenes de ese proveedor con saldo pendiente (órdenes de compra, remitos).

			Si origenes viene vacío, no menciones el tema: una regla configurada no significa
			que el cliente la use. Si hay saldo, es un hallazgo: mostralo y, si el match es
			claro, pasá el NUMINT a `imputar_comprobante` como origen_numero.
			""",
		ParametersSchema = new JsonObject
		{
			["type"] = "object",
			["properties"] = new JsonObject
			{
				["compro_destino"] = new JsonObject
				{
					["type"] = "string",
					["description"] = "Código del comprobante destino, normalmente COM, NCP o NDP."
				},
				["cuenta"] = new JsonObject
				{
					["type"] = "integer",
					["description"] = "Número de cuenta del proveedor (CUENTAS.NUMINT)."
				}
			},
			["required"] = new JsonArray("compro_destino", "cuenta")
		},
		Category = ToolCategory.Business,
		RequiredCapability = "agent.carga.facturas",
		RequiereAlcanceEmpresa = true,
		Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 30)
	};

	/// <summary>
	/// Uses es-AR number formats, with a comma for decimals and a dot for thousands: 1234.5 in "N2"
	/// prints as "1.234,50".
	/// </summary>
	private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

	public string DescribeCall(JsonElement arguments) => "Buscando comprobantes pendientes para aplicar";

	public async Task<ToolResult> ExecuteAsync(
		JsonElement arguments,
		ToolExecutionContext context,
		CancellationToken cancellationToken)
	{
		// A missing code falls back to "COM". A supplied code is passed on untrimmed and
		// unchecked.
		var compro = ToolArguments.GetString(arguments, "compro_destino") ?? "COM";
		var cuenta = ToolArguments.GetInt(arguments, "cuenta") ?? 0;
		// A missing account reads as 0, so it and any negative number are rejected before the
		// service is called.
		if (cuenta <= 0)
		{
			return ToolResult.Error("Pasá la cuenta del proveedor (la que devolvió leer_comprobante).");
		}

		var dto = await carga
			.ConsultarReglasAsync(context.Principal.Alias, compro, cuenta, cancellationToken)
			.ConfigureAwait(false);

		return ToolResult.Ok(
			Render(dto),
			new Dictionary<string, object?>
			{
				["reglas"] = dto.ReglasDeclaradas.Count,
				["haySaldo"] = dto.HaySaldo,
				["origenes"] = dto.Origenes.Count
			});
	}

	/// <summary>
	/// The output has three endings: no declared rules, rules with no balance, or rules with one
	/// block per source listing its rows. The first two also tell the model to stay silent on the
	/// topic.
	/// </summary>
	private static string Render(CargaFacturaReglasDTO dto)
	{
		var b = new StringBuilder();
		b.Append("## Reglas para ").Append(dto.ComproDestino).Append("\n\n");

		if (dto.ReglasDeclaradas.Count == 0)
		{
			b.Append("No hay reglas declaradas para este destino. No menciones el tema.\n");
			return b.ToString();
		}

		b.Append("Declaradas: ").Append(string.Join(", ", dto.ReglasDeclaradas)).Append('\n');

		if (!dto.HaySaldo)
		{
			b.Append("Orígenes con saldo: ninguno. No menciones el tema: la regla está escrita y no se usa.\n");
			return b.ToString();
		}

		b.Append("Hay ").Append(dto.Origenes.Count).Append(" origen(es) con saldo. ");
		b.Append("imputar_comprobante los concilia solo; pasá origen_numero sólo para forzar uno que coincide claramente.\n\n");

		foreach (var o in dto.Origenes)
		{
			// A source without a date prints "?" in its place.
			b.Append("- [origen_numero ").Append(o.Numero).Append("] ")
				.Append(o.Compro).Append(' ').Append(o.Nrocom)
				.Append(" del ").Append(o.Fecha?.ToString("dd/MM/yyyy") ?? "?");
			// The root purchase order is shown only when non-empty. The check reads Length
			// directly, so the value is taken to be non-null.
			if (o.OcRaiz.Length > 0)
			{
				b.Append(", de la ").Append(o.OcRaiz);
			}
			b.Append(" (").Append(o.Renglones.Count).Append(" renglones)\n");

			foreach (var r in o.Renglones)
			{
				// Balance shows up to four decimals (2.5 prints "2,5"). The purchase-order price
				// always shows two. Currency codes 0 and 1 print as "(pesos)" and higher codes
				// print their number. VAT appears only when above zero: 21 prints "IVA 21%".
				b.Append("  · ").Append(r.Codart).Append(' ').Append(r.Descri)
					.Append(" saldo ").Append(r.Saldo.ToString("0.####", Cultura))
					.Append(" · precio OC ").Append(r.PrecioOc.ToString("N2", Cultura))
					.Append(r.MonedaOc > 1 ? $" (moneda {r.MonedaOc})" : " (pesos)");
				if (r.Iva > 0m)
				{
					b.Append(" · IVA ").Append(r.Iva.ToString("0.##", Cultura)).Append('%');
				}
				b.Append('\n');
			}
		}

		return b.ToString();
	}
}
