/*
 * Reconciles the lines read from a supplier invoice or delivery note against the supplier's
 * pending origin lines, turning matches into imputations. Pending origins are fetched over the
 * context's database connection, and key lists can be split into sequential queries of at most
 * 1000 keys. ConciliarConOrigenes scores each usable paper line against each origin line that
 * still has balance, assigns quantities greedily by score, and returns imputations, lines left
 * without origin, a per-line reconciliation log and leftover headers. Consumed balance lives in a
 * caller-owned dictionary keyed by origin line Numint, so later calls that share it see balance
 * already used.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.SabioIA.Services;
using SabioAPI.SabioIA.Services.Multimodal;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Carga de una factura o remito del proveedor leído con IA y conciliado contra sus orígenes
/// pendientes para convertirlo en un comprobante de compra.
/// </summary>
public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
{
    /// <summary>
    /// Piso de semejanza para proponer un origen pendiente; debajo de este puntaje no se propone nada.
    /// </summary>
    private const int PuntajeMinimo = 50;

    /// <summary>
    /// Tope de claves por cada consulta, en tandas separadas, para no superar el límite de parámetros de Postgres.
    /// </summary>
    private const int ClavesPorConsulta = 1000;
    private readonly RalbeTiaOptions _agents;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IStockReglasService _stockReglas;
    private readonly IServiceProvider _servicios;

    private FileProcessorService _fileProcessor;
    private ISabioAIVisionAnalysisService _vision;
    private IModelClient _modelClient;
    private ISabioDbContextFactory _dbFactory;
    private IMemoryCache _cache;
    private ICuentasService _cuentas;

    /// <summary>Tope de piezas por lote.</summary>
    private const int MaxPiezasPorLote = 20;

    /// <summary>Fotos leídas en paralelo.</summary>
    private const int LecturasEnParalelo = 4;

    private const int Semilla = 1234;

    private const string CachePrefix = "carga-factura:lectura:";

    /// <summary>Datos de contacto del emisor que refleja la factura.</summary>
    private const string EsquemaContactoEmisor =
        "{\"type\":\"object\",\"additionalProperties\":false,\r\n"
        + " \"required\":[\"razonEmisor\",\"domicilioEmisor\",\"telefonoEmisor\",\"movilEmisor\",\"mailEmisor\",\"wwwEmisor\",\"ingbruEmisor\",\"cbuEmisor\"],\r\n"
        + " \"properties\":{\"razonEmisor\":{\"type\":\"string\"},\"domicilioEmisor\":{\"type\":\"string\"},\"telefonoEmisor\":{\"type\":\"string\"},\r\n"
        + "   \"movilEmisor\":{\"type\":\"string\"},\"mailEmisor\":{\"type\":\"string\"},\"wwwEmisor\":{\"type\":\"string\"},\r\n"
        + "   \"ingbruEmisor\":{\"type\":\"string\"},\"cbuEmisor\":{\"type\":\"string\"}}}";

    private const int OcsParaEmpresaConOc = 50;

    /// <summary>Parte una lista en tandas y las trae concatenadas.</summary>
    private static async Task<List<T>> EnTandasAsync<TClave, T>(
        List<TClave> claves, Func<TClave[], Task<List<T>>> consulta)
    {
        var resultado = new List<T>();
        // Chunks run one after another, not in parallel, and results keep chunk order; 2,500 keys
        // make three queries of 1000, 1000 and 500. An empty list never calls consulta and yields
        // an empty list.
        foreach (var tanda in claves.Chunk(ClavesPorConsulta))
        {
            resultado.AddRange(await consulta(tanda).ConfigureAwait(false));
        }
        return resultado;
    }

    /// <summary>
    /// Lo que queda de las órdenes de compra abiertas del proveedor, para conciliar con lo que
    /// trajo la factura.
    /// </summary>
    private async Task<CargaFacturaReglasDTO> ConsultarPendientesAsync(
        SabioDbContext.SabioDbContext db,
        string alias,
        string comproDestino,
        int cuenta,
        CancellationToken ct)
    {
        // Only the rules are returned; the pending lines from the same query are discarded, so
        // code that needs them calls ConsultarPendientesConLineasAsync directly.
        var (reglas, _) = await ConsultarPendientesConLineasAsync(db, alias, comproDestino, cuenta, ct)
            .ConfigureAwait(false);
        return reglas;
    }

    /// <summary>
    /// Los orígenes pendientes del proveedor con sus renglones, sobre la conexión del contexto
    /// (PendientesParaCargaAsync).
    /// </summary>
    private Task<(CargaFacturaReglasDTO Reglas, List<QuataTia.DTOs.ComprobantesNoCon.ReglaLineaDTO> OcPendientes)> ConsultarPendientesConLineasAsync(
        SabioDbContext.SabioDbContext db, string? alias, string comproDestino, int cuenta, CancellationToken ct) =>
        PendientesParaCargaAsync(comproDestino, cuenta, alias, Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetDbConnection(db.Database), ct);

    /// <summary>
    /// Concilia los renglones de la lectura contra los orígenes pendientes del proveedor y
    /// consume su saldo.
    /// </summary>
    private static ResultadoConciliacion ConciliarConOrigenes(
        CargaFacturaLecturaDTO lectura,
        CargaFacturaReglasDTO reglas,
        int? origenNumero,
        Dictionary<int, decimal> consumido,
        bool remito = false)
    {
        // The fallback result: nothing imputed, every read line left without origin, an empty
        // reconciliation log and no leftover headers. Each early exit below returns it.
        var nada = new ResultadoConciliacion(
            new List<CargaFacturaImputacionDTO>(),
            lectura.Renglones.ToList(),
            new List<CargaFacturaConciliacionDTO>(),
            new List<string>());

        // Las notas de crédito y débito no se concilian contra orígenes.
        if (!reglas.HaySaldo || reglas.Origenes.Count == 0
            || lectura.CodigoComprobante is "NCP" or "NDP")
        {
            return nada;
        }

        // When etiqueta is non-empty, the fallbacks below may apply a whole origin through
        // AplicarOrigenEntero, and a successful line match records it as a warning.
        var (candidatos, etiqueta) = OrigenesCandidatos(lectura, reglas, origenNumero);
        if (candidatos.Count == 0)
        {
            return nada;
        }

        // Los renglones conservan su origen.
        var disponibles = candidatos
            .SelectMany(o => o.Renglones.Select(r => (Orden: o, Linea: r)))
            .Where(par => Saldo(par.Linea) > 0)
            .ToList();
        // Saldo subtracts what consumido already holds, so origin lines used up by earlier calls
        // sharing the same dictionary are excluded here.
        if (disponibles.Count == 0)
        {
            return nada;
        }

        // `remito`: el remito va cantidad por cantidad contra las órdenes de compra; la factura,
        // por los renglones que traen precio.
        var papel = remito
            ? lectura.Renglones
                .Where(r => r.Cantidad > 0 && (!string.IsNullOrWhiteSpace(r.Descripcion)
                    || !string.IsNullOrWhiteSpace(r.CodigoProveedor)))
                .ToList()
            : lectura.Renglones.Where(r => UnitarioPapel(r) > 0 || r.ImporteNeto > 0).ToList();

        // A delivery note with no usable line returns nothing, without the whole-origin fallback
        // that an invoice gets.
        if (remito && papel.Count == 0)
        {
            return nada;
        }

        // An invoice whose lines all lack both unit price and net amount falls back to applying a
        // whole origin, but only when there is a label.
        if (papel.Count == 0)
        {
            return etiqueta.Length > 0
                ? AplicarOrigenEntero(lectura, candidatos, consumido, etiqueta) ?? nada
                : nada;
        }

        // Se juntan todos los posibles origenes que encajen en cada renglon.
        var candidatosPorRenglon = new List<(int Papel, (CargaFacturaOrigenPendienteDTO Orden,
            CargaFacturaOrigenRenglonDTO Linea) Origen, int Puntaje)>();
        // Every paper line is scored against every available origin line, so the work grows as
        // their product; pairs scoring under PuntajeMinimo (50) are dropped.
        for (var i = 0; i < papel.Count; i++)
        {
            foreach (var par in disponibles)
            {
                var puntaje = Puntaje(papel[i], par.Linea, lectura);
                if (puntaje >= PuntajeMinimo)
                {
                    candidatosPorRenglon.Add((i, par, puntaje));
                }
            }
        }

        // Each paper line starts with its full quantity still to place.
        var pendientePapel = papel.Select(CantidadPapel).ToArray();
        var asignaciones = new List<(
            int Papel,
            CargaFacturaOrigenPendienteDTO Orden,
            CargaFacturaOrigenRenglonDTO Linea,
            decimal Cantidad)>();

        // Greedy assignment: best score first, and among equal scores the older order first. Both
        // sides are consumed as it goes: a paper line needing 10 against an origin line with saldo
        // 6 takes 6, and its next candidate with saldo 8 takes the remaining 4. Because consumido
        // is updated at once, Saldo drops for later paper lines pointing at the same origin line.
        foreach (var candidato in candidatosPorRenglon
            .OrderByDescending(c => c.Puntaje)
            .ThenBy(c => c.Origen.Orden.Fecha))
        {
            if (pendientePapel[candidato.Papel] <= 0)
            {
                continue;
            }

            var resta = Saldo(candidato.Origen.Linea);
            if (resta <= 0)
            {
                continue;
            }

            var cantidad = Math.Min(pendientePapel[candidato.Papel], resta);
            pendientePapel[candidato.Papel] -= cantidad;
            // Writing to consumido mutates the caller's dictionary, so this consumption persists
            // beyond this call.
            consumido[candidato.Origen.Linea.Numint] = consumido.GetValueOrDefault(candidato.Origen.Linea.Numint) + cantidad;
            asignaciones.Add((candidato.Papel, candidato.Origen.Orden, candidato.Origen.Linea, cantidad));
        }

        // No pair reached the minimum score or none had quantity left; the same label-based
        // fallback as for an invoice without priced lines applies.
        if (asignaciones.Count == 0)
        {
            return etiqueta.Length > 0
                ? AplicarOrigenEntero(lectura, candidatos, consumido, etiqueta) ?? nada
                : nada;
        }

        var imputaciones = new List<CargaFacturaImputacionDTO>();
        var sinSaldo = new List<CargaFacturaRenglonDTO>();
        // Qué pasó con cada renglón del papel: contra qué orden se imputó (y a cuánto, y a qué
        // precio frente a esa orden), o por qué no.
        var conciliacion = new List<CargaFacturaConciliacionDTO>();
        for (var i = 0; i < papel.Count; i++)
        {
            var linea = papel[i];
            var unitario = UnitarioPapel(linea);
            var nombrePapel = NombrePapel(linea);
            var aplicadas = asignaciones.Where(a => a.Papel == i).ToList();

            foreach (var asignacion in aplicadas)
            {
                // The price differs when both prices are positive and the relative gap exceeds 2%:
                // 102.50 on the paper against 100 on the order gives 0.025 and marks
                // difiere_precio, while 101.50 stays ok.
                var precioOc = PrecioEnMonedaDelPapel(asignacion.Linea, lectura);
                var difiere = precioOc is > 0 && unitario > 0
                    && Math.Abs(unitario - precioOc.Value) / precioOc.Value
                        > 0.02m;
                var origen = asignacion.Orden.Compro + " " + asignacion.Orden.Nrocom;

                // Neto is the paper's unit price times the applied quantity, rounded to two
                // decimals; the VAT rate falls back from the paper line to the origin line, then
                // to 21.
                imputaciones.Add(new CargaFacturaImputacionDTO
                {
                    Codart = asignacion.Linea.Codart,
                    Descripcion = asignacion.Linea.Descri,
                    Neto = decimal.Round(unitario * asignacion.Cantidad, 2),
                    Alicuota = linea.AlicuotaIva > 0 ? linea.AlicuotaIva
                        : asignacion.Linea.Iva > 0 ? asignacion.Linea.Iva : 21m,
                    Origen = "regla",
                    Motivo = $"Aplicado a {origen}"
                        + (asignacion.Orden.OcRaiz.Length > 0 ? $" (de la {asignacion.Orden.OcRaiz})." : "."),
                    Cantidad = asignacion.Cantidad,
                    NumintOrigen = asignacion.Linea.Numint,
                    ComproOrigen = asignacion.Orden.Compro,
                    NrocomOrigen = asignacion.Orden.Nrocom,
                    Estado = difiere ? "difiere_precio" : "ok"
                });
                conciliacion.Add(new CargaFacturaConciliacionDTO
                {
                    Papel = nombrePapel,
                    Cantidad = CantidadPapel(linea),
                    PrecioPapel = unitario,
                    Origen = origen,
                    RenglonOrigen = asignacion.Linea.Descri,
                    Aplicado = asignacion.Cantidad,
                    PrecioOc = precioOc,
                    Estado = difiere ? "difiere_precio" : "ok",
                    Detalle = difiere
                        ? $"Precio {Fmt(unitario)} en la factura y {Fmt(precioOc!.Value)} en la "
                            + $"{(asignacion.Orden.OcRaiz.Length > 0 ? asignacion.Orden.OcRaiz : origen)}."
                        : string.Empty
                });
            }

            // Whatever stays unassigned becomes a new line without origin, priced at the paper's
            // unit price; its state tells whether part of it was applied (excede_saldo) or none
            // (no_en_origen).
            var restaPapel = pendientePapel[i];
            if (restaPapel > 0)
            {
                // Solo se deja lo que queda sin origen.
                sinSaldo.Add(new CargaFacturaRenglonDTO
                {
                    Orden = linea.Orden,
                    CodigoProveedor = linea.CodigoProveedor,
                    Descripcion = linea.Descripcion,
                    Cantidad = restaPapel,
                    PrecioUnitario = unitario,
                    AlicuotaIva = linea.AlicuotaIva,
                    ImporteNeto = decimal.Round(unitario * restaPapel, 2)
                });
                conciliacion.Add(new CargaFacturaConciliacionDTO
                {
                    Papel = nombrePapel,
                    Cantidad = CantidadPapel(linea),
                    PrecioPapel = unitario,
                    Aplicado = 0,
                    Estado = aplicadas.Count > 0
                        ? "excede_saldo"
                        : "no_en_origen",
                    Detalle = aplicadas.Count > 0
                        ? restaPapel.ToString("0.##", CultureInfo.InvariantCulture) + " pasan del saldo pendiente: van sin origen."
                        : "No lo encontré en las órdenes de compra ni en los remitos pendientes del proveedor."
                });
            }
        }

        // Lines filtered out of papel (no price in invoice mode, no quantity or text in
        // delivery-note mode) pass through unchanged as lines without origin.
        sinSaldo.AddRange(lectura.Renglones.Where(r => !papel.Contains(r)));

        // Candidate orders that received no assignment contribute their OtrosCompro entries as
        // leftover headers.
        var usados = asignaciones.Select(a => a.Orden.Numero).ToHashSet();
        var cabecerasSobrantes = candidatos
            .Where(o => !usados.Contains(o.Numero))
            .SelectMany(o => o.OtrosCompro)
            .ToList();

        // The warning is added to the input reading itself, and only on this successful path.
        if (etiqueta.Length > 0)
        {
            lectura.Advertencias.Add("Orígenes elegidos " + etiqueta + ".");
        }

        return new ResultadoConciliacion(imputaciones, sinSaldo, conciliacion, cabecerasSobrantes);

        // Remaining balance of an origin line: its saldo minus what consumido holds for its
        // Numint, read afresh on each call, so it reflects assignments made earlier in the loop.
        decimal Saldo(CargaFacturaOrigenRenglonDTO renglon) =>
            renglon.Saldo - consumido.GetValueOrDefault(renglon.Numint);
    }
}
