using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.WhatsAppIA;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.RalbeTia.CrmAgentesIA;

/// <summary>
/// Herramienta de venta: arma el presupuesto con los artículos que eligió el contacto y se lo manda en PDF
/// por la charla. Es la más delicada del módulo porque TOCA PLATA.
/// <para>
/// Reglas rígidas:
/// <list type="bullet">
/// <item>Sólo a contactos agendados a UNA empresa: si ninguna o varias, escala.</item>
/// <item>Un solo presupuesto por mensaje, y un tope de presupuestos por día por contacto.</item>
/// <item>Pasa el embudo a VENTAS antes de presupuestar.</item>
/// </list>
/// Los códigos los da <c>buscar_catalogo</c>: un artículo que el servicio rechaza o que no tiene precio nunca se cotiza.
/// </para>
/// </summary>
public sealed class CrmAgenteIACotizar : CrmAgenteIAHerramienta
{
    // Evitan armar presupuestos a mano en una charla abierta.
    private const int MaxPorDia = 10;
    /// <summary>
    /// Caps one line at 100,000 units; a larger or fractional amount refuses the whole quote, it is
    /// not clamped.
    /// </summary>
    private const int MaxCantidad = 100_000;
    /// <summary>
    /// Counted after blank codes are skipped, so only lines with a code count toward the 50.
    /// </summary>
    private const int MaxRenglones = 50;

    public CrmAgenteIACotizar(CrmAgenteIATurno turno, ICrmVentasService ventas, ICrmEmbudoService embudo, ISabioDbContextFactory dbFactory)
        : base(turno)
    {
        _ventas = ventas;
        _embudo = embudo;
        _dbFactory = dbFactory;
    }

    private readonly ICrmVentasService _ventas;
    private readonly ICrmEmbudoService _embudo;
    private readonly ISabioDbContextFactory _dbFactory;

    public override string Clave => "cotizar";
    public override IReadOnlyCollection<string> Propositos { get; } = ["ventas"];

    public override ToolDescriptor Descriptor { get; } = new()
    {
        Name = "cotizar",
        Description = "Arma el presupuesto con los artículos que eligió el contacto (los códigos que te dio buscar_catalogo) y se lo\r\nmanda en PDF por la charla. Usalo cuando el contacto ya eligió qué y cuánto. Si el contacto no está agendado a\r\nuna empresa, no se puede: pasale la charla a una persona.",
        ParametersSchema = Esquema(new JsonObject
        {
            ["renglones"] = new JsonObject
            {
                ["type"] = "array",
                ["description"] = "Los artículos y cuántos de cada uno.",
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "El código del artículo." },
                        ["cantidad"] = new JsonObject { ["type"] = "number", ["description"] = "Cuántos." }
                    },
                    ["required"] = new JsonArray("codigo", "cantidad")
                }
            }
        }, "renglones"),
        Category = ToolCategory.Informational, RequiredCapability = "agent.crm-agente", Limits = new ToolLimits(1000, 60),
    };

    protected override async Task<ToolResult> EjecutarAsync(JsonElement arguments, CancellationToken ct)
    {
        // Guards run in this order and each refuses before any database or service call, so a
        // refusal costs nothing and changes no counter.
        if (!Turno.Agendado) return ToolResult.Error("El contacto todavía no está agendado a una empresa: para cotizarle, pasale la charla a una persona.");
        if (Turno.Cotizo) return ToolResult.Error("Ya le armaste el presupuesto en este mensaje: no armes otro.");
        // PresupuestosDia is only raised after prices pass, so refused attempts never use up the
        // 10 a day.
        if (Turno.PresupuestosDia >= MaxPorDia) return ToolResult.Error("Ya le armaste muchos presupuestos hoy: pasale la charla a una persona.");

        var renglones = new List<CrmCotizarRenglonDTO>();
        if (arguments.TryGetProperty("renglones", out var r) && r.ValueKind == JsonValueKind.Array)
            foreach (var x in r.EnumerateArray())
            {
                // A missing or blank code silently drops that line; a non-string code makes
                // GetString throw here.
                var codigo = x.TryGetProperty("codigo", out var c) ? c.GetString()?.Trim() : null;
                // A missing or non-numeric quantity becomes 0 and is then refused below, rather
                // than being skipped.
                var cantidad = x.TryGetProperty("cantidad", out var q) && q.ValueKind == JsonValueKind.Number && q.TryGetDecimal(out var qq) ? qq : 0m;
                if (string.IsNullOrWhiteSpace(codigo)) continue;
                // Truncate check rejects fractions: 2.5 fails because Truncate gives 2, while 3.0
                // passes.
                if (cantidad <= 0 || cantidad > MaxCantidad || cantidad != decimal.Truncate(cantidad))
                    return ToolResult.Error($"La cantidad de {codigo} tiene que ser un número entero razonable; si no, pasale la charla a una persona.");
                renglones.Add(new CrmCotizarRenglonDTO { Codart = codigo, Cantidad = cantidad });
            }
        // Also reached when every line had a blank code, not only when the array is empty.
        if (renglones.Count == 0) return ToolResult.Error("Faltan los artículos (código y cantidad).");
        if (renglones.Count > MaxRenglones) return ToolResult.Error("Son demasiados artículos para un presupuesto por acá: pasale la charla a una persona.");

        try
        {
            // Un contacto agendado a dos empresas no se cotiza a ciegas a ninguna.
            await using (var db = _dbFactory.CreateDbContext(Turno.Alias))
            {
                var empresas = await CrmEmbudoService.EmpresasDelContactoAsync(db, Turno.Cuenta, ct);
                // Zero companies passes here; only more than one blocks. A null list also passes.
                if (empresas is { Count: > 1 }) return ToolResult.Error("El contacto está agendado a más de una empresa y no se sabe a cuál cotizarle: pasale la charla a una persona.");
            }

            // Los precios los da el servicio: un artículo rechazado o sin precio no se cotiza.
            var precios = await _ventas.PreciosAsync(Turno.Alias, new CrmCotizarPreciosPedidoDTO { Cuenta = Turno.Cuenta, Renglones = renglones }, ct);
            // Any single rejected line refuses the whole quote; the first one found is the one
            // named.
            var rechazado = precios.FirstOrDefault(p => p.Error is not null);
            if (rechazado is not null) return ToolResult.Error($"El artículo {rechazado.Codart} no se puede cotizar por acá: no lo ofrezcas.");
            // Prices at or below 0.01 count as unpriced, so a one-cent price is refused too.
            var sin = precios.FirstOrDefault(p => p.PrecioFinal <= 0.01m);
            if (sin is not null) return ToolResult.Error($"El artículo {sin.Codart} no tiene un precio cargado: no se puede presupuestar por acá. Pasá la charla a una persona para que lo cotice.");

            var venta = await _embudo.VentaAsync(Turno.Alias, Turno.Ticket, ct);
            // The funnel is moved to sales before the quote is made, so it stays moved even if
            // quoting then fails.
            if (!venta.EsVenta) await _embudo.PasarAVentaAsync(Turno.Alias, Turno.Ticket, ct);

            // Flags are set before PresupuestarAsync, so a throw there still blocks a second quote
            // in this message and uses up one of the daily quotes.
            Turno.Cotizo = true;
            Turno.PresupuestosDia++;
            var presupuesto = await _ventas.PresupuestarAsync(Turno.Alias, Turno.Ticket, new CrmPresupuestoPedidoDTO { Renglones = renglones, Mandar = true }, ct);
            // Total and receipt come from the service response, not from the prices checked above.
            return ToolResult.Ok($"Presupuesto {presupuesto.Comprobante} por {WiaTexto.Plata(presupuesto.Total)} con IVA. " +
                (presupuesto.Enviado ? "Ya le llegó el PDF por la charla: no repitas el detalle. Si ya te pidió el link, mandáselo; si no, preguntale si quiere avanzar con el pago."
                    : "El PDF no le llegó: decile el total y que una persona le manda el detalle."));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) { return NoSePudo("cotizar", ex); }
    }
}
