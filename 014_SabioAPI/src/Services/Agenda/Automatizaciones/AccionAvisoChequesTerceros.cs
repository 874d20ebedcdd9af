using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Avisa sobre los cheques de terceros que están en cartera para depositar: los que ya se
/// pueden presentar (su fecha de pago de hace poco — hasta 30 días — o la de hoy) y los que
/// vencen en el horizonte. Es un listado: una fila por cheque, con su banco, número,
/// titular y la plata que representa, más el total por moneda en el resumen.
///
/// <para>Se toman los que están en Cartera (estado 1) y se consultan con
/// <i>ConsultarChequesTercerosAsync</i>, que trae el cliente y la moneda de cada cheque.</para>
/// </summary>
public sealed class AccionAvisoChequesTerceros : AccionAvisoListado
{
    private readonly ITesoreriaService _tesoreria;

    public AccionAvisoChequesTerceros(ISabioDbContextFactory dbFactory, ITesoreriaService tesoreria) : base(dbFactory)
    {
        _tesoreria = tesoreria;
    }

    public override string Plantilla => "CHEQ3";

    protected override string Nombre => "Cheques de terceros para depositar";

    protected override string Descripcion => "Te avisa qué cheques en cartera ya se pueden depositar o vencen en los próximos días, con el total por moneda.";

    protected override string Icono => "credit-card";

    protected override string[] Formularios => ["frmConsultaCheq", "FrmConsultaCheq", "ConsultaCheques"];

    protected override string NombrePantallas => "la consulta de cheques de terceros";

    protected override string EtiquetaHorizonte => "Que vencen en los próximos (días)";

    protected override string Detalle(AutomatizacionConfigDTO config)
        => $"Cheques en cartera que ya se pueden depositar (hasta 30 días de su fecha de pago) o vencen en los próximos {config.Horizonte} días";

    /// <summary>Si la empresa nunca usó la carpeta de cheques de terceros, el aviso no aplica.</summary>
    protected override async Task<string?> NoAplicaEnEmpresaAsync(string alias)
    {
        using var db = Db(alias);
        var tieneCheques = await db.Cheques3.AsNoTracking().AnyAsync();
        return tieneCheques ? null : "La empresa no tiene cheques de terceros cargados.";
    }

    /// <summary>
    /// Todos los cheques en cartera cuya fecha de pago cae entre 30 días atrás y
    /// el horizonte: lo de antes de los 30 días ya venció de sobra para depositar, y no
    /// incluirlo evita que los cheques viejos sin mover acompañen el aviso para siempre.
    /// Se toman todas las páginas (no solo la primera).
    /// </summary>
    protected override async Task<AvisoListado> ConsultarAsync(
        string alias, AutomatizacionConfigDTO config, DateTime hoy, CancellationToken ct)
    {
        // Both filter codes are 1 but mean different things: state 1 is Cartera, date type 1
        // filters by due date.
        const short EnCartera = 1, PorVencimiento = 1;
        // Lower bound of the window: with hoy 10 May, cheques due from 10 April onward are
        // included; older ones are left out for good.
        const int DiasDePresentacion = 30;

        var items = new List<ChequeTerceroItemDTO>();
        using var db = Db(alias);
        var filtros = new ChequesTercerosFiltrosDTO
        {
            Estado = EnCartera, TipoFecha = PorVencimiento,
            FechaDesde = hoy.AddDays(-DiasDePresentacion), FechaHasta = hoy.AddDays(config.Horizonte),
            PageSize = 500
        };
        // Pages until the service reports the last one; 1200 cheques at 500 per page take three
        // calls. If TotalPaginas is 0 the first page still runs and the loop ends.
        for (var pagina = 1; ; pagina++)
        {
            ct.ThrowIfCancellationRequested();
            filtros.Pagina = pagina;
            var r = await _tesoreria.ConsultarChequesTercerosAsync(db, filtros, false);
            // A failed page aborts the whole listing instead of sending a partial total.
            if (!r.Success) throw new InvalidOperationException(r.Error?.Detail ?? "No se pudieron consultar los cheques de terceros.");
            items.AddRange(r.Items);
            if (pagina >= r.TotalPaginas) break;
        }

        // The currency column and per-currency totals appear only when more than one distinct
        // trimmed currency name occurs; null counts as a currency of its own.
        var monedas = items.Select(i => i.Nommon?.Trim()).Distinct().Count() > 1;
        var columnas = new List<AvisoColumna>
        {
            new("Fecha de pago", AvisoTipoColumna.Fecha),
            new("Días", AvisoTipoColumna.Numero),
            new("Banco", AvisoTipoColumna.Texto),
            new("Número", AvisoTipoColumna.Numero),
            new("Titular", AvisoTipoColumna.Texto),
            new("Cliente", AvisoTipoColumna.Texto),
            new("Importe", AvisoTipoColumna.Importe)
        };
        if (monedas) columnas.Add(new AvisoColumna("Moneda", AvisoTipoColumna.Texto));

        var filas = items.Select(i =>
        {
            // Falls back to the issue date when there is no due date, and the same rule is used
            // for the count of depositable cheques below, so row and summary agree.
            var fecha = (i.Fecven ?? i.Fecha).Date;
            // Days is negative for cheques already depositable, for example -5 for one due five
            // days ago.
            var fila = new List<object?> { fecha, (int)(fecha - hoy).TotalDays, i.Nomban?.Trim(), i.Numero, i.Titula?.Trim(), i.Cuenta?.Trim(), (object?)i.Monto };
            if (monedas) fila.Add(i.Nommon?.Trim());
            return fila.ToArray();
        }).ToList();

        // Los que ya se pueden depositar (fecha de pago de hoy o pasada).
        var presentables = items.Count(i => (i.Fecven ?? i.Fecha).Date <= hoy);

        // With one currency the sum is formatted by Plata; with several each group reads "name:
        // 1.234,50" and groups are joined by " y ". An empty list gives "0 cheques por " with no
        // amount.
        var resumen = $"{items.Count} cheque{(items.Count == 1 ? string.Empty : "s")} por " + string.Join(" y ", items
                .GroupBy(i => i.Nommon?.Trim())
                .Select(g => monedas ? $"{g.Key}: {g.Sum(x => x.Monto):N2}" : Plata(g.Sum(x => x.Monto))))
            + (presentables > 0 ? $" ({presentables} ya se pueden depositar)" : string.Empty);

        return new AvisoListado(columnas, filas, resumen);
    }
}
