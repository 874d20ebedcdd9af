/*
 * Builds the customer views of the online store's activity: a reminder mail for an unfinished
 * cart, a list of accounts active in a period with segment counts, the detail sheet of one
 * account, and the detail of one visit. Each public method runs its body through ConBaseAsync,
 * which hands it a database context and a company alias, and returns a DTO that carries either the
 * data or an Error. ClientesAsync and ClienteAsync load sessions for the period and for its
 * previous period, plus events, and pass them to ClientesDeAsync, which builds one row per
 * account. The period object from Rango exposes Desde, Fin and Anterior, which the queries use as
 * a half-open range.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Mail;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Mail;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// Actividad de la tienda online: qué hacen los clientes entre visita y visita. Son datos que la
/// tienda registra en su propio depósito ya cursados; esta lectura casa solo los que le tocan a esas
/// cuentas y a ese criterio, no la foto entera del depósito.
/// </summary>
public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
{
    /// <summary>
    /// Recordatorio por mail a un cliente que dejó cosas en el carrito y no terminó.
    /// </summary>
    public Task<ResponseModelDTO> RecordatorioAsync(int cuenta, TiendaRecordatorioRequestDTO pedido, CancellationToken ct = default)
        => ConBaseAsync(async (db, alias) =>
        {
            // The mail sender is checked before anything is read, so an API without mail answers
            // at once with a parameter error.
            if (!_mailSender.IsConfigured)
                return new ResponseModelDTO { Error = ServiceErrorBase.CreateParameterError("Esta API no tiene el correo configurado (Sabio Mail).") };

            // Only the first entry is used, and its Fila is read without a null check on the
            // entry. When no cart comes back, the next check sees a null Fila and answers that the
            // cart is already empty.
            var carrito = (await CarritosDeAsync(db, alias, cuenta, 1, ct)).FirstOrDefault();
            if (carrito.Fila == null)
                return new ResponseModelDTO { Error = ServiceErrorBase.CreateParameterError("El carrito de esa cuenta ya está vacío.") };
            // The address check is light: a blank value or one without '@' is rejected, so
            // "ventas" fails while "a@b" passes.
            if (string.IsNullOrWhiteSpace(carrito.Fila.Mail) || !carrito.Fila.Mail.Contains('@'))
                return new ResponseModelDTO { Error = ServiceErrorBase.CreateParameterError("La cuenta no tiene un mail cargado.") };

            var parametros = await _sistemaConfig.GetParametrosAsync(alias);
            // When SMTPSERVER is missing, smtp keeps its default value, and the blank check on
            // replyTo below turns that into the configuration error.
            parametros.TryGetValue("SMTPSERVER", out var smtp);
            var replyTo = FenriTecRemitenteHelper.ResolverReplyTo(smtp);
            if (string.IsNullOrWhiteSpace(replyTo))
                return new ResponseModelDTO { Error = ServiceErrorBase.CreateParameterError("Configurá la dirección de respuesta del correo de la empresa (parámetro SMTPSERVER).") };

            var ajustes = await _ajustes.LeerAsync(db, alias, ct);

            // A non-blank message from the request wins and is trimmed. Otherwise Mensaje builds
            // the default text from the store settings and the cart row.
            var texto = string.IsNullOrWhiteSpace(pedido.Mensaje) ? Mensaje(ajustes, carrito.Fila) : pedido.Mensaje.Trim();
            // Descriptions are fetched for every cart line, although the table below shows at most
            // 50 of them.
            var descripciones = await TiendaActividadTextos.ArticulosAsync(db, carrito.Renglones.Select(r => r.Codart), ct);
            var nombreArt = FenriTecRemitenteHelper.ResolverFromName(smtp);

            var html = new System.Text.StringBuilder();
            html.Append("<div style=\"font-family:Arial,Helvetica,sans-serif;font-size:14px;color:#1a1a1a\">");
            // Each line becomes its own HTML-encoded paragraph, so request text can't add markup.
            // With "\r\n" endings the trailing '\r' is removed by Trim. A line made only of spaces
            // is not dropped by RemoveEmptyEntries and yields an empty paragraph.
            foreach (var parrafo in texto.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                html.Append("<p>").Append(System.Net.WebUtility.HtmlEncode(parrafo.Trim())).Append("</p>");

            html.Append("<table style=\"border-collapse:collapse;margin-top:8px\">");
            // At most 50 rows are written. When an article has no description, the raw article
            // code is shown instead.
            foreach (var r in carrito.Renglones.Take(50))
                html.Append("<tr>")
                    .Append("<td style=\"padding:4px 12px 4px 0;border-bottom:1px solid #e0e0e0\">").Append(System.Net.WebUtility.HtmlEncode(descripciones.GetValueOrDefault(r.Codart) ?? r.Codart)).Append("</td>")
                    .Append("<td style=\"padding:4px 0;border-bottom:1px solid #e0e0e0;text-align:right\">").Append(TiendaActividadTextos.Cantidad(r.Cantidad)).Append("</td>")
                    .Append("</tr>");
            html.Append("</table></div>");

            var res = await _mailSender.SendAsync(new FenriTecEnviarRequestDTO
            {
                Para = carrito.Fila.Mail.Trim(),
                Asunto = "Te quedó un pedido sin confirmar en " + nombreArt,
                Cuerpo = html.ToString(),
                EsHtml = true,
                FromName = nombreArt,
                ReplyTo = replyTo,
                Empresa = alias
            }, ct);

            // The error text is chosen in order: res.Mensaje if it is not blank, then a non-empty
            // res.Error.Detail, then a fixed message.
            if (!res.Success)
                return new ResponseModelDTO { Error = ServiceErrorBase.CreateParameterError(string.IsNullOrWhiteSpace(res.Mensaje) ? (res.Error?.Detail is { Length: > 0 } detalle ? detalle : "No se pudo mandar el mail.") : res.Mensaje) };

            // The notice is logged only after a successful send. It records the trimmed address
            // and the cart row's line count and amount as JSON.
            _registro.RegistrarAviso(alias, cuenta, "mail", JsonSerializer.Serialize(new
            {
                mail = carrito.Fila.Mail.Trim(),
                renglones = carrito.Fila.Renglones,
                importe = carrito.Fila.Importe
            }));

            return new ResponseModelDTO();
        }, "el recordatorio del carrito");

    /// <summary>
    /// Lists the accounts with store activity in the period and counts how many fall in each
    /// segment.
    /// </summary>
    public Task<TiendaClientesDTO> ClientesAsync(DateTime? desde, DateTime? hasta, TiendaFiltrosDTO? filtros = null, CancellationToken ct = default)
        => ConBaseAsync(async (db, alias) =>
        {
            // Runs before the reads below so that they, the AplicarAsync calls and the later
            // _alcance check work under the requested filters.
            await FiltrarAsync(db, filtros, ct);
            var p = Rango(desde, hasta);

            (var visitas, var eventos) = await AplicarAsync(db, await VisitasDelPeriodoAsync(db, p, ct),
                await EventosDelPeriodoAsync(db, p, ConArticulos(new[] { "PEDIDO" }), ct), ct);

            // For the previous period, PEDIDO events are loaded only when _alcance.Articulos is
            // set; otherwise an empty list goes in. Only the visits are kept from the result.
            var visitasAnt = (await AplicarAsync(db, await VisitasDelPeriodoAsync(db, p.Anterior, ct),
                _alcance.Articulos == null ? [] : await EventosDelPeriodoAsync(db, p.Anterior, ConArticulos(new[] { "PEDIDO" }), ct), ct)).Visitas;
            var clientes = await ClientesDeAsync(db, p, visitas, visitasAnt, eventos, ct);

            // Accounts in the store right now come first, then the rest by most recent visit.
            // Segments maps each segment label to its number of accounts.
            return new TiendaClientesDTO
            {
                Clientes = clientes.OrderByDescending(c => c.EnLaTienda).ThenByDescending(c => c.UltimaVisita).ToList(),
                Segmentos = clientes.GroupBy(c => c.Segmento).ToDictionary(g => g.Key, g => g.Count())
            };
        }, "los clientes de la tienda");

    /// <summary>
    /// Una fila por cuenta con visitas o eventos en el período: sus números, si está ahora en la
    /// tienda y su segmento: «nuevo» si nunca había entrado antes del período, «vuelve» si entró
    /// también en el período anterior y «recupera» si había entrado antes pero no en ese.
    /// </summary>
    private static async Task<List<TiendaClienteFilaDTO>> ClientesDeAsync(SabioDbContext.SabioDbContext db, Periodo p,
        List<B2b_SesionesModel> visitas, List<B2b_SesionesModel> visitasAnt, List<Ev> eventos, CancellationToken ct)
    {
        // Account ids come from both sessions and events. Null accounts are dropped and duplicates
        // are merged, so an account with only events still gets a row.
        var ids = visitas.Where(v => v.Ctacte is not null).Select(v => v.Ctacte!.Value)
            .Concat(eventos.Where(e => e.Cuenta is not null).Select(e => e.Cuenta!.Value)).Distinct().ToList();
        // An empty id list returns at once, so no lookup queries run.
        if (ids.Count == 0) return [];
        var cuentas = await TiendaActividadTextos.CuentasAsync(db, ids.Select(c => (int?)c), ct);
        var vendedores = await TiendaActividadTextos.VendedoresAsync(db, cuentas.Values.Select(c => (short?)c.Vendedor), ct);
        var antes = new HashSet<int>();
        var carrito = new Dictionary<int, int>();
        // Ids are queried in chunks to keep each Contains list bounded. For example, if Tramo were
        // 500, then 1,200 ids would take three rounds for each query.
        foreach (var tramo in ids.Chunk(Tramo))
        {
            // Collects accounts with any session that started before the period, of any age.
            // Accounts missing from this set are segmented as "nuevo".
            antes.UnionWith(await db.B2b_Sesiones.AsNoTracking().Where(s => s.Ctacte != null && tramo.Contains(s.Ctacte.Value) && s.Inicio < p.Desde)
                .Select(s => s.Ctacte!.Value).Distinct().ToListAsync(ct));
            // Counts cart lines per client. An account with no cart gets 0 from GetValueOrDefault
            // later.
            foreach (var g in await db.Carrito.AsNoTracking().Where(c => tramo.Contains(c.Cliente))
                         .GroupBy(c => c.Cliente).Select(g => new { g.Key, Renglones = g.Count() }).ToListAsync(ct))
                carrito[g.Key] = g.Renglones;
        }
        // Sums the Pedidos field over each account's sessions in the previous period.
        var anteriores = visitasAnt.Where(v => v.Ctacte is not null).GroupBy(v => v.Ctacte!.Value).ToDictionary(g => g.Key, g => g.Sum(v => v.Pedidos));
        // Uses local time. For example, with MinutosVisita at 15 and the clock at 10:30, a session
        // counts as "in the store" when its Ultimo is at 10:15 or later.
        var limite = DateTime.Now.AddMinutes(-TiendaActividadTextos.MinutosVisita);

        // Ids with no matching account record are left out of the result.
        return ids.Where(cuentas.ContainsKey).Select(id =>
        {
            var c = cuentas[id];
            var suyas = visitas.Where(v => v.Ctacte == id).ToList();
            var pedidos = eventos.Where(e => e.Cuenta == id && e.Tipo == "PEDIDO").ToList();
            // Segments are traced like this: no session before Desde gives "nuevo"; an earlier
            // session plus one in the previous period gives "vuelve"; an earlier session but none
            // in the previous period gives "recupera". VisitasVendedor counts only sessions with
            // Tipusu 2.
            return new TiendaClienteFilaDTO
            {
                Cuenta = id, Codigo = c.Numero, Nombre = c.Nombre ?? "", Mail = c.Mail, Telefono = c.Telefono,
                Vendedor = vendedores.GetValueOrDefault(c.Vendedor),
                Visitas = suyas.Count, VisitasVendedor = suyas.Count(v => v.Tipusu == 2),
                UltimaVisita = suyas.Count == 0 ? null : suyas.Max(v => v.Ultimo),
                PrimeraVisita = suyas.Count == 0 ? null : suyas.Min(v => v.Inicio),
                Pedidos = pedidos.Count, Importe = pedidos.Sum(e => e.Importe ?? 0),
                PedidosAnterior = anteriores.GetValueOrDefault(id),
                Busquedas = suyas.Sum(v => v.Busque), Vistos = suyas.Sum(v => v.Vistos), Agregados = suyas.Sum(v => v.Agrega),
                CarritoRenglones = carrito.GetValueOrDefault(id),
                EnLaTienda = suyas.Any(v => v.Ultimo >= limite),
                Segmento = !antes.Contains(id) ? "nuevo" : visitasAnt.Any(v => v.Ctacte == id) ? "vuelve" : "recupera",
            };
        }).ToList();
    }

    /// <summary>
    /// Ficha de una cuenta en la tienda: sus últimas visitas, los artículos que miró o pidió, lo que buscó,
    /// lo que tiene en el carrito y la actividad por día del período.
    /// </summary>
    public Task<TiendaClienteFichaDTO> ClienteAsync(int cuenta, DateTime? desde, DateTime? hasta, CancellationToken ct = default)
        => ConBaseAsync(async (db, alias) =>
        {
            var p = Rango(desde, hasta);
            // Sessions are kept when Inicio is on or after Desde and before Fin, so a session that
            // starts exactly at Fin belongs to the next period.
            var visitas = await db.B2b_Sesiones.AsNoTracking().Where(s => s.Ctacte == cuenta && s.Inicio >= p.Desde && s.Inicio < p.Fin).ToListAsync(ct);
            var visitasAnt = await db.B2b_Sesiones.AsNoTracking().Where(s => s.Ctacte == cuenta && s.Inicio >= p.Anterior.Desde && s.Inicio < p.Anterior.Fin).ToListAsync(ct);
            // Events are limited to this account and to the five listed types; the later sections
            // each pick the types they need.
            var eventos = await EventosDelPeriodoAsync(db, p, new[] { "PEDIDO", "FICHA", "AGREGA", "QUITA", "BUSQUEDA" }, ct, cuenta);

            // Only one account id can reach ClientesDeAsync here, so at most one row comes back.
            var fila = (await ClientesDeAsync(db, p, visitas, visitasAnt, eventos, ct)).FirstOrDefault();
            if (fila == null)
            {
                // cuenta sin actividad en el período: igual se abre la ficha
                var cuentas = await TiendaActividadTextos.CuentasAsync(db, [cuenta], ct);
                var c = cuentas.GetValueOrDefault(cuenta);
                if (c == null)
                    return new TiendaClienteFichaDTO { Error = ServiceErrorBase.CreateNotFoundError("No existe esa cuenta.") };
                // The fallback row leaves all counters at their defaults and marks the account as
                // "ocasional", a label ClientesDeAsync never produces.
                fila = new TiendaClienteFilaDTO { Cuenta = cuenta, Codigo = c.Numero, Nombre = c.Nombre, Mail = c.Mail, Telefono = c.Telefono, Segmento = "ocasional" };
            }

            // The last 30 sessions by Numero, taken regardless of the period's dates.
            var ultimas = await db.B2b_Sesiones.AsNoTracking().Where(s => s.Ctacte == cuenta).OrderByDescending(s => s.Numero).Take(30).ToListAsync(ct);
            // Order lines are fetched through the Numint of each PEDIDO event.
            var renglones = await RenglonesAsync(db, eventos.Where(e => e.Tipo == "PEDIDO").Select(e => e.Numint), ct);
            var carrito = await db.Carrito.AsNoTracking().Where(c => c.Cliente == cuenta).ToListAsync(ct);
            var descripciones = await TiendaActividadTextos.ArticulosAsync(db, carrito.Select(c => c.Codart), ct);

            // Articles are ranked by orders, then added-to-cart, then sheet views, and only the
            // top 30 are kept. A cart line's Fecha stays null when either its date or its hour is
            // null.
            return new TiendaClienteFichaDTO
            {
                Cliente = fila,
                Visitas = await TiendaActividadTextos.VisitasAsync(db, ultimas, null, ct),
                Articulos = (await ArticulosDeAsync(db, eventos, renglones, ct))
                    .OrderByDescending(a => a.Pedidos).ThenByDescending(a => a.Agregados).ThenByDescending(a => a.Fichas).Take(30).ToList(),
                Busquedas = Busquedas(eventos).OrderByDescending(b => b.Ultima).Take(30).ToList(),
                Carrito = carrito.Select(c => new TiendaCarritoRenglonDTO
                {
                    Codart = c.Codart.Trim(), Descripcion = descripciones.GetValueOrDefault(c.Codart.Trim()),
                    Cantidad = c.Cantid ?? 0, Fecha = c.Fecha?.Date + c.Hora
                }).ToList(),
                Dias = Dias(p, visitas, eventos)
            };
        }, "la ficha del cliente en la tienda");

    /// <summary>Una visita a la tienda con sus eventos.</summary>
    public Task<TiendaVisitaDetalleDTO> VisitaAsync(int numero, CancellationToken ct = default)
        => ConBaseAsync(async (db, alias) =>
        {
            var visita = await db.B2b_Sesiones.AsNoTracking().FirstOrDefaultAsync(s => s.Numero == numero, ct);
            if (visita == null)
                return new TiendaVisitaDetalleDTO { Error = ServiceErrorBase.CreateNotFoundError("Esa visita ya no está en el registro.") };

            // Events come in Numero order and are capped at 2000 for the visit.
            var eventos = await db.B2b_Eventos.AsNoTracking().Where(e => e.Sesion == numero).OrderBy(e => e.Numero).Take(2000).ToListAsync(ct);
            // Gives EventosAsync the session each event belongs to, keyed by the session number.
            var visitas = new Dictionary<int, B2b_SesionesModel> { [numero] = visita };
            return new TiendaVisitaDetalleDTO
            {
                Visita = (await TiendaActividadTextos.VisitasAsync(db, [visita], null, ct))[0],
                Eventos = await TiendaActividadTextos.EventosAsync(db, eventos, visitas, ct)
            };
        }, "la visita");
}
