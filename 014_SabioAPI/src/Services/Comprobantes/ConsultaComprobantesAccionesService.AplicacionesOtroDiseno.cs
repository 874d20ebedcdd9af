/*
 * Looks up accounting entries (asientos) and the applications that leave a given origin entry,
 * using the Sabio EF Core context. Each public method opens its own context, disposes it when
 * done, and hands it to a private overload or internal method that does the querying. For every
 * application row, the aplicaciones lookup runs three further queries against the destination
 * entry. Their results are flattened into text through JoinByPrefix and JoinByOrder.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
    public async Task<List<int>> ObtenerAsientosAsync(int asiento)
    {
        // A new context is created per call and disposed after the awaited query, so no tracked
        // state carries over between calls.
        await using SabioDbContext.SabioDbContext db = new();
        return await ObtenerAsientosAsync(asiento, db);
    }

    private async Task<List<int>> ObtenerAsientosAsync(int asiento, SabioDbContext.SabioDbContext db)
    {
        // Every selected value equals the asiento argument, and Distinct collapses repeated
        // matches. The result is therefore either empty or a single-element list holding asiento,
        // depending on whether its imputation has an "N°Asiento" segment.
        return await (
            from asiCon in db.AsicontablesModel
            from impSeg in db.ImputasegmentosModel
            where asiCon.Codigo == asiento
                  && impSeg.Codigo == asiCon.Codigoimputacion
                  && impSeg.Segmentoitem == "N°Asiento"
            select asiCon.Codigo
        ).Distinct().ToListAsync();
    }

    public async Task<List<ComprobanteAplicacionLineaDTO>> ObtenerAplicacionesAsync(int asient)
    {
        await using SabioDbContext.SabioDbContext db = new();
        return await ObtenerAplicacionesAsync(asient, db);
    }

    private async Task<List<ComprobanteAplicacionLineaDTO>> ObtenerAplicacionesAsync(int asient, SabioDbContext.SabioDbContext db)
    {
        // Only applications whose Sistemaas is "N" or "C" and whose origin is asient are loaded;
        // each one becomes one output line.
        List<DetaplicacionesModel> aplicacionesActivas = await (
            from detApl in db.DetaplicacionesModel
            where detApl.Sistemaas == "N" || detApl.Sistemaas == "C"
            where detApl.Asientoorigen == asient
            select detApl
        ).ToListAsync();

        List<ComprobanteAplicacionLineaDTO> lines = [];

        foreach (DetaplicacionesModel detApl in aplicacionesActivas)
        {
            // A null destination becomes 0, and all the follow-up queries below then look up entry
            // 0.
            int asientoDestino = detApl.Asientodestino ?? 0;

            string nroOpRaw = (detApl.Nroop ?? "").Trim();
            // A blank or whitespace Nroop yields null; otherwise Nroop is trimmed and joined with
            // Cotizacion, so " A12 " with 3 gives "A12-3".
            string? nroOpFinal = string.IsNullOrWhiteSpace(nroOpRaw)
                ? null
                : $"{nroOpRaw}-{detApl.Cotizacion}";

            // This runs once per application, fetching every "N"/"C" application that points at
            // the same destination along with its type's short description.
            List<ue<int, string, string>> aplRows = await (
                from ap in db.DetaplicacionesModel
                from t in db.TiposModel
                where (ap.Sistemaas == "N" || ap.Sistemaas == "C")
                      && ap.Asientodestino == asientoDestino
                      && ap.Codigotipo == t.Codigo
                select new ue<int, string, string>(
                    ap.Asientodestino!.Value,
                    string.IsNullOrWhiteSpace(ap.Nroop) ? null! : $"{ap.Nroop}-{ap.Cotizacion}",
                    t.Descripcionabreviada!
                )
            ).Distinct().ToListAsync();

            string tiposAplStr = JoinByPrefix(asientoDestino, aplRows, x => $"{x.Campo3}:{x.Campo2}");

            // These are the destination entry's system "N" imputations, each paired with its order
            // within the entry and its type's short description.
            List<uf<string, short, string>> impRows = await (
                from imp in db.ImputacionesModel
                from det in db.DetimputacionesModel
                from t in db.TiposModel
                where det.Codigosistema == "N"
                      && det.Asiento == asientoDestino
                      && imp.Codigo == det.Codigo
                      && t.Codigo == imp.Codigotipo
                select new uf<string, short, string>(
                    imp.Descripcionabreviada!,
                    det.Ordenasiento!.Value,
                    t.Descripcionabreviada!
                )
            ).Distinct().ToListAsync();

            string tiposImpStr = JoinByOrder(impRows, x => $"{x.Campo2},{x.Campo3},{x.Campo1}");

            // Here da is tied only to asient, so the rows come from all destinations of that
            // origin. The current destination is passed separately to JoinByPrefix.
            List<uh<int, int, string, string>> rows = await (
                from da in db.DetaplicacionesModel
                from a in db.DetaplicacionesModel
                from d in db.DetaplicacionesModel
                from t in db.TiposModel
                where da.Sistemaas == "N" || da.Sistemaas == "C"
                where da.Asientoorigen == asient
                      && ((a.Sistemaas == "N" || a.Sistemaas == "C")
                          && a.Asientodestino == da.Asientodestino
                          && d.Sistemaco == "N"
                          && d.Asiento == a.Asientoorigen
                          && t.Codigo == d.Codigotipo)
                select new uh<int, int, string, string>(
                    a.Asientoorigen!.Value,
                    d.Asiento!.Value,
                    d.Numero!,
                    t.Descripcionabreviada!
                )
            ).Distinct().ToListAsync();

            string tiposDetStr = JoinByPrefix(asientoDestino, rows, x => $"{x.Campo4}:{x.Campo3}");

            lines.Add(new ComprobanteAplicacionLineaDTO
            {
                Asiento  = asientoDestino,
                Nro      = nroOpFinal,
                Tipoapl  = tiposAplStr,
                Tipoimp  = tiposImpStr,
                Tipodet  = tiposDetStr
            });
        }

        // Under the default string comparer null sorts lowest, so lines without a number come
        // last, and ties are ordered by destination entry, descending.
        return lines
            .OrderByDescending(x => x.Nro)
            .ThenByDescending(x => x.Asiento)
            .ToList();
    }

    public async Task<ConsultaComprobanteAccionResponseDTO> EjecutarAccionAsync(ConsultaComprobanteAccionRequestDTO request)
    {
        await using SabioDbContext.SabioDbContext db = new();
        // The disposable context is passed in and is only released after the internal call
        // completes.
        return await EjecutarAccionInternoAsync(db, request);
    }
}
