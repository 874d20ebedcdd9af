using System.Globalization;
using System.Text;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Repartos;
using SabioDbContext;

namespace SabioAPI.Services.Mail
{
    /// <summary>
    /// Avisa por mail al cliente y al vendedor cuando el estado de sus pedidos pasa a
    /// "en viaje" o "entregado" por un cambio en el reparto.
    ///
    /// Es solo un aviso: nunca tumba el guardado del reparto. Cualquier fallo de datos o
    /// de mail se traga y se loguea.
    /// </summary>
    internal static class PedidoEstadoEntregaMail
    {
        /// <summary>Casilla a la que se desvía todo cuando "Desviar mails a pruebas" está encendido.</summary>
        internal const string CasillaDebug = "pruebas@casilla.example";

        /// <summary>
        /// Entrada pública. <paramref name="idsPedido"/> son los <c>Movnocontables.Numint</c>
        /// de los pedidos del reparto; <paramref name="estadoPedido"/> es el estado POR
        /// PEDIDO que dejó el cambio (<c>V_RepartosModel.Numef</c>).
        ///
        /// Nunca tumba al llamador: cualquier fallo se traga y se loguea.
        /// </summary>
        public static async Task NotificarAsync(
            SabioDbContext.SabioDbContext db,
            string alias,
            IReadOnlyList<int> idsPedido,
            short? estadoPedido,
            bool desviarAPruebas)
        {
            // This catch is what keeps saving the route safe from any failure here, including
            // reading parameters.
            try
            {
                await NotificarInternoAsync(db, alias, idsPedido, estadoPedido, desviarAPruebas);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "PedidoEstadoEntregaMail: fallo general alias {Alias}", alias);
            }
        }

        private static async Task NotificarInternoAsync(
            SabioDbContext.SabioDbContext db,
            string alias,
            IReadOnlyList<int> idsPedido,
            short? estadoPedido,
            bool desviarAPruebas)
        {
            // A missing state cannot be mapped to a notice, and an empty list has nothing to send,
            // so both end before any database query.
            if (idsPedido == null || idsPedido.Count == 0 || !estadoPedido.HasValue)
            {
                MyLogger.logger.Warning("PedidoEstadoEntregaMail: no hay pedidos a avisar (ids={Count}, estado={Estado}) alias {Alias}", idsPedido?.Count ?? 0, estadoPedido, alias);
                return;
            }

            /* Los códigos de estado salen del parámetro ESTADOSREP del alias.
               Si ese parámetro no está activo, no se avisa a nadie. */
            List<ParametrosModel> parametros = await db.Parametros.AsNoTracking().ToListAsync();
            // The code is matched trimmed and case-insensitive, so stored padding or casing does
            // not turn notices off.
            ParametrosModel pEstados = parametros.FirstOrDefault(p => string.Equals((p.Codigo ?? "").Trim(), "ESTADOSREP", StringComparison.OrdinalIgnoreCase));
            EstadosRepartoConfig.Config cfg = EstadosRepartoConfig.Leer(pEstados);
            // An absent ESTADOSREP row gives a config that the reader decides on; only an active
            // config lets notices go out.
            if (!cfg.Activo)
            {
                MyLogger.logger.Warning("PedidoEstadoEntregaMail: ESTADOSREP inactivo, alias {Alias}", alias);
                return;
            }

            string tipo;
            string tituloEstado;
            // If both configured codes were equal, the "en viaje" branch would win, because it is
            // checked first.
            if (estadoPedido == cfg.PedidoEnViaje)
            {
                tipo = "en-viaje";
                tituloEstado = "en viaje";
            }
            else if (estadoPedido == cfg.PedidoEntregado)
            {
                tipo = "entregado";
                tituloEstado = "entregado";
            }
            else
            {
                // Any other state, such as one between those two, sends nothing on purpose.
                MyLogger.logger.Warning("PedidoEstadoEntregaMail: el estado {Estado} no es en viaje ni entregado, no se avisa", estadoPedido);
                return;
            }

            ParametrosModel pSmtp = parametros.FirstOrDefault(p => string.Equals((p.Codigo ?? "").Trim(), "SMTPSERVER", StringComparison.OrdinalIgnoreCase));
            string replyTo = FenriTecRemitenteHelper.ResolverReplyTo(pSmtp);
            // Without a configured reply address, replies go to the fixed support mailbox.
            if (string.IsNullOrWhiteSpace(replyTo)) replyTo = "soporte@remitente.example";
            string fromName = FenriTecRemitenteHelper.ResolverFromName(pSmtp);
            FenriTecParametrosHelper ph = new FenriTecParametrosHelper(replyTo, fromName);

            /* Pedidos repetidos en el payload no van dos veces. */
            foreach (int idPedido in idsPedido.Distinct())
            {
                // Each order is isolated: one order failing to load or build only skips that
                // order, and the rest of the route still gets notified.
                try
                {
                    await NotificarPedidoAsync(db, ph, idPedido, tipo, tituloEstado, desviarAPruebas);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "PedidoEstadoEntregaMail: fallo avisando pedido {Id}", idPedido);
                }
            }
        }

        /* ── por pedido ─────────────────────────────────────────────── */

        private static async Task NotificarPedidoAsync(
            SabioDbContext.SabioDbContext db,
            FenriTecParametrosHelper ph,
            int idPedido,
            string tipo,
            string tituloEstado,
            bool desviarAPruebas)
        {
            /* V_RepartosModel trae una fila por línea del pedido. La cabecera (remito,
               transporte, vendedor) viene repetida en todas, así que se toma de la
               primera fila. */
            List<V_RepartosModel> filas = await db.V_Repartos.AsNoTracking().Where(r => r.Idpedido == idPedido).ToListAsync();

            /* Destinatarios: el cliente y el vendedor del pedido. Salen de la vista del
               reparto y, si el pedido no figura ahí, de Movnocontables. El mail del
               cliente sale de su cuenta. */
            int ctacte;
            // These values come from the view row when present and from the order header
            // otherwise, so both sources must fill all three before the mail is built.
            short vended;
            V_RepartosModel? first = null;
            string comprobante;
            if (filas.Count > 0)
            {
                first = filas[0];
                ctacte = first.Ctacte;
                vended = first.Vended;
                comprobante = (first.Compro + " " + first.Nrocom).Trim();
            }
            else
            {
                MovnocontablesModel? cab = await db.Movnocontables.AsNoTracking()
                    .FirstOrDefaultAsync(m => m.Numint == idPedido);
                if (cab == null)
                {
                    MyLogger.logger.Warning("PedidoEstadoEntregaMail: no está el pedido {Id} para armar el aviso", idPedido);
                    return;
                }
                ctacte = cab.Ctacte;
                vended = cab.Vended;
                comprobante = (cab.Compro + " " + cab.Nrocom).Trim();
            }

            // A zero or negative account or salesperson number is treated as none and skips the
            // query.
            string? mailCliente = ctacte > 0
                ? await db.Cuentas.AsNoTracking().Where(c => c.Numint == ctacte).Select(c => c.Mail).FirstOrDefaultAsync()
                : null;

            string? mailVendedor = vended > 0
                ? await db.Vendedores.AsNoTracking().Where(v => v.Numero == vended).Select(v => v.Mail).FirstOrDefaultAsync()
                : null;

            /* Cliente y vendedor reciben cada uno SU aviso. Un mail del vendedor que ya
               figura como mail del cliente no se agrega de nuevo: queda un solo aviso. */
            List<(string Rol, string Mail)> destinatarios = new List<(string Rol, string Mail)>();
            // Client addresses go in first, so an address shared with the salesperson keeps the
            // client role and the client wording.
            foreach (string mail in PartirMails(mailCliente)) destinatarios.Add(("cliente", mail));
            foreach (string mail in PartirMails(mailVendedor))
                if (!destinatarios.Any(d => string.Equals(d.Mail, mail, StringComparison.OrdinalIgnoreCase)))
                    destinatarios.Add(("vendedor", mail));

            /* Modo pruebas: si ninguno de los dos tenía mail, manda a la casilla de debug.
               Con el modo apagado y sin destinatarios, no hay a quién avisar: sale. */
            if (destinatarios.Count == 0)
            {
                if (desviarAPruebas) destinatarios.Add(("cliente", ""));
                else
                {
                    MyLogger.logger.Warning("PedidoEstadoEntregaMail: pedido {Id} sin mail de cliente ni vendedor", idPedido);
                    return;
                }
            }

            string asunto = tipo == "entregado"
                ? $"Pedido {comprobante} entregado"
                : $"Pedido {comprobante} en viaje";

            foreach ((string rol, string mail) dest in destinatarios)
            {
                // A missing view row means the data came from Movnocontables, which has no trip or
                // goods details, so only the short message can be built.
                string html = first != null
                    ? ArmarHtml(filas, first, tituloEstado, dest.rol, tipo)
                    : ArmarHtmlMinimo(comprobante, tituloEstado, dest.rol, tipo);

                (string destinoFinal, string asuntoFinal, string cuerpoFinal) =
                    FenriTecPruebasHelper.Resolver(desviarAPruebas, dest.mail, asunto, html, desviarAPruebas ? CasillaDebug : null, true);

                /* SendFenriTec devuelve "OK" o el motivo del fallo, no lanza. */
                string res = await Task.Run(() => FuncionesComunes.SendFenriTec(
                    ph, destinoFinal, "", "", asuntoFinal, cuerpoFinal, "", null, "", true)).ConfigureAwait(false);

                // Any reply other than the exact text "OK" counts as a failure and is only logged;
                // the remaining recipients are still tried.
                if (res != "OK")
                    MyLogger.logger.Warning("PedidoEstadoEntregaMail: no salió el aviso del pedido {Id} a {Destino}. {Motivo}",
                        idPedido, string.IsNullOrWhiteSpace(dest.mail) ? destinoFinal : dest.mail, res);
            }
        }

        /// <summary>
        /// Los mails sueltos que hayan quedado pegados separados por coma o punto y coma.
        /// Cada parte pasa igual por el filtro, así no entra nada que no parezca una casilla.
        /// </summary>
        private static IEnumerable<string> PartirMails(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) yield break;

            // Semicolons become commas so that one split handles both separators; empty pieces
            // such as from "a@x;;b@y" are dropped.
            foreach (string parte in raw.Replace(';', ',').Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string limpio = parte.Trim();
                // Only a pieces containing "@" pass. This is a loose filter, not full address
                // validation.
                if (limpio.Contains('@')) yield return limpio;
            }
        }

        private static string ArmarHtmlMinimo(string comprobante, string tituloEstado, string rol, string tipo)
        {
            string saludo = rol == "vendedor"
                ? $"El pedido <strong>{Enc(comprobante)}</strong> quedó <strong>{Enc(tituloEstado)}</strong>."
                : tipo == "entregado"
                    ? $"Tu pedido <strong>{Enc(comprobante)}</strong> fue entregado."
                    : $"Tu pedido <strong>{Enc(comprobante)}</strong> ya está en viaje.";

            return "<div style='font-family:-apple-system,BlinkMacSystemFont,\"Segoe UI\",Roboto,sans-serif;max-width:640px;margin:0 auto;padding:24px;'>"
                + $"<h2>{(tipo == "entregado" ? "Pedido entregado" : "Pedido en viaje")}</h2>"
                + $"<p style='color:#444;font-size:15px;'>{saludo}</p>"
                + "<p style='color:#888;font-size:12px;'>Aviso automático de MelvaZa.</p></div>";
        }

        private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

        /* ── armado del correo ──────────────────────────────────────── */

        private static string ArmarHtml(List<V_RepartosModel> filas, V_RepartosModel first, string tituloEstado, string rol, string tipo)
        {
            // The notice time uses the server's local clock.
            DateTime ahora = DateTime.Now;

            /* Bultos: la vista repite el pedido por cada ítem, así que se cuentan los
               distintos. */
            int bultos = filas.Select(x => x.Bulto).Distinct().Count();

            /* Peso por bulto: si el bulto no trae peso propio, se suma el de sus ítems. */
            decimal pesoTotal = filas
                .GroupBy(x => x.Bulto)
                .Sum(b =>
                {
                    // A bundle's own weight wins when non-zero; only a zero or null weight falls
                    // back to the item sum. Example: bundle weight null, items 2 × 1.5 and 1 × 3
                    // give 6.
                    decimal pesoBulto = b.First().Peso_Bulto ?? 0;
                    // The bundle weight is read from the first row of the group, because every row
                    // of the same bundle repeats it; summing it per row would multiply it by the
                    // item count.
                    return pesoBulto != 0 ? pesoBulto : b.Sum(x => (x.Peso ?? 0) * (x.Cantid ?? 0));
                });
            // Volume has no per-bundle value, so it is always the item volume times quantity.
            // Example: 4 units of 0.25 give 1.
            decimal volTotal = filas.Sum(x => (x.Volumen ?? 0) * (x.Cantid ?? 0));

            string domici = string.Join(" ", new[] { first.Domici, first.Barrio, first.Localidad, first.Provincia, first.Codpos }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // The literal colon is escaped because a TimeSpan custom format needs it; the result
            // is 24-hour style.
            string hora = first.Hora?.ToString(@"hh\:mm") ?? "";
            string fechaViaje = first.Fecha.ToString("dd/MM/yyyy", Cultura);
            string fechaPedido = first.Fecha_Pedido?.ToString("dd/MM/yyyy", Cultura) ?? "—";

            /* Código de entrega del pedido, armado desde su numint. */
            string codigoEntrega = first.Idpedido is > 0 ? CodigoEntregaHelper.DesdeNumint(first.Idpedido.Value) : "";

            string saludo = rol == "vendedor"
                ? $"El pedido de tu cliente <strong>{Enc(first.Cliente)}</strong> quedó <strong>{Enc(tituloEstado)}</strong>."
                : tipo == "entregado"
                    ? $"Tu pedido <strong>{Enc(first.Compro)} {Enc(first.Nrocom)}</strong> fue entregado."
                    : $"Tu pedido <strong>{Enc(first.Compro)} {Enc(first.Nrocom)}</strong> ya está en viaje hacia el domicilio.";

            // Every text value from the database goes through Enc, either directly or through
            // Tabla; only the fixed markup and the already encoded greeting are appended raw.
            StringBuilder b = new StringBuilder();
            b.Append("<div style='font-family:-apple-system,BlinkMacSystemFont,\"Segoe UI\",Roboto,sans-serif;max-width:640px;margin:0 auto;padding:24px;color:#1a1a1a;'>");
            b.Append("<h2 style='margin:0 0 8px;font-size:22px;'>");
            b.Append(tipo == "entregado" ? "Pedido entregado" : "Pedido en viaje");
            b.Append("</h2>");
            b.Append("<p style='color:#444;font-size:15px;line-height:1.5;'>").Append(saludo).Append("</p>");

            /* Pedido */
            b.Append(Tabla(
                ("Pedido", first.Compro + " " + first.Nrocom),
                ("Estado", tituloEstado.ToUpperInvariant()),
                ("Aviso", ahora.ToString("dd/MM/yyyy HH:mm", Cultura)),
                ("Fecha del pedido", fechaPedido),
                ("Cliente", first.Cliente),
                ("CUIT", first.Cuit),
                ("Atención", first.Atenci),
                ("Domicilio", domici),
                ("Teléfono", first.Telefo),
                ("Móvil", first.Movil),
                ("Código de entrega", codigoEntrega)));

            /* Viaje */
            b.Append("<h3 style='margin:24px 0 8px;font-size:16px;'>Viaje</h3>");
            b.Append(Tabla(
                ("Reparto Nº", first.Numero.ToString(Cultura)),
                ("Fecha / hora de salida", (fechaViaje + " " + hora).Trim()),
                ("Estado del viaje", first.Nombre_Estado),
                ("Chofer", first.Nombre_Chofer),
                ("DNI chofer", first.Dni_Chofer),
                ("Vehículo", first.Descri_Vehiculo),
                ("Patente chasis", first.Patcha),
                ("Patente acoplado", first.Patalo),
                ("Transporte", first.Nombre_Transporte),
                ("Tel. transporte", first.Telefono_Transporte),
                ("Vendedor", first.Nombre_Vendedor),
                ("Bultos", bultos.ToString(Cultura)),
                ("Peso", pesoTotal == 0 ? "" : pesoTotal.ToString("N2", Cultura)),
                ("Volumen", volTotal == 0 ? "" : volTotal.ToString("N2", Cultura)),
                ("Remito", string.IsNullOrWhiteSpace(first.Compro_Remito) ? "" : first.Compro_Remito + " " + first.Nrocom_Remito),
                ("Observación del viaje", first.Observ),
                ("Observación del pedido", first.Obsolmedorn_Pedido)));

            /* Mercadería: agrupada por producto. */
            var items = filas
                .GroupBy(x => new { x.Codart, x.Descri })
                .Select(g => new { g.Key.Codart, g.Key.Descri, Cant = g.Sum(x => x.Cantid ?? 0) })
                .Where(x => !string.IsNullOrWhiteSpace(x.Codart) || x.Cant != 0)
                .Take(40)
                .ToList();

            // With no listable goods, the whole section and its header are left out.
            if (items.Count > 0)
            {
                b.Append("<h3 style='margin:24px 0 8px;font-size:16px;'>Mercadería</h3>");
                b.Append("<table style='width:100%;border-collapse:collapse;font-size:13px;'>");
                b.Append("<tr style='background:#f4f4f5;text-align:left;'>");
                b.Append("<th style='padding:8px;border-bottom:1px solid #e5e5e5;'>Código</th>");
                b.Append("<th style='padding:8px;border-bottom:1px solid #e5e5e5;'>Descripción</th>");
                b.Append("<th style='padding:8px;border-bottom:1px solid #e5e5e5;text-align:right;'>Cantidad</th></tr>");
                foreach (var it in items)
                {
                    b.Append("<tr><td style='padding:8px;border-bottom:1px solid #f0f0f0;'>").Append(Enc(it.Codart)).Append("</td>");
                    b.Append("<td style='padding:8px;border-bottom:1px solid #f0f0f0;'>").Append(Enc(it.Descri)).Append("</td>");
                    // Quantities use two decimals in es-AR format, so 1234.5 shows as "1.234,50".
                    b.Append("<td style='padding:8px;border-bottom:1px solid #f0f0f0;text-align:right;'>").Append(it.Cant.ToString("N2", Cultura)).Append("</td></tr>");
                }
                b.Append("</table>");
            }

            b.Append("<p style='color:#888;font-size:12px;margin-top:24px;'>Aviso automático de MelvaZa. ");
            b.Append(rol == "vendedor" ? "Te llega porque figurás como vendedor del pedido." : "Te llega porque figurás como cliente del pedido.");
            b.Append("</p></div>");

            return b.ToString();
        }

        /// <summary>Tabla de dos columnas, saltea las filas vacías.</summary>
        private static string Tabla(params (string Campo, string Dato)[] filas)
        {
            StringBuilder b = new StringBuilder();
            b.Append("<table style='width:100%;border-collapse:collapse;font-size:14px;'>");
            foreach ((string campo, string dato) in filas)
            {
                // Blank data hides the whole row, label included, so optional fields never show
                // empty.
                if (string.IsNullOrWhiteSpace(dato)) continue;
                b.Append("<tr>");
                b.Append("<td style='padding:6px 8px;color:#666;width:38%;vertical-align:top;border-bottom:1px solid #f0f0f0;'>").Append(Enc(campo)).Append("</td>");
                b.Append("<td style='padding:6px 8px;border-bottom:1px solid #f0f0f0;'>").Append(Enc(dato)).Append("</td></tr>");
            }
            b.Append("</table>");
            return b.ToString();
        }

        /// <summary>
        /// Null becomes empty text so that the callers can pass nullable view columns directly.
        /// </summary>
        private static string Enc(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
    }
}
