using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Lleva una venta de MercadoLibre a los comprobantes del cliente del ERP indicado por su alias, por los
/// servicios de los módulos del propio ERP: el pedido, la factura, el cobro y la nota de crédito.
/// </summary>
public sealed partial class MercadoLibreVentasErp
{
    private ISabioDbContextFactory dbFactory;
    private IComprobantesNoContablesService nocon;
    private IComprobantesContablesService contables;
    private ICuentasService cuentas;
    private IComprobantesBorradoCascadaService borrado;
    private ISistemaConfigService sistema;
    private ICobrosPagosService cobros;
    private IListasPreciosComprobanteService listasComprobante;
    private IHttpContextAccessor http;

    internal const short LibIvaNinguno = 3;

    public MercadoLibreVentasErp(
        ISabioDbContextFactory dbFactory,
        IComprobantesNoContablesService nocon,
        IComprobantesContablesService contables,
        ICuentasService cuentas,
        IComprobantesBorradoCascadaService borrado,
        ISistemaConfigService sistema,
        ICobrosPagosService cobros,
        IListasPreciosComprobanteService listasComprobante,
        IHttpContextAccessor http)
    {
        this.dbFactory = dbFactory;
        this.nocon = nocon;
        this.contables = contables;
        this.cuentas = cuentas;
        this.borrado = borrado;
        this.sistema = sistema;
        this.cobros = cobros;
        this.listasComprobante = listasComprobante;
        this.http = http;
    }

    // Códigos AFIP de la condición frente al IVA.
    private const short AfipInscripto = 1;
    private const short AfipExento = 4;
    private const short AfipConsumidorFinal = 5;
    private const short AfipMonotributo = 6;

    /// <summary>Marca con la que el puente reconoce, en el ERP, lo que grabó.</summary>
    public static string Marca(string ventaId)
        => $"ML:{ventaId}";

    /// <summary>
    /// El número de un comprobante para mostrar: el código y, si el nro trae al menos 12 dígitos, el punto de
    /// venta (los 4 primeros) y el número (los 8 siguientes).
    /// </summary>
    public static string Numero(string compro, string? nrocom)
        => !string.IsNullOrWhiteSpace(nrocom) && nrocom.Trim().Length >= 12
            ? $"{compro.Trim()} {nrocom.Trim()[..4]}-{nrocom.Trim().Substring(4, 8)}"
            : compro.Trim();

    /// <summary>
    /// Entra una venta de ML como un pedido nocontable. Es reentrable: repetida devuelve el pedido ya grabado,
    /// sin duplicar.
    /// </summary>
    /// <param name="alias">Cliente del ERP donde se graba (resuelto por el llamador, no derivado del token).</param>
    public Task<MercadoLibreGrabado> EntrarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default)
        => GrabarAsync(alias, venta, reglas, ct);

    /// <summary>
    /// La lista del pedido: la que manda la regla (o la 1), y, si el comprobante ofrece listas y esa no está
    /// entre ellas, <b>la marcada por defecto</b>.
    /// </summary>
    internal static short ListaDelPedido(short? deLaRegla, ListasPreciosComprobanteDTO ofrecidas)
    {
        // With no list in the rule, list 1 is used.
        short lista = deLaRegla ?? 1;
        // If the lookup failed, offers no lists or already includes the chosen one, the chosen
        // list stands.
        if (!ofrecidas.Success || ofrecidas.Cabecera.Count == 0
            || ofrecidas.Cabecera.Any(l => l.Numero == lista))
            return lista;

        // A default of zero or less means none is marked, so the chosen list is kept even though
        // it is not offered.
        return ofrecidas.PorDefecto > 0 ? ofrecidas.PorDefecto : lista;
    }

    /// <summary>
    /// Qué estado le corresponde al <b>pedido</b>: el primero de los estados que la factura configurada
    /// permite y que el pedido muestra. Sin factura o sin estados permitidos, 0.
    /// </summary>
    private async Task<short> EstadoDelPedidoAsync(string alias, string pedido, MercadoLibreReglasDTO reglas)
    {
        // Without an invoice comprobante in the rules there is no allowed state to match, so the
        // pedido gets state 0.
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
            return 0;

        var frente = await sistema.GetConfigComprobanteContableAsync(alias, reglas.ComprobanteFactura.Trim());
        if (string.IsNullOrWhiteSpace(frente.EstadoPermitido))
            return 0;

        var config = await sistema.GetConfigComprobanteNoContableAsync(alias, pedido);
        return EstadoDelPedido(config.MuestraEstados, frente.EstadoPermitido);
    }

    internal static short EstadoDelPedido(string? muestraElPedido, string? pideLaFactura)
    {
        // The invoice's order decides the result: the first state it allows that the pedido also
        // shows. For example, shows "2,5" and allows "5,2" gives 5; no common state gives 0.
        var original = Numeros(muestraElPedido);
        return Numeros(pideLaFactura).FirstOrDefault(original.Contains);
    }

    /// <summary>Los números positivos de una lista de estados separada por comas.</summary>
    private static List<short> Numeros(string? texto)
        => (texto ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => short.TryParse(t, out var n) ? n : (short)0).Where(n => n > 0).ToList();

    /// <summary>
    /// Lee todas las reglas entre comprobantes configuradas. El Texto1 puede traer varias reglas separadas
    /// por punto y coma, así que se las separa y se las junta sin repetir.
    /// </summary>
    internal static async Task<List<string>> ReglasComprobantesAsync(SabioDbContext.SabioDbContext db, CancellationToken ct = default)
    {
        // Every REGLACOMPR row is read; a null Texto1 adds no rules.
        var textos = await db.Parametros.AsNoTracking().Where(p => p.Codigo == "REGLACOMPR").Select(p => p.Texto1).ToListAsync(ct);
        // Duplicates are removed ignoring case, so "PED->FAC" and "ped->fac" from different rows
        // count once.
        return textos
            .SelectMany(t => (t ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// «¿Hay regla que lleve de este comprobante a este otro?», sin importar mayúsculas ni el relleno
    /// de los códigos.
    /// </summary>
    internal static bool HayRegla(IEnumerable<string> reglas, string origen, string destino)
        => reglas.Contains($"{origen.Trim()}->{destino.Trim()}", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// El aviso para quien configura: que es su regla la que falta, no el puente.
    /// </summary>
    internal static string FaltaRegla(string pedido, string factura)
        => $"Falta la regla {pedido.Trim()}→{factura.Trim()} entre comprobantes: sin ella la factura no da por cumplido el pedido y su stock queda comprometido. Elegí otra factura en Ajustes o pedí que agreguen la regla.";

    /// <summary>
    /// El comprobante para el pedido: el de las reglas, o, si no hay, entre los nocontables de tipo 1 el PEW,
    /// el PED o el primero.
    /// </summary>
    internal static async Task<string?> ComprobantePedidoAsync(SabioDbContext.SabioDbContext db, MercadoLibreReglasDTO reglas, CancellationToken ct)
    {
        // A configured pedido comprobante wins and is used as it is, without checking that it
        // exists.
        if (!string.IsNullOrWhiteSpace(reglas.ComprobantePedido))
            return reglas.ComprobantePedido.Trim();

        var conocidos = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Tabla == "MOVNOCONTABLES" && c.Tipo == 1)
            .Select(c => c.Codigo)
            .ToListAsync(ct);
        // Codes are trimmed before comparing because stored codes may be padded.
        var candidatos = conocidos.Select(c => c.Trim()).ToList();
        // Preference order is PEW, then PED, then any type-1 nocontable; with none at all the
        // result is null and EntrarAsync throws.
        return candidatos.FirstOrDefault(c => c == "PEW")
            ?? candidatos.FirstOrDefault(c => c == "PED")
            ?? candidatos.FirstOrDefault();
    }

    /// <summary>
    /// Una forma de pago de contado: la primera cuyo nombre dice «contado», o la de menor número (0 sin formas).
    /// </summary>
    internal static Task<short> FormaContadoAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
        => ObtenerNumeroFormaPagoContadoAsync(db, ct);

    /// <summary>
    /// Si la cuenta discrimina el IVA: por su condición 1 o por lo que diga su condición en Regiva.
    /// </summary>
    internal static async Task<bool> DiscriminaAsync(SabioDbContext.SabioDbContext db, int cuenta, CancellationToken ct)
    {
        // A missing account gives Regiva 0, which falls through to the Regiva lookup below.
        var regiva = await db.Cuentas.AsNoTracking().Where(c => c.Numint == cuenta).Select(c => c.Regiva).FirstOrDefaultAsync(ct);
        // Condition 1 always discriminates; any other condition needs Disiva true, and a null or
        // missing Disiva counts as false.
        return regiva == 1 || (await db.Regiva.AsNoTracking().Where(r => r.Numero == regiva).Select(r => r.Disiva).FirstOrDefaultAsync(ct)) == true;
    }

    /// <summary>
    /// La cuenta del comprador en el ERP del cliente, con sus datos fiscales.
    /// </summary>
    private Task<(int NumInt, string Error)> CuentaAsync(SabioDbContext.SabioDbContext db, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct)
        => ObtenerCompradorAsync(venta, reglas, db, ct);

    /// <summary>
    /// Cobra la factura de la venta con un recibo por transferencia a la cuenta bancaria de Ajustes; null si no hay qué cobrar.
    /// </summary>
    public Task<MercadoLibreGrabado> CobrarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default)
        => RegistrarCobroAsync(alias, reglas, venta, ct);

    /// <summary>
    /// Emite la nota de crédito de una devolución, asociada a la factura de la venta. Los renglones salen de
    /// los de la factura: con el IVA incluido en el precio si la cuenta no lo discrimina, y sólo los que
    /// quedan con cantidad. Con un importe dado, los precios se prorratean contra el total de la factura.
    /// </summary>
    public Task<MercadoLibreGrabado> NotaCreditoAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default, IReadOnlyDictionary<string, decimal>? cantidades = null, bool mueveStock = true, string? clave = null, string? porque = null, decimal? importe = null)
        => AnularAsync(venta, mueveStock, importe, porque, alias, reglas, ct, clave, cantidades is null ? null : new Dictionary<string, decimal>(cantidades));

    public async Task<string> AnularPedidoAsync(string alias, MercadoLibreVentaDTO venta, CancellationToken ct = default)
    {
        if (venta.PedidoNumint is not > 0)
            return "La venta no entró al ERP como pedido.";

        await using var db = dbFactory.CreateDbContext(alias);
        var cab = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Numint == venta.PedidoNumint)
            .Select(m => new { m.Compro, m.Fecanu })
            .FirstOrDefaultAsync(ct);
        if (cab is null)
            return "El pedido de la venta no está en el ERP.";
        // Ya anulado: no hay nada que deshacer.
        if (cab.Fecanu != null)
            return null;

        var tipo = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Codigo == cab.Compro).Select(c => c.Tipo).FirstOrDefaultAsync(ct);
        return await borrado.AnularRecuperarAsync(alias, venta.PedidoNumint.Value, "MOVNOCONTABLES", cab.Compro.Trim(), tipo, true);
    }

    /// <summary>
    /// ¿Tiene CAE el comprobante de ese asiento?
    /// </summary>
    public async Task<bool> TieneCaeAsync(string alias, int asiento, CancellationToken ct = default)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        // A CAE counts only when Cae_Id is present and positive; an unknown entry gives false.
        return await db.Movcontables.AsNoTracking().AnyAsync(m => m.Asient == asiento && m.Cae_Id != null && m.Cae_Id > 0, ct);
    }

    /// <summary>Un importe en pesos, con los decimales sólo si los tiene.</summary>
    internal static string Pesos(decimal importe)
        => "$ " + importe.ToString(importe % 1 == 0 ? "#,0" : "#,0.00", System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
}
