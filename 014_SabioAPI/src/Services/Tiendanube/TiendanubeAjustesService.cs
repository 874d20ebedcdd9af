/*
 * Builds and saves the store settings for a Tiendanube connection. LeerAsync loads the saved rules
 * and then the ERP options to choose from: cards, payment plans, depots, price lists, vouchers,
 * accounts, cash boxes and freight items. It also reads the store's locations and location cap
 * from the API, and fills some rule gaps itself, noting each one in `Tomado`. GuardarAsync stores
 * the rules, audits the change, queues a full push and returns a fresh LeerAsync result.
 * CrearEtiquetaAsync adds one "Publicar en" tag to the ERP.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Tiendanube;
using SabioAPI.Interfaces;
using System.Text.Json.Nodes;
namespace SabioAPI.Services.Tiendanube;

using SabioDbContext;

// Ajustes de la tienda: las reglas, las opciones del ERP para elegirlas, las ubicaciones
// de la tienda y las etiquetas de los artículos.
public sealed class TiendanubeAjustesService(
    IHttpContextAccessor httpContextAccessor,
    ISabioDbContextFactory dbFactory,
    TiendanubeApp app,
    TiendanubeConexiones conexiones,
    TiendanubeSalida salida,
    TiendanubeReferencia referencias,
    IUseCaseEventLogService logs) : TiendanubeServicioBase(httpContextAccessor, conexiones), ITiendanubeAjustesService
{
    // Lo que se escoge en el Ajustes (depósito, lista, cuenta…) y lo que el cajero elige al
    // cobrar.
    public async Task<TiendanubeAjustesDTO> LeerAsync(CancellationToken ct = default)
    {
        TiendanubeAjustesDTO dto = new();
        string? alias = Alias();
        if (alias is null)
        {
            return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }
        // The serialize/deserialize round trip turns whatever LeerReglasAsync returns into a new
        // TiendanubeReglasDTO. Later steps change this instance: location rebuild, proposals and
        // the default location.
        dto.Reglas = JsonSerializer.Deserialize<TiendanubeReglasDTO>(JsonSerializer.Serialize(await Conexiones.LeerReglasAsync(alias, ct)))!;
        await using SabioDbContext db = dbFactory.CreateDbContext(alias);
        dto.Tarjetas = await db.Tarjetas.AsNoTracking().OrderBy(t => t.Numero)
            .Select(t => new TiendanubeOpcionDTO { Clave = t.Numero.ToString(), Texto = string.IsNullOrWhiteSpace(t.Descri) ? $"Tarjeta {t.Numero}" : t.Descri.Trim() })
            .ToListAsync(ct);
        dto.PlanesTarjeta = await db.Tipo_Pago.AsNoTracking().OrderBy(t => t.Numero)
            .Select(t => new TiendanubeOpcionDTO { Clave = t.Numero.ToString(), Texto = string.IsNullOrWhiteSpace(t.Nombre) ? $"Plan {t.Numero}" : t.Nombre.Trim() })
            .ToListAsync(ct);
        // Rows are loaded first and labels are built in memory afterwards. For example, depot 3
        // named " Central " becomes "Central (depósito 3)".
        dto.Depositos = (await db.Depositos.AsNoTracking().OrderBy(d => d.Numero)
            .Select(d => new { d.Numero, d.Nombre }).ToListAsync(ct))
            .Select(d => new TiendanubeOpcionDTO { Clave = d.Numero.ToString(), Texto = $"{d.Nombre?.Trim()} (depósito {d.Numero})" }).ToList();
        dto.Listas = (await db.Listaprecios.AsNoTracking().OrderBy(l => l.Numero)
            .Select(l => new { l.Numero, l.Descri }).ToListAsync(ct))
            .Select(l => new TiendanubeOpcionDTO { Clave = l.Numero.ToString(), Texto = $"{l.Numero} · {l.Descri?.Trim()}" }).ToList();
        dto.ComprobantesPedido = await TiendanubeErpPedidos.ComprobantesDePedidoAsync(db, ct);
        dto.Etiquetas = await TiendanubeErp.EtiquetasAsync(db, ct);
        dto.AptosWeb = await TiendanubeErp.AptosWebAsync(db, ct);
        // Only accounts with Tipo 1, Regiva 3 and a name containing "CONSUMIDOR" in any case are
        // listed. At most the first 20 by number are kept.
        dto.CuentasConsumidorFinal = (await db.Cuentas.AsNoTracking()
            .Where(c => c.Tipo == 1 && c.Regiva == 3 && c.Nombre!.ToUpper().Contains("CONSUMIDOR"))
            .OrderBy(c => c.Numero).Select(c => new { c.Numero, c.Nombre }).Take(20).ToListAsync(ct))
            .Select(c => new TiendanubeOpcionDTO { Clave = c.Numero.ToString(), Texto = $"{c.Nombre!.Trim()} ({c.Numero})" }).ToList();
        dto.ComprobantesVenta = (await db.Comprobantes.AsNoTracking()
            .Where(c => c.Tabla == "MOVCONTABLES" && c.Tipo == 1 && c.Tipnum == 2)
            .OrderBy(c => c.Codigo).Select(c => new { c.Codigo, c.Descri }).ToListAsync(ct))
            .Select(c => new TiendanubeOpcionDTO { Clave = c.Codigo!.Trim(), Texto = c.Codigo.Trim() + " · " + c.Descri!.Trim() }).ToList();
        dto.CuentasBancarias = (await db.Cuebancos.AsNoTracking().OrderBy(b => b.Numero)
            .Select(b => new { b.Numero, b.Ctaban }).ToListAsync(ct))
            .Select(b => new TiendanubeOpcionDTO { Clave = b.Numero.ToString(), Texto = b.Ctaban?.Trim() ?? $"Cuenta {b.Numero}" }).ToList();
        dto.ComprobantesCobro = (await db.Comprobantes.AsNoTracking()
            .Where(c => c.Tabla == "MOVCONTABLES" && c.Tipo == 4 && c.Tipnum == 2)
            .OrderBy(c => c.Codigo).Select(c => new { c.Codigo, c.Descri }).ToListAsync(ct))
            .Select(c => new TiendanubeOpcionDTO { Clave = c.Codigo!.Trim(), Texto = c.Codigo.Trim() + " · " + c.Descri!.Trim() }).ToList();
        // A cash box counts as open when any Movcajas row for it has no Feccie. The distinct box
        // numbers go into a set, so each box's "abierta" check is a single lookup.
        List<short> abiertas = await db.Movcajas.AsNoTracking().Where(m => m.Feccie == null)
            .Select(m => m.Nrocaj).Distinct().ToListAsync(ct);
        HashSet<short> abiertasSet = abiertas.ToHashSet();
        dto.Cajas = (await db.Cajas.AsNoTracking().OrderBy(c => c.Numero)
            .Select(c => new { c.Numero, c.Nombre }).ToListAsync(ct))
            .Select(c => new TiendanubeOpcionDTO
            {
                Clave = c.Numero.ToString(), Texto = c.Nombre?.Trim() ?? $"Caja {c.Numero}",
                Detalle = abiertasSet.Contains(c.Numero) ? "abierta" : "sin turno abierto",
            }).ToList();
        dto.ReglasComprobantes = await TiendanubeFacturacion.ReglasAsync(db, ct);
        // Candidate freight items have a description containing "FLETE" or "ENVIO", or starting
        // with "ENV". Only the first 30 by code are kept.
        dto.ArticulosFlete = (await db.Articulos.AsNoTracking()
            .Where(a => a.Descri!.ToUpper().Contains("FLETE") || a.Descri.ToUpper().Contains("ENVIO") || a.Descri.ToUpper().StartsWith("ENV"))
            .OrderBy(a => a.Codigo).Select(a => new { a.Codigo, a.Descri }).Take(30).ToListAsync(ct))
            .Select(a => new TiendanubeOpcionDTO { Clave = a.Codigo!.Trim(), Texto = a.Descri!.Trim() + " (" + a.Codigo.Trim() + ")" }).ToList();
        // Locations and the plan cap are only looked up when a connection exists. Without one,
        // both keep their DTO defaults.
        TiendanubeConexion? conexion = await Conexiones.LeerAsync(alias, ct);
        if (conexion is not null)
        {
            try
            {
                // HTTP, timeout and API failures are logged and the settings load anyway without
                // store locations. If the caller's token was cancelled, the exception propagates.
                dto.UbicacionesTienda = await UbicacionesAsync(conexion, ct);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudieron leer las ubicaciones de la tienda de {Alias}", alias);
            }
            // The plan is matched by substring, not by dictionary key, so it is lowercased first.
            // For example, "Impulso Anual" gives "impulso anual", which contains "impulso", so the
            // cap is 2. With no match the default value 0 is returned and the cap stays null.
            string plan = (conexion.Tienda.Plan ?? string.Empty).ToLowerInvariant();
            int permitidas = UbicacionesPorPlan.FirstOrDefault(p => plan.Contains(p.Key)).Value;
            dto.UbicacionesPermitidas = permitidas > 0 ? permitidas : null;
        }
        // Si las ubicaciones guardadas no son de esta tienda, se vuelven a proponer las de
        // ésta con los depósitos y el resguardo de antes.
        if (dto.UbicacionesTienda.Count > 0 && dto.Reglas.Ubicaciones.Count > 0 && dto.Reglas.Ubicaciones.Any(u => dto.UbicacionesTienda.All(t => t.Clave != u.Id)))
        {
            // All depots chosen for any saved location are merged without repeats. For example,
            // A{1,2} and B{2,3} give {1,2,3}. Each store location then gets its own copy of that
            // list, plus the reserve taken from the first saved location only.
            List<short> elegidos = [.. dto.Reglas.Ubicaciones.SelectMany(u => u.Depositos).Distinct()];
            int resguardo = dto.Reglas.Ubicaciones[0].Resguardo;
            dto.Reglas.Ubicaciones = [.. dto.UbicacionesTienda.Select(u => new TiendanubeUbicacionReglaDTO
            {
                Id = u.Clave,
                Nombre = u.Texto,
                Depositos = [.. elegidos],
                Resguardo = resguardo,
            })];
            dto.Tomado.Add("Las ubicaciones guardadas eran de otra tienda: se cambiaron por las de ésta. Revisá el paso Depósitos y grabá.");
        }
        // Proposals run after the location check and before the default below, so the default only
        // applies when nothing was saved or rebuilt.
        await ProponerAsync(dto, alias, ct);
        if (dto.Reglas.Ubicaciones.Count == 0 && dto.Depositos.Count > 0)
        {
            // Depots are ordered by number, so the first option is the lowest depot. Its key comes
            // from Numero.ToString(), which is what lets it parse back here.
            short primero = short.Parse(dto.Depositos[0].Clave!);
            // With store locations, every location starts with that one depot. Without them, a
            // single rule named "Tienda" with no Id is created.
            dto.Reglas.Ubicaciones = dto.UbicacionesTienda.Count > 0
                ? [.. dto.UbicacionesTienda.Select(u => new TiendanubeUbicacionReglaDTO { Id = u.Clave, Nombre = u.Texto, Depositos = [primero] })]
                : [new TiendanubeUbicacionReglaDTO { Nombre = "Tienda", Depositos = [primero] }];
        }
        return dto;
    }

    // Graba las reglas de la tienda, deja constancia y vuelve a empujar todo con ellas.
    public async Task<TiendanubeAjustesDTO> GuardarAsync(TiendanubeReglasDTO reglas, CancellationToken ct = default)
    {
        string? alias = Alias();
        if (alias is null)
        {
            return Fallar(new TiendanubeAjustesDTO(), ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }
        // The rules are stored before the audit and before the push is queued. The final LeerAsync
        // then returns what was stored, together with freshly read options and any new proposals.
        await Conexiones.GuardarReglasAsync(alias, reglas, ct);
        await AuditarAsync(dbFactory, logs, alias, "Tiendanube: ajustes de la tienda grabados", ct);
        salida.EncolarTodo(alias);
        return await LeerAsync(ct);
    }

    // Lo que una tienda recién enlazada trae propuesto: los comprobantes del pedido y de la
    // factura por su nombre, y la tarjeta según lo que ya cobra la tienda. Todo queda dicho
    // en `Tomado` para que el dueño lo revise antes de grabar.
    private async Task ProponerAsync(TiendanubeAjustesDTO dto, string alias, CancellationToken ct)
    {
        TiendanubeConexion? conexion = null;
        TiendanubeReglasDTO reglas = dto.Reglas;
        // Sólo una activación nueva: con las reglas activas no se propone nada.
        if (reglas.Activa)
        {
            return;
        }
        // Only empty fields are filled. The order pick is the first order voucher whose text
        // contains "web", ignoring case.
        if (string.IsNullOrWhiteSpace(reglas.ComprobantePedido))
        {
            TiendanubeOpcionDTO? web = dto.ComprobantesPedido.FirstOrDefault(c => c.Texto.Contains("web", StringComparison.OrdinalIgnoreCase));
            if (web is not null)
            {
                reglas.ComprobantePedido = web.Clave;
                dto.Tomado.Add($"Comprobante del pedido: {web.Texto} (por su nombre).");
            }
        }
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
        {
            // Sales vouchers are ordered by code. The first one whose text contains "line" or
            // "web" wins, whichever of the two words it holds.
            TiendanubeOpcionDTO? fac = dto.ComprobantesVenta.FirstOrDefault(c => c.Texto.Contains("line", StringComparison.OrdinalIgnoreCase)
                || c.Texto.Contains("web", StringComparison.OrdinalIgnoreCase));
            if (fac is not null)
            {
                reglas.ComprobanteFactura = fac.Clave;
                dto.Tomado.Add($"Factura: {fac.Texto} (por su nombre).");
            }
        }
        // This condition short-circuits: the connection is only read when no card is set yet and
        // the ERP has cards. `conexion` is assigned inside the condition for use in the lambda
        // below.
        if (reglas.TarjetaCobro is not null || dto.Tarjetas.Count == 0 || (conexion = await Conexiones.LeerAsync(alias, ct)) is null)
        {
            return;
        }
        // Lo que cobra la tienda: sus medios de pago en línea, del más usado al menos usado.
        try
        {
            // The gateway list goes through TiendanubeMemo with the alias, the "medios-de-pago"
            // key and a 30-minute span. The store API is only called from the factory lambda.
            List<string> medios = await TiendanubeMemo.ObtenerAsync(alias, "medios-de-pago", TimeSpan.FromMinutes(30), async () =>
            {
                TiendanubeApiTienda ventana = app.Api(conexion.TiendaId, conexion.Token);
                // Only the first page of orders is read, at most 50. Those are then filtered to
                // online payments.
                JsonNode? listado = await ventana.LeerAsync("orders?per_page=50", ct);
                // A non-array response yields no gateways. Each order uses gateway_name, falls
                // back to gateway, and is dropped when both are empty. Gateways are then grouped
                // and sorted by how many orders used them.
                return ((listado as JsonArray)?.OfType<JsonObject>() ?? [])
                    .Where(TiendanubeFacturacion.PagoEnLinea)
                    .Select(o => TiendanubeApp.Texto(o["gateway_name"]) ?? TiendanubeApp.Texto(o["gateway"]) ?? string.Empty)
                    .Where(m => m.Length > 0)
                    .GroupBy(m => m).OrderByDescending(g => g.Count()).Select(g => g.Key)
                    .ToList();
            });
            foreach (string medio in medios)
            {
                // Both sides go through Normalizar and lose their spaces. So a gateway "Mercado
                // Pago" can match a card whose text holds "MercadoPago", as long as both normalise
                // alike.
                string buscado = AtributoEtiquetas.Normalizar(medio).Replace(" ", string.Empty);
                TiendanubeOpcionDTO? tarjeta = dto.Tarjetas.FirstOrDefault(t =>
                    AtributoEtiquetas.Normalizar(t.Texto).Replace(" ", string.Empty).Contains(buscado));
                if (tarjeta is not null)
                {
                    reglas.TarjetaCobro = short.Parse(tarjeta.Clave!);
                    dto.Tomado.Add($"Lo que cobra la tienda: tarjeta {tarjeta.Texto} (la tienda cobra con {medio}).");
                    // Gateways are tried from most to least used, and the first gateway that
                    // matches any card sets the card.
                    break;
                }
            }
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudieron leer los medios de pago de la tienda de {Alias}", alias);
        }
    }

    // Crea en el ERP la etiqueta del atributo "Publicar en" y devuelve la lista de etiquetas.
    public async Task<TiendanubeEtiquetaCreadaDTO> CrearEtiquetaAsync(TiendanubeEtiquetaNuevaDTO pedido, CancellationToken ct = default)
    {
        TiendanubeEtiquetaCreadaDTO dto = new() { Atributo = "Publicar en" };
        string? alias = Alias();
        if (alias is null)
        {
            return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }
        // Runs of spaces collapse to one and the ends are trimmed. For example, "  Mi   tienda "
        // becomes "Mi tienda". Only the ' ' character is split on.
        string etiqueta = string.Join(' ', (pedido.Nombre ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (etiqueta.Length == 0)
        {
            etiqueta = "Tiendanube";
        }
        // Checks run on the collapsed text, so the 60-character limit counts single spaces.
        if (etiqueta.Contains(','))
        {
            return Fallar(dto, ServiceErrorBase.CreateParameterError("La etiqueta no puede llevar coma: la coma separa una etiqueta de otra."));
        }
        if (etiqueta.Length > 60)
        {
            return Fallar(dto, ServiceErrorBase.CreateParameterError("La etiqueta es muy larga: hasta 60 letras."));
        }
        await using SabioDbContext db = dbFactory.CreateDbContext(alias);
        try
        {
            (dto.Etiqueta, dto.Creada) = await TiendanubeErp.CrearEtiquetaAsync(db, etiqueta, ct);
        }
        catch (Exception ex) when (ex is Microsoft.EntityFrameworkCore.DbUpdateException or System.Data.Common.DbException)
        {
            MyLogger.logger.Error(ex, "Tiendanube: no se pudo crear la etiqueta {Etiqueta} en {Alias}", etiqueta, alias);
            return Fallar(dto, ServiceErrorBase.CreateGenericError("No se pudo crear la etiqueta. Probá de nuevo; si sigue, avisá a soporte.", ex, 500));
        }
        dto.Etiquetas = await TiendanubeErp.EtiquetasAsync(db, ct);
        if (dto.Creada)
        {
            // The audit entry is only written when CrearEtiquetaAsync reports Creada as true.
            await AuditarAsync(dbFactory, logs, alias, $"Tiendanube: creó la etiqueta {dto.Etiqueta} en el atributo {dto.Atributo} de los artículos.", ct);
        }
        return dto;
    }

    // Antes/después de las reglas.
    private static string Cambios(TiendanubeReglasDTO antes, TiendanubeReglasDTO despues)
    {
        JsonObject? a = JsonSerializer.SerializeToNode(antes) as JsonObject;
        JsonObject? d = JsonSerializer.SerializeToNode(despues) as JsonObject;
        if (a is null || d is null)
        {
            return string.Empty;
        }
        return string.Join(", ", d.Where(p => p.Key != "Paso"
            && !JsonNode.DeepEquals(p.Value, a[p.Key])).Select(p => p.Key));
    }

    // Lo que fija el precio y el stock: la lista, el redondeo, las ofertas, la etiqueta y
    // las ubicaciones.
    private static bool PrecioOStockCambio(TiendanubeReglasDTO a, TiendanubeReglasDTO d)
        => a.Lista != d.Lista
            || a.Redondeo != d.Redondeo
            || a.Ofertas != d.Ofertas
            || a.Etiqueta != d.Etiqueta
            || JsonSerializer.Serialize(a.Ubicaciones) != JsonSerializer.Serialize(d.Ubicaciones);

    // Las ubicaciones de la tienda de una conexión.
    private Task<List<TiendanubeOpcionDTO>> UbicacionesAsync(TiendanubeConexion conexion, CancellationToken ct)
        => UbicacionesAsync(app.Api(conexion.TiendaId, conexion.Token), ct);

    // Las ubicaciones de una tienda, por prioridad; la predeterminada queda marcada.
    internal static async Task<List<TiendanubeOpcionDTO>> UbicacionesAsync(TiendanubeApiTienda api, CancellationToken ct)
    {
        // The response is accepted either as a bare array or as an object with a "results" array.
        // Anything else returns an empty list.
        JsonNode? listado = await api.LeerAsync("locations", ct);
        JsonArray? arreglo = listado as JsonArray ?? (listado as JsonObject)?["results"] as JsonArray;
        return arreglo?
            .OfType<JsonObject>()
            .Select(u => (
                Id: TiendanubeApp.Texto(u["id"]) ?? string.Empty,
                Nombre: TiendanubeAvisos.Nombre(u["name"]) ?? "Ubicación",
                Prioridad: int.TryParse(TiendanubeApp.Texto(u["priority"]), out int p) ? p : 99,
                Predeterminada: TiendanubeApp.Texto(u["is_default"]) == "true"))
            .Where(u => u.Id.Length > 0)
            .OrderBy(u => u.Prioridad)
            .Select(u => new TiendanubeOpcionDTO { Clave = u.Id, Texto = u.Nombre, Detalle = u.Predeterminada ? "predeterminada" : null })
            .ToList()
            ?? [];
    }

    // Cuántas ubicaciones admite cada plan; un plan que no figura no tiene tope.
    private static readonly Dictionary<string, int> UbicacionesPorPlan = new(StringComparer.OrdinalIgnoreCase)
    {
        ["inicial"] = 1,
        ["esencial"] = 1,
        ["impulso"] = 2,
        ["escala"] = 3,
    };
}
