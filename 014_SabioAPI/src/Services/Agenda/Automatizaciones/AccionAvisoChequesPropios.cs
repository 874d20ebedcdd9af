/*
 * Builds the warning for issued own checks of one company. NoAplicaEnEmpresaAsync only checks that
 * the company has any own checks at all. ConsultarAsync pages through the treasury service with a
 * state and payment-date filter and keeps every page. It then turns the items into rows sorted by
 * payment date, plus a summary with the count, the total and the amount due today. Each method
 * opens its own context through Db(alias) and disposes it when it returns.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Avisa de los cheques propios emitidos que vencen en los próximos días — los que se
/// pueden debitar — como listado: una fila por cheque, con su banco, número, a la orden
/// de quién y el importe, y el total en el resumen. Se toman los estado 5 (Propio
/// Emitido) con fecha de pago dentro del horizonte.
/// </summary>
public sealed class AccionAvisoChequesPropios : AccionAvisoListado
{
    private readonly ITesoreriaService _tesoreria;

    public AccionAvisoChequesPropios(ISabioDbContextFactory dbFactory, ITesoreriaService tesoreria) : base(dbFactory)
    {
        _tesoreria = tesoreria;
    }

    public override string Plantilla => "CHEQP";

    protected override string Nombre => "Cheques propios que vencen";

    protected override string Descripcion => "Te avisa qué cheques emitidos se pueden debitar en los próximos días, para tener los fondos en el banco.";

    protected override string Icono => "wallet";

    protected override string[] Formularios => ["frmConsultaCheqP", "FrmConsultaCheqP", "ConsultaChequesP"];

    protected override string NombrePantallas => "la consulta de cheques propios";

    protected override string EtiquetaHorizonte => "Que vencen en los próximos (días)";

    protected override string Detalle(AutomatizacionConfigDTO config)
        => $"Cheques emitidos que vencen hoy o en los próximos {config.Horizonte} días";

    /// <summary>Si la empresa nunca usó la carpeta de cheques propios, el aviso no aplica.</summary>
    protected override async Task<string?> NoAplicaEnEmpresaAsync(string alias)
    {
        using var db = Db(alias);
        var tieneCheques = await db.Chequespro.AsNoTracking().AnyAsync();
        return tieneCheques ? null : "La empresa no tiene cheques propios cargados.";
    }

    protected override async Task<AvisoListado> ConsultarAsync(
        string alias, AutomatizacionConfigDTO config, DateTime hoy, CancellationToken ct)
    {
        const short PropioEmitido = 5, PorVencimiento = 1;

        var items = new List<ChequePropioItemDTO>();
        using var db = Db(alias);
        // The window runs from today to today plus Horizonte; with Horizonte 7 on the 10th, the
        // filter asks for dates from the 10th to the 17th.
        var filtros = new ChequesPropiosFiltrosDTO
        {
            Estado = PropioEmitido, TipoFecha = PorVencimiento,
            FechaDesde = hoy, FechaHasta = hoy.AddDays(config.Horizonte),
            PageSize = 500
        };
        // Pages of 500 are requested until the page number reaches TotalPaginas. If TotalPaginas
        // is 0, page 1 still runs and then the loop stops, since 1 >= 0. A failed page throws, and
        // pages already gathered are dropped.
        for (var pagina = 1; ; pagina++)
        {
            ct.ThrowIfCancellationRequested();
            filtros.Pagina = pagina;
            var r = await _tesoreria.ConsultarChequesPropiosAsync(db, filtros, false);
            if (!r.Success) throw new InvalidOperationException(r.Error?.Detail ?? "No se pudieron consultar los cheques propios.");
            items.AddRange(r.Items);
            if (pagina >= r.TotalPaginas) break;
        }

        var columnas = new List<AvisoColumna>
        {
            new("Fecha de pago", AvisoTipoColumna.Fecha),
            new("Días", AvisoTipoColumna.Numero),
            new("Banco", AvisoTipoColumna.Texto),
            new("Número", AvisoTipoColumna.Numero),
            new("A la orden de", AvisoTipoColumna.Texto),
            new("Importe", AvisoTipoColumna.Importe)
        };
        // Rows are ordered by Fecven, falling back to Fecha. Items with both dates null sort first
        // and are shown with today's date, so their Días is 0. A null Monto is shown as 0.
        var filas = items.OrderBy(i => i.Fecven ?? i.Fecha).Select(i =>
        {
            var fecha = (i.Fecven ?? i.Fecha ?? hoy).Date;
            return new object?[] { fecha, (int)(fecha - hoy).TotalDays, i.Nomban?.Trim(), i.Numero, i.Titula?.Trim(), i.Monto ?? 0m };
        }).ToList();

        // Sums checks dated today or earlier, and the summary shows it only when it is above zero.
        // For checks of 100, 200 and 50 with the 50 due today, the summary reads "3 cheques por"
        // the 350 total, followed by the 50 that "vencen hoy".
        var aDebitarHoy = items.Where(i => (i.Fecven ?? i.Fecha ?? hoy).Date <= hoy).Sum(i => i.Monto ?? 0m);
        var resumen = $"{items.Count} cheque{(items.Count == 1 ? string.Empty : "s")} por {Plata(items.Sum(i => i.Monto ?? 0m))}"
            + (aDebitarHoy > 0m
                ? " (" + Plata(aDebitarHoy) + " vencen hoy)"
                : string.Empty);

        return new AvisoListado(columnas, filas, resumen);
    }
}
