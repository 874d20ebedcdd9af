using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// Cálculos de las pestañas de Actividad sobre el spool. Se queda con los EVENTOS (lo ya filtrado
/// por fecha y por cuenta) y CALCULA los totales, las listas y las comparaciones contra los
/// períodos anteriores.
/// </summary>
public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
{
    public Task<TiendaAjustesDTO> GrabarAjustesAsync(TiendaAjustesDTO nuevos, CancellationToken ct = default)
    {
        return ConBaseAsync<TiendaAjustesDTO>(async (db, alias) =>
        {
            TiendaAjustesDTO guardado = await _ajustes.GrabarAsync(db, alias, nuevos, ct);
            return await ConConteosAsync(db, guardado, ct);
        }, "los ajustes del registro");
    }

    /// <summary>
    /// El importe del carrito de esas cuentas (todas, sin lista): el ya valorizado y, de los que
    /// falten, hasta <see cref="MaxPorTanda"/> por pedido con el comprobante de la tienda; los demás
    /// quedan sin importe hasta el pedido siguiente.
    /// </summary>
    public Task<TiendaCarritosImportesDTO> ImportesAsync(List<int> cuentas, CancellationToken ct = default)
        => ConBaseAsync(async (db, alias) =>
        {
            var carritos = (await CarritosDeAsync(db, alias, null, 0, ct))
                .Where(c => cuentas == null || cuentas.Contains(c.Fila.Cuenta)).ToList();
            string compro = carritos.Any(c => c.Valor == null) ? await ConseguirCompro(db, ct) : null;
            var dto = new TiendaCarritosImportesDTO();
            int tanda = 0;
            foreach (var c in carritos)
            {
                var valor = c.Valor ?? (tanda++ < MaxPorTanda ? await ValorizarAsync(alias, compro, c.Fila.Cuenta, c.Renglones) : null);
                dto.Importes.Add(new TiendaCarritoImporteDTO { Cuenta = c.Fila.Cuenta, Importe = valor?.Total });
            }
            return dto;
        }, "los importes de los carritos");

    // ------------------------------------------------------------------ ajustes

    /// <summary>Los ajustes con los conteos del alcance — cuántos eventos y visitas hay en el registro.</summary>
    private static async Task<TiendaAjustesDTO> ConConteosAsync(SabioDbContext.SabioDbContext db, TiendaAjustesDTO aj, CancellationToken ct)
    {
        // Excluded accounts missing from the lookup still get a name below, "Cuenta {c}", so the
        // name list always matches the id list one to one.
        Dictionary<int, TiendaCuentaInfo> cuentas = await TiendaActividadTextos.CuentasAsync(db, aj.CuentasExcluidas.Select(c => (int?)c), ct);
        // A new DTO is built rather than filling the saved one, and the lists are copied, so the
        // returned object shares no lists with the stored settings.
        var det = new TiendaAjustesDTO
        {
            MesesEventos = aj.MesesEventos,
            MesesVisitas = aj.MesesVisitas,
            RegistrarVendedores = aj.RegistrarVendedores,
            CuentasExcluidas = aj.CuentasExcluidas.ToList(),
            CuentasExcluidasNombres = aj.CuentasExcluidas.Select(c => cuentas.TryGetValue(c, out TiendaCuentaInfo f) ? f.Nombre : $"Cuenta {c}").ToList(),
            IpsExcluidas = aj.IpsExcluidas.ToList(),
            MensajeRecordatorio = aj.MensajeRecordatorio ?? "Hola {cliente}: te quedaron {renglones} artículos en el carrito de la tienda ({importe}). Cuando quieras, entrá con tu usuario y confirmá el pedido.",
        };
        det.Eventos = await db.B2b_Eventos.AsNoTracking().CountAsync(ct);
        det.Visitas = await db.B2b_Sesiones.AsNoTracking().CountAsync(ct);
        // Cast to nullable so an empty registry yields null instead of MinAsync throwing on no
        // elements.
        det.Desde = await db.B2b_Eventos.AsNoTracking().MinAsync(e => (DateTime?)e.Fecha, ct);
        return det;
    }

    // ------------------------------------------------------------------ privados

    /// <summary>
    /// Valorizados por huella de carrito. Un carrito entero puede tener cientos de renglones y se
    /// repite en muchas visitas (cada vez que se recorre mientras el carrito no cambia), y la huella
    /// solo depende de los renglones — no de la fecha, el cliente ni la actividad. Se calcula una vez
    /// por huella y se comparte entre hilos. Un cupón distinto da otra huella y se vuelve a valorizar.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Valorizado> Valorizados
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Web defaults read camelCase property names without regard to case.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json
        = new(System.Text.Json.JsonSerializerDefaults.Web);

    private static readonly string[] TiposDeNegocio =
        ["BUSQUEDA", "FICHA", "AGREGA", "QUITA", "RECHAZO", "PEDIDO", "FALLIDO", "CANTIDAD"];

    private static TiendaArticuloFilaDTO Fila(Dictionary<string, TiendaArticuloFilaDTO> porArticulo, string codart)
    {
        // Creates the row on first sight of an article, so every later event for that codart
        // accumulates into the same row.
        if (!porArticulo.TryGetValue(codart, out TiendaArticuloFilaDTO? f))
            porArticulo[codart] = f = new TiendaArticuloFilaDTO { Codart = codart };
        return f;
    }

    private sealed record Valorizado(string Huella, decimal Total, decimal DescuentoGeneral,
        Dictionary<string, (decimal Importe, decimal BonifPct)> Lineas);
    private sealed record FilaCarrito(int Cliente, string Codart, decimal Cantidad, DateTime? Fecha);
    private sealed record Periodo(DateTime Desde, DateTime Hasta)
    {
        /// <summary>
        /// Hasta is inclusive, so the exclusive end is the next day; query with Fecha &lt; Fin so
        /// events late on the last day still count.
        /// </summary>
        public DateTime Fin => Hasta.AddDays(1);
        /// <summary>
        /// Both ends count: a period from the 1st to the 7th has 7 days, not 6.
        /// </summary>
        public int Dias => (Hasta - Desde).Days + 1;
        /// <summary>
        /// The previous period has the same length and ends the day before Desde: 8th–14th gives
        /// 1st–7th, so comparisons use equal spans.
        /// </summary>
        public Periodo Anterior => new(Desde.AddDays(-Dias), Desde.AddDays(-1));
    }
    private sealed record Ev(long Numero, int? Sesion, DateTime Fecha, string? Tipo, int? Cuenta, string? Codart, decimal? Cantidad, decimal? Importe, int? Numint, string? Texto, int? Resultado, string? Datos);
    private sealed partial record Renglon(int Numint, string Codart, decimal Cantidad, decimal Importe);
}
