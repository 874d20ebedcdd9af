using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Comunes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Los links de pago de la tienda, para quien VENDE. En la tienda un link de pago es un
    /// borrador de pedido: el cliente lo paga desde su checkout y el pago lo pasa a pedido,
    /// que a su vez pasa al ERP.
    /// </summary>
    public sealed class TiendanubeLinksService : TiendanubeServicioBase, ITiendanubeLinksService
    {
        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        // Solo para guardar: camelCase.
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        // El archivo se puede guardar desde dos pedidos a la vez, así que el ciclo
        // leer-modificar-guardar va de a uno por tienda.
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Turnos = new(StringComparer.OrdinalIgnoreCase);

        // Cuándo y por dónde se mandó un link.
        private sealed class Envio
        {
            public DateTime Fecha { get; set; }
            public string Canal { get; set; } = string.Empty;
        }

        public TiendanubeLinksService(
            IHttpContextAccessor httpContextAccessor,
            TiendanubeApp app,
            TiendanubeConexiones conexiones,
            TiendanubeMapa mapa,
            TiendanubeActividad actividad,
            IAgendaMailer mailer,
            ITiendanubePedidosService pedidos)
            : base(httpContextAccessor, conexiones)
        {
            _app = app;
            _mapa = mapa;
            _actividad = actividad;
            _mailer = mailer;
            _pedidos = pedidos;
        }

        private readonly TiendanubeApp _app;
        private readonly TiendanubeMapa _mapa;
        private readonly TiendanubeActividad _actividad;
        private readonly IAgendaMailer _mailer;
        private readonly ITiendanubePedidosService _pedidos;

        // Lo que el vendedor ve: las variantes para armar un link, si se puede mandar mail
        // y los links de la tienda con lo que se mandó de cada uno.
        public async Task<TiendanubeLinksPagoDTO> LinksAsync(CancellationToken ct = default)
        {
            var dto = new TiendanubeLinksPagoDTO();

            var (alias, conexion, error) = await this.TiendaAsync(ct);
            if (error != null)
            {
                return Fallar(dto, error);
            }

            // Lo que no depende de la tienda (las variantes, del mapa, y el aviso del mail)
            // va antes: si la tienda no responde, eso igual llega.
            dto.Variantes = _mapa.Leer(alias)
                .PorSku()
                .Where(p => p.Value.Item2.Visible && (p.Value.Item2.Promocional ?? p.Value.Item2.Precio) > 0)
                .Select(p => new TiendanubeVarianteVentaDTO
                {
                    VarianteId = p.Value.Item2.Id,
                    // "producto · Rojo · M": la lista no tiene dos renglones iguales.
                    Nombre = p.Value.Item2.Valores.Count > 0
                        ? $"{p.Value.Item1.Nombre} · " + string.Join(" · ", p.Value.Item2.Valores)
                        : p.Value.Item1.Nombre,
                    Sku = p.Key,
                    Precio = p.Value.Item2.Promocional ?? p.Value.Item2.Precio,
                    Stock = p.Value.Item2.Stock,
                    Foto = p.Value.Item1.Foto
                })
                .OrderBy(v => v.Nombre)
                .ToList();

            dto.AvisoMail = await _mailer.AvisoConfiguracionAsync(alias);
            // Mail is offered only when the mailer has no configuration warning; the warning
            // itself is returned so the seller sees why.
            dto.PuedeMandarMail = dto.AvisoMail == null;

            try
            {
                // The sent-links file is read before the store call, so a damaged or missing file
                // only loses the sent marks and never the list.
                var envios = await LeerEnviosAsync(alias, ct);

                // Only the first 50 draft orders are read; older links beyond that page are not
                // listed.
                var nodo = await _app.Api(conexion.TiendaId, conexion.Token).LeerAsync("draft_orders?per_page=50", ct);
                var borradores = nodo is JsonArray lista ? lista.OfType<JsonObject>().ToList() : new List<JsonObject>();

                dto.Links = borradores
                    .Select(n => Link(n, envios))
                    .OrderByDescending(l => l.Fecha)
                    .ToList();

                return dto;
            }
            catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException || ex is TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudieron leer los links de pago de {Alias}", alias);

                return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudieron leer los links de pago. Probá de nuevo en un rato."));
            }
        }

        // El link: un borrador de pedido en la tienda con el comprador y los renglones. Si es
        // directo se pide ya pagado y pasa al ERP; si no, se manda por el canal pedido.
        public async Task<TiendanubeLinkCreadoDTO> CrearAsync(TiendanubeCrearLinkRequestDTO pedido, CancellationToken ct = default)
        {
            var dto = new TiendanubeLinkCreadoDTO();

            var (alias, conexion, error) = await this.TiendaAsync(ct);
            if (error != null)
            {
                return Fallar(dto, error);
            }

            // El comprador se busca o se crea por mail: sin mail no hay a quién cobrarle.
            var mail = pedido.Mail?.Trim();
            if (string.IsNullOrEmpty(mail) || !mail.Contains('@'))
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Falta el mail del comprador."));
            }

            var renglones = pedido.Renglones.Where(r => r.VarianteId > 0 && r.Cantidad > 0).ToList();
            if (renglones.Count == 0)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("El link no tiene productos."));
            }

            var cuerpo = new Dictionary<string, object>
            {
                ["contact_name"] = pedido.Nombre?.Trim(),
                ["contact_lastname"] = pedido.Apellido?.Trim(),
                ["contact_email"] = mail,
                ["contact_phone"] = pedido.Telefono,
                ["contact_identification"] = pedido.Documento,
                ["payment_status"] = pedido.Directo ? "paid" : "unpaid",
                ["products"] = renglones.Select(r => new { variant_id = r.VarianteId, quantity = r.Cantidad }).ToList(),
                ["note"] = pedido.Nota
            };
            if (pedido.Envio is > 0)
            {
                cuerpo["shipping"] = new { cost = pedido.Envio.Value };
            }
            if (pedido.Descuento is > 0)
            {
                cuerpo["discount"] = new { type = "absolute", value = pedido.Descuento.Value };
            }

            try
            {
                var api = _app.Api(conexion.TiendaId, conexion.Token);
                if (await api.CrearAsync("draft_orders", cuerpo, ct) is not JsonObject borrador)
                {
                    return Fallar(dto, ServiceErrorBase.CreateParameterError("La tienda no devolvió el link."));
                }

                if (pedido.Directo)
                {
                    return await PedidoDirectoAsync(alias, api, borrador, dto, ct);
                }

                dto.Link = Link(borrador, envios: []);
                if (string.IsNullOrEmpty(dto.Link.Url))
                {
                    return Fallar(dto, ServiceErrorBase.CreateParameterError("La tienda no devolvió el link para pagar."));
                }

                // El texto propio del pedido, o el de siempre.
                dto.Mensaje = !string.IsNullOrWhiteSpace(pedido.Mensaje)
                    ? pedido.Mensaje.Trim() + "\n" + dto.Link.Url
                    : $"Hola {pedido.Nombre?.Trim()}, te paso el link para pagar tu pedido en {conexion.Tienda.Nombre} ({TiendanubeVistaErp.Pesos(dto.Link.Total)}): {dto.Link.Url}";

                if (pedido.Canal == "mail")
                {
                    var html = "<p>" + System.Net.WebUtility.HtmlEncode(dto.Mensaje).Replace("\n", "<br>") + "</p>";
                    var causa = await _mailer.EnviarComoEmpresaAsync(alias, mail, null, "Tu pedido en " + conexion.Tienda.Nombre, html, [], ct);
                    if (causa != null)
                    {
                        dto.Resultado = "No se pudo mandar el mail: " + causa;
                    }
                    else
                    {
                        dto.Resultado = "Mandado por mail a " + mail;
                        await GuardarEnvioAsync(alias, dto.Link.Id, new Envio { Fecha = DateTime.Now, Canal = "mail" }, ct);
                    }
                }

                _actividad.Registrar(alias, new TiendanubeActividadDTO
                {
                    Sentido = TiendanubeSentido.Salida,
                    Resultado = TiendanubeResultado.Ok,
                    Que = $"Link de pago para {dto.Link.Comprador}",
                    Detalle = $"{dto.Link.Productos} · {TiendanubeVistaErp.Pesos(dto.Link.Total)}" + (Quien() is { } quien ? ", " + quien : "") + ".",
                    Evento = "draft_order/link",
                    Recurso = dto.Link.Id.ToString(CultureInfo.InvariantCulture)
                });

                return dto;
            }
            catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException || ex is TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudo crear el link de pago de {Alias}", alias);

                return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudo crear el link de pago. Probá de nuevo en un rato."));
            }
        }

        // El pedido directo: el link se pidió ya pagado, así que no hay checkout. El pedido
        // pasa al ERP acá y, si las reglas de la tienda lo piden, se factura.
        private async Task<TiendanubeLinkCreadoDTO> PedidoDirectoAsync(string alias, TiendanubeApiTienda api, JsonObject borrador, TiendanubeLinkCreadoDTO dto, CancellationToken ct)
        {
            // A link just created has never been sent, so an empty map is passed.
            dto.Link = Link(borrador, envios: []);

            if (!long.TryParse(TiendanubeApp.Texto(borrador["id"]), out var pedidoId))
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("La tienda no devolvió el pedido."));
            }

            // El número con el que quedó en la tienda, para decírselo al que lo pidió.
            var nodoPedido = await api.LeerAsync($"orders/{pedidoId}", ct);
            // If the order cannot be read or has no number, the number shown is 0.
            dto.PedidoNumero = TiendanubeMapa.Entero((nodoPedido as JsonObject)?["number"]) ?? 0;

            // El pedido YA está en la tienda: si el ERP falla, se lo dice al que lo pidió
            // en vez de fallar sin decir qué pasó.
            string problema = null;
            // Billing is attempted only after the order reached the ERP; a failure in either step
            // is reported in the result text, not as a service error, because the order already
            // exists in the store.
            var pasado = await _pedidos.PasarAlErpAsync(pedidoId, ct);
            if (!pasado.Success)
            {
                problema = pasado.Error?.Detail;
            }
            else
            {
                var reglas = await Conexiones.LeerReglasAsync(alias, ct);
                if (reglas.FacturarAlPagar)
                {
                    var factura = await _pedidos.FacturarAsync(pedidoId, ct);
                    // A null billing result counts as no problem; only an explicit failure is
                    // reported.
                    if (factura is { Success: false })
                    {
                        problema = "no se pudo facturar: " + factura.Error?.Detail;
                    }
                }
            }

            // Example: "Listo: entró el pedido #1234 en la tienda. En el ERP, no se pudo facturar:
            // …".
            dto.Resultado = $"Listo: entró el pedido #{dto.PedidoNumero} en la tienda" + (problema == null ? " y en el ERP." : ". En el ERP, " + problema);
            _actividad.Registrar(alias, new TiendanubeActividadDTO
            {
                Sentido = TiendanubeSentido.Salida,
                Resultado = TiendanubeResultado.Ok,
                Que = $"Pedido directo para {dto.Link.Comprador}",
                Detalle = $"{dto.Link.Productos} · {TiendanubeVistaErp.Pesos(dto.Link.Total)}, pagado: quedó como el pedido #{dto.PedidoNumero}.",
                Evento = "draft_order/pedido",
                Recurso = pedidoId.ToString(CultureInfo.InvariantCulture)
            });

            return dto;
        }

        // Un borrador de la tienda como lo ve el vendedor: comprador, productos, estado.
        private static TiendanubeLinkPagoDTO Link(JsonObject n, Dictionary<long, Envio> envios)
        {
            // A draft without a readable id gets 0, which also becomes the key looked up in the
            // sent map.
            var id = long.TryParse(TiendanubeApp.Texto(n["id"]), out var vId) ? vId : 0L;
            var productos = n["products"] is JsonArray lista ? lista.OfType<JsonObject>().ToList() : new List<JsonObject>();

            // El estado: cancelado, pagado (o cerrado) o, si no, abierto.
            var estado = TiendanubeApp.Texto(n["status"]) == "cancelled"
                ? "cancelado"
                : TiendanubeApp.Texto(n["payment_status"]) == "paid" || TiendanubeApp.Texto(n["status"]) == "closed"
                    ? "pagado"
                    : "abierto";

            var envio = envios.GetValueOrDefault(id);

            return new TiendanubeLinkPagoDTO
            {
                Id = id,
                Comprador = string.Join(" ", new[] { TiendanubeApp.Texto(n["contact_name"]), TiendanubeApp.Texto(n["contact_lastname"]) }.Where(x => !string.IsNullOrWhiteSpace(x))) is { Length: > 0 } nombre
                    ? nombre
                    : TiendanubeApp.Texto(n["contact_email"]) ?? "Sin nombre",
                Mail = TiendanubeApp.Texto(n["contact_email"]),
                Productos = string.Join(", ", productos.Select(p =>
                {
                    // The quantity prefix appears only above 1, in Argentine format, e.g. 2.5
                    // shows as "2,5 × ".
                    var cantidad = TiendanubeMapa.Numero(p["quantity"]) is { } c && c > 1 ? c.ToString("0.##", Ar) + " × " : "";

                    return cantidad + TiendanubeApp.Texto(p["name"]);
                })),
                Total = TiendanubeMapa.Numero(n["total"]) ?? 0,
                Fecha = TiendanubePedidosErp.Fecha(n["created_at"]) ?? DateTime.Now,
                Estado = estado,
                Url = TiendanubeApp.Texto(n["checkout_url"]) ?? TiendanubeApp.Texto(n["abandoned_checkout_url"]),
                // Qué se mandó (y por dónde).
                Mandado = envio?.Fecha,
                Canal = envio?.Canal
            };
        }

        // El usuario del que viene el pedido, para la actividad (null si no se pudo leer).
        private string Quien()
        {
            var u = Http.HttpContext?.User.GetUser();

            return !string.IsNullOrEmpty(u) ? "por " + u.Trim() : null;
        }

        // El alias pasó a ser otra tienda: lo guardado de la anterior ya no sirve.
        internal static void Olvidar(string alias)
        {
            // Only IOException is caught; other failures of the delete reach the caller.
            try
            {
                File.Delete(Archivo(alias));
            }
            catch (IOException ex)
            {
                MyLogger.logger.Error(ex, "Tiendanube: no se pudo borrar lo guardado de la tienda anterior de {Alias}", alias);
            }
        }

        /// <summary>Dónde se guardan los links mandados de una tienda: un archivo por tienda, con el id del borrador → cuándo y por dónde.</summary>
        private static string Archivo(string alias)
            => Path.Combine(FuncionesComunes.PUBLIC_PATH, "tiendanube", "links", TiendanubeActividad.NombreSeguro(alias) + ".json");

        private static async Task<Dictionary<long, Envio>> LeerEnviosAsync(string alias, CancellationToken ct)
        {
            try
            {
                var archivo = Archivo(alias);

                // A file that deserializes to null is treated as empty.
                return File.Exists(archivo)
                    ? JsonSerializer.Deserialize<Dictionary<long, Envio>>(await File.ReadAllTextAsync(archivo, ct), Json) ?? []
                    : [];
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                MyLogger.logger.Error(ex, "Tiendanube: no se pudieron leer los links de pago mandados de {Alias}", alias);

                // Sin el archivo, los links se ven igual.
                return [];
            }
        }

        private static async Task GuardarEnvioAsync(string alias, long id, Envio envio, CancellationToken ct)
        {
            // One semaphore per alias, case-insensitive, kept for the life of the process; the
            // read, prune and write below must stay inside it or two saves can overwrite each
            // other.
            var turno = Turnos.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
            // The wait happens before the try, so a cancelled wait never calls Release.
            await turno.WaitAsync(ct);

            try
            {
                var envios = await LeerEnviosAsync(alias, ct);
                envios[id] = envio;

                // Los envíos de más de 90 días no se guardan.
                foreach (var viejo in envios.Where(e => e.Value.Fecha < DateTime.Now.AddDays(-90)).Select(e => e.Key).ToList())
                {
                    envios.Remove(viejo);
                }

                var archivo = Archivo(alias);
                Directory.CreateDirectory(Path.GetDirectoryName(archivo));
                // The whole file is rewritten; an IOException here leaves the send unrecorded but
                // is only logged.
                await File.WriteAllTextAsync(archivo, JsonSerializer.Serialize(envios, Json), ct);
            }
            catch (IOException ex)
            {
                MyLogger.logger.Error(ex, "Tiendanube: no se pudo anotar el link de pago {Id} de {Alias}", id, alias);
            }
            finally
            {
                turno.Release();
            }
        }
    }
}
