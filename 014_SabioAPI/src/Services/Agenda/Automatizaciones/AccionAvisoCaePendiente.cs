/*
 * Builds a reminder that lists electronic vouchers loaded within a configurable number of days
 * whose CAE field still starts with "Pendiente". The class plugs into the AccionAvisoListado base,
 * and its overridden properties supply the name, icon, screens and horizon label.
 * NoAplicaEnEmpresaAsync filters out a company beforehand, while ConsultarAsync queries that
 * company and returns columns, rows and a summary. Each method opens its own context through
 * Db(alias) and disposes it on return.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Aviso de CAE pendiente: avisa los comprobantes ELECTRONICOS (libiva 1/2)
/// cargados en los ultimos N dias que siguen SIN el CAE (NROCAE que empieza
/// con "Pendiente"). Da la chance de pedirlo antes de que se complique.
/// </summary>
public sealed class AccionAvisoCaePendiente : AccionAvisoListado
{
    /// <summary>Sabio marca el NROCAE en "Pendiente" hasta cargarlo.</summary>
    private const string Pendiente = "Pendiente";

    /// <summary>Tres meses: si la empresa no pidio CAE en ese tiempo, el aviso no la aplica.</summary>
    private const int DiasCaeReciente = 90;

    public AccionAvisoCaePendiente(ISabioDbContextFactory dbFactory) : base(dbFactory)
    {
    }

    public override string Plantilla => "CAEPEND";

    protected override string Nombre => "Comprobantes con CAE pendiente";
    protected override string Descripcion =>
        "Te avisa si quedaron facturas electrónicas sin CAE en los últimos días, "
        + "para pedirlo antes de que se complique.";
    protected override string Icono => "alert-circle";
    protected override string[] Formularios => new[]
    {
        "ConsultaComprobantes", "frmConsultaCom", "FrmConsultaCom",
        "CONSCOMVEN", "ABMComprobantes", "frmComprobantes", "FRMCOMPROBANTES"
    };
    protected override string NombrePantallas => "la consulta de comprobantes";
    protected override string EtiquetaHorizonte => "Cargados en los últimos (días)";

    protected override string Detalle(AutomatizacionConfigDTO config) =>
        $"Comprobantes electrónicos cargados en los últimos {config.Horizonte} días "
        + "que siguen esperando el CAE";

    protected override async Task<string?> NoAplicaEnEmpresaAsync(string alias)
    {
        using SabioDbContext.SabioDbContext db = Db(alias);
        // A null result means the reminder applies; otherwise the returned text is the reason it
        // does not. The message quotes DiasCaeReciente, while the actual check lives in
        // PidioCaeRecienteAsync.
        return await AccionAvisoCertificado.PidioCaeRecienteAsync(db)
            ? null
            : $"La empresa no pidió CAE en los últimos {DiasCaeReciente} días.";
    }

    protected override async Task<AvisoListado?> ConsultarAsync(
        string alias,
        AutomatizacionConfigDTO config,
        DateTime hoy,
        CancellationToken ct)
    {
        // The horizon is clamped to at least one day, so a zero or negative setting still looks
        // back one day; for example, Horizonte 0 with hoy at 10/03 14:00 gives desde 09/03 14:00,
        // keeping hoy's time of day.
        DateTime desde = hoy.AddDays(-Math.Max(config.Horizonte, 1));
        using SabioDbContext.SabioDbContext db = Db(alias);

        // Movements are joined to their voucher definitions by code and filtered to non-cancelled
        // entries with a pending CAE, dated from desde, with Tipo 1 or 2 and Libiva 1 or 2.
        // Sorting oldest first is what lets the summary read rows[0] as the oldest.
        var rows = await db.Movcontables.AsNoTracking()
            .Join(db.Comprobantes.AsNoTracking(), m => m.Compro, c => c.Codigo, (m, c) => new { m, c })
            .Where(x =>
                // Anulados no cuentan.
                x.m.Fecanu == null &&
                x.m.Nrocae != null && x.m.Nrocae.StartsWith(Pendiente) &&
                x.m.Fecha >= desde &&
                (x.c.Tipo == 1 || x.c.Tipo == 2) &&
                (x.c.Libiva == 1 || x.c.Libiva == 2))
            .OrderBy(x => x.m.Fecha)
            .Select(x => new
            {
                x.m.Fecha,
                x.m.Compro,
                x.m.Nrocom,
                x.m.Titula,
                x.m.Total,
                x.m.Nrocae
            })
            .ToListAsync(ct);

        var columnas = new List<AvisoColumna>
        {
            new("Fecha", AvisoTipoColumna.Fecha),
            new("Comprobante", AvisoTipoColumna.Texto),
            new("Cliente o proveedor", AvisoTipoColumna.Texto),
            new("Total", AvisoTipoColumna.Importe),
            new("Estado", AvisoTipoColumna.Texto)
        };

        // Each array follows the five columns in order, and the voucher code and number are
        // trimmed and joined by a space.
        var datos = rows
            .Select(r => new object?[]
            {
                r.Fecha.Date,
                $"{r.Compro.Trim()} {r.Nrocom.Trim()}",
                r.Titula?.Trim(),
                r.Total,
                r.Nrocae.Trim()
            })
            .ToList();

        // No rows gives an empty summary; otherwise the verb agrees with the count, so 1 row
        // yields "1 comprobante espera el CAE" and 3 yield "3 comprobantes esperan el CAE".
        string resumen = rows.Count == 0
            ? string.Empty
            : $"{rows.Count} comprobante{(rows.Count == 1 ? " espera" : "s esperan")} el CAE "
              + $"(el más viejo es del {rows[0].Fecha:dd/MM})";

        return new AvisoListado(columnas, datos, resumen);
    }
}
