using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;
namespace SabioAPI.Services.MercadoLibre
{
    /// <summary>
    /// Las publicaciones de Mercado Libre de la empresa, con el vínculo
    /// trabajado a mano y lo que hay que mirar.
    /// </summary>
    public sealed partial class MercadoLibrePublicacionesService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory dbFactory,
        MercadoLibreConexiones conexiones,
        MercadoLibreMapa mapa,
        MercadoLibreCalculo calculo,
        MercadoLibreActividad actividad,
        MercadoLibreActivas activas,
        MercadoLibreSalida salida,
        IServiceScopeFactory scopes)
        : ServiceErrorBase, IMercadoLibrePublicacionesService
    {
        private readonly IHttpContextAccessor httpContextAccessor = httpContextAccessor;
        private readonly ISabioDbContextFactory dbFactory = dbFactory;
        private readonly MercadoLibreConexiones conexiones = conexiones;
        private readonly MercadoLibreMapa mapa = mapa;
        private readonly MercadoLibreCalculo calculo = calculo;
        private readonly MercadoLibreActividad actividad = actividad;
        private readonly MercadoLibreActivas activas = activas;
        private readonly MercadoLibreSalida salida = salida;
        private readonly IServiceScopeFactory scopes = scopes;

        private const int TopeSinPublicar = 500;

        /// <summary>Publicaciones que se releen a mano a la vez: Mercado Libre limita el ritmo.</summary>
        private const int TopeReleer = 300;

        /// <summary>Vínculos que se proponen por descripción de una corrida.</summary>
        private const int TopeSimular = 500;

        /// <summary>
        /// The alias is trimmed and lower-cased so that every lookup for the same company uses one
        /// key. It is null when there is no request or no signed-in user, and every public method
        /// then answers unauthorized.
        /// </summary>
        private string? Alias() => httpContextAccessor.HttpContext?.User.GetAlias()?.Trim().ToLowerInvariant();
        private string? Usuario() => httpContextAccessor.HttpContext?.User.GetUser();

        /// <summary>
        /// Las reglas con que se le pasan precio y stock a Mercado Libre.
        ///
        /// Es toda la configuración junta. La primera vez que se la levanta,
        /// propone lo que ya hay en el ERP.
        /// </summary>
        public async Task<MercadoLibreAjustesDTO> AjustesAsync(CancellationToken ct = default)
        {
            var dto = new MercadoLibreAjustesDTO();
            var alias = Alias();
            if (alias is null)
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

            await using var db = dbFactory.CreateDbContext(alias);

            var guardado = await conexiones.LeerReglasAsync(alias, ct);
            dto.Reglas = MercadoLibreVinculos.Reglas(guardado);

            // Defaults are proposed only when nothing has been stored yet. Once any rules are
            // saved, even with empty fields, the ERP is no longer consulted for proposals.
            if (string.IsNullOrWhiteSpace(guardado))
            {
                dto.Propuestas = true;
                await ProponerDesdeLoQueHayAsync(db, dto.Reglas, ct);
            }

            await ObtenerCatalogosAsync(dto, db, ct);

            return dto;
        }

        /// <summary>
        /// Lo que el ERP ya tiene elegido: los comprobantes, las cuentas y las
        /// cajas con que se paga. Con eso, los recibos de lo cobrado no piden
        /// nada más.
        /// </summary>
        private static async Task ProponerDesdeLoQueHayAsync(
            SabioDbContext.SabioDbContext db, MercadoLibreReglasDTO reglas, CancellationToken ct)
        {
            // Each proposal fills only an empty field, so anything already chosen is kept. The
            // steps run in order because later ones read what earlier ones filled: the credit note
            // starts from the invoice, and the account and cash box depend on the receipt.
            if (string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
            {
                // El régimen M es el de las ventas al no registrado, que es la
                // práctica común de estos comprobantes; el resto lo marca el ERP.
                var factura = (await db.Database.SqlQueryRaw<string>(LecturaComoFirebird.Sql(
                    "SELECT C.A##TIPO FROM CD_A C WHERE C.REGIMEN = 'M' "
                    + "ORDER BY C.A##NOMBRE ROWS 1", db.Database.GetDbConnection())).ToListAsync(ct)).FirstOrDefault();
                reglas.ComprobanteFactura = factura;
            }

            // This step reads ComprobanteFactura after the previous step may have set it. With no
            // invoice, the empty string matches no row, and the credit note stays empty.
            if (string.IsNullOrWhiteSpace(reglas.ComprobanteNotaCredito))
            {
                // La nota de crédito cancela la factura, así que es el comprobante
                // con los recibos «N/C» de un mismo régimen.
                var serie = (await db.Database.SqlQueryRaw<string?>(LecturaComoFirebird.Sql(
                    "SELECT COALESCE(B.A##TIPO, A.A##TIPO) FROM CD_A A "
                    + "LEFT JOIN CD_A B ON B.A##TIPO = A.A##TIPO##CANCELA "
                    + "WHERE A.A##TIPO = {0}", db.Database.GetDbConnection()), reglas.ComprobanteFactura ?? "").ToListAsync(ct)).FirstOrDefault();

                // The invoice type is excluded so the invoice is never proposed as its own
                // cancelling document. When nothing else cancels that series, the series itself is
                // used.
                var cancelador = string.IsNullOrWhiteSpace(serie) ? null : (await db.Database.SqlQueryRaw<string>(LecturaComoFirebird.Sql(
                    "SELECT A##TIPO FROM CD_A WHERE A##TIPO##CANCELA = {0} AND A##TIPO <> {1} "
                    + "ORDER BY A##NOMBRE ROWS 1", db.Database.GetDbConnection()), serie, reglas.ComprobanteFactura ?? "").ToListAsync(ct)).FirstOrDefault();

                reglas.ComprobanteNotaCredito = cancelador ?? serie;
            }

            if (string.IsNullOrWhiteSpace(reglas.ComprobanteCobro))
            {
                var recibo = (await db.Database.SqlQueryRaw<string>(LecturaComoFirebird.Sql(
                    "SELECT C.A##TIPO FROM CD_A C WHERE C.IMPRESORA = ' ' "
                    + "ORDER BY C.A##NOMBRE ROWS 1", db.Database.GetDbConnection())).ToListAsync(ct)).FirstOrDefault();
                reglas.ComprobanteCobro = recibo;
            }

            // Con comprobante y sin cuenta se queda el recibo a la espera: la
            // cuenta es lo que habilita escribirlo.
            if (!string.IsNullOrWhiteSpace(reglas.ComprobanteCobro) && !reglas.CuentaBancariaCobro.HasValue)
            {
                // This query returns a plain int, so when no account matches, FirstOrDefault
                // stores 0 rather than leaving the value unset.
                reglas.CuentaBancariaCobro = (short)(await db.Database.SqlQueryRaw<int>(LecturaComoFirebird.Sql(
                    "SELECT FIRST 1 CName FROM CB_Cuentas"
                    // Se propone donde Mercado Libre acredita.
                    + " WHERE " + MercadoLibreLiquidaciones.CondicionAcredita
                    + " ORDER BY CName", db.Database.GetDbConnection())).ToListAsync(ct)).FirstOrDefault();
            }

            if (!string.IsNullOrWhiteSpace(reglas.ComprobanteCobro) && !reglas.CajaCobro.HasValue)
            {
                // This query returns a nullable int, so when no cash box with an id above zero
                // exists, the value stays null and the rule check later asks for one.
                reglas.CajaCobro = (short?)(await db.Database.SqlQueryRaw<int?>(LecturaComoFirebird.Sql(
                    "SELECT FIRST 1 CAJAID FROM CB_CajasTarifa WHERE CAJAID > 0 ORDER BY NOMBRE", db.Database.GetDbConnection()))
                    .ToListAsync(ct)).FirstOrDefault();
            }
        }

        /// <summary>
        /// Por qué una regla no se guarda, o null si está bien.
        /// </summary>
        private static string? Problema(MercadoLibreReglasDTO r)
        {
            if (r.Resguardo < 0 || r.StockSinControl < 0 || r.StockMaximo < 0 || r.MinimoParaPublicar < 0)
                return "Las cantidades de stock no pueden ser negativas.";
            if (r.PorcentajeStock is < 1 or > 100) return "La parte del stock que se publica va de 1 a 100 %.";
            if (r.Recargo is < -90 or > 1000 || r.Margen is < -90 or > 1000)
                return "El recargo y el margen van de -90 % a 1000 %.";
            // A TerminaEn of 0 is always accepted. Otherwise it has to be below the rounding: with
            // Redondeo 1000, 900 passes and 1000 fails.
            if (r.Redondeo < 0 || r.TerminaEn < 0 || r.TerminaEn > 0 && r.TerminaEn >= r.Redondeo)
                return "«Termina en» tiene que ser menor que el redondeo (con redondeo 1.000, por ejemplo 900).";
            if (r.TopeCambio < 0) return "El tope de cambio de precio no puede ser negativo.";
            if (r.Excepciones.Any(e => e.Tipo is not ("rubro" or "subrubro" or "marca")))
                return "Las excepciones son por rubro, subrubro o marca.";
            // A Facturar value that is neither "manual" nor one of the two automatic modes is
            // rejected. Null is rejected too.
            if (r.Facturar != "manual" && r.Facturar is not ("al-pagar" or "al-despachar"))
                return "Facturar es a mano, al cobrar o al despachar.";
            if (r.Facturar != "manual" && string.IsNullOrWhiteSpace(r.ComprobanteFactura))
                return "Para facturar solo, elegí el comprobante de factura.";
            // The credit-note comprobante is required only when an invoice comprobante is set.
            // Without an invoice there is nothing to cancel.
            if (r.NotaCreditoAlCancelar && !string.IsNullOrWhiteSpace(r.ComprobanteFactura)
                && string.IsNullOrWhiteSpace(r.ComprobanteNotaCredito))
                return "Para hacer la nota de crédito de las ventas canceladas, elegí el comprobante (o apagá esa opción).";
            // A receipt comprobante makes both the account and the cash box mandatory. Without
            // one, neither is checked.
            if (!string.IsNullOrWhiteSpace(r.ComprobanteCobro) && !r.CuentaBancariaCobro.HasValue)
                return "El recibo del cobro necesita la cuenta donde Mercado Libre acredita lo cobrado.";
            if (!string.IsNullOrWhiteSpace(r.ComprobanteCobro) && !r.CajaCobro.HasValue)
                return "Elegí la caja del recibo: el ERP graba los recibos en el turno abierto de una caja.";
            if (r.FormatoEtiqueta is not ("pdf" or "zpl2")) return "Las etiquetas salen en PDF o en ZPL (impresora térmica).";
            // Each quick reply must have text of at most 2000 characters. A single blank reply
            // rejects the whole save.
            if (r.RespuestasRapidas.Any(q => string.IsNullOrWhiteSpace(q.Texto) || q.Texto.Length > 2000))
                return "Cada respuesta rápida lleva texto (hasta 2.000 letras).";

            return null;
        }

        /// <summary>
        /// Lo que de verdad le cambia el criterio a lo publicado cuando esto se
        /// cambia: en qué depósitos se mira el disponible y qué precio es el que
        /// se le pasa a la cuenta.
        /// </summary>
        private static object DePublicar(MercadoLibreReglasDTO r) => new
        {
            r.Manda,
            r.Depositos,
            r.Resguardo,
            r.DescontarComprometido,
            r.StockSinControl,
            r.StockMaximo,
            r.PorcentajeStock,
            r.MinimoParaPublicar,
            r.Origen,
            r.Lista,
            r.Recargo,
            r.Margen,
            r.Redondeo,
            r.TerminaEn,
            r.TopeCambio,
            r.Excepciones
        };

        /// <summary>Con quién se usa la cuenta, como se le dice al usuario.</summary>
        private static string TextoManda(MercadoLibreManda m) => m switch
        {
            MercadoLibreManda.Stock => "el ERP manda el stock",
            MercadoLibreManda.SoloStockYPrecio => "el ERP manda el stock y el precio",
            _ => "sólo se traen las ventas"
        };

        /// <summary>
        /// Las publicaciones que están en la foto guardada, cada una con su
        /// estado, su vínculo y lo que hay que mirar. Releerlas es una corrida
        /// aparte, porque son cientos.
        /// </summary>
        public async Task<MercadoLibrePublicacionesDTO> PublicacionesAsync(bool finalizadas, CancellationToken ct = default)
        {
            var dto = new MercadoLibrePublicacionesDTO();
            var alias = Alias();
            if (alias is null)
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

            // The listing needs a stored connection, because the snapshot is read per seller id.
            var conexion = await conexiones.LeerAsync(alias, ct);
            if (conexion is null)
                return Fallar(dto, CreateParameterError("Conectá primero la cuenta de Mercado Libre."));

            var cuenta = mapa.Leer(alias, conexion.VendedorId);
            var reglas = MercadoLibreVinculos.Reglas(await conexiones.LeerReglasAsync(alias, ct));

            dto.LeidaEl = cuenta.LeidaEl;
            dto.Manda = reglas.Manda;
            // Without a saved snapshot, only the read date (null) and the mode are returned, with
            // an empty list. No database work is done.
            if (cuenta.LeidaEl is null) return dto;

            await using var db = dbFactory.CreateDbContext(alias);
            var vinculos = await MercadoLibreVinculos.ResolverAsync(db, cuenta, ct);

            // El precio y el stock que el ERP le pasaría a cada uno, para marcar
            // las que no calzan.
            var publicables = await calculo.CalcularAsync(db, reglas, vinculos.PorCodart.Keys.ToList(), ct, false);

            var descripciones = await DescripcionesAsync(db, vinculos.PorCodart.Keys.ToList(), ct);

            // El rubro y la marca de cada publicación, por el artículo que tiene
            // detrás: Mercado Libre no manda los rubros del ERP.
            var clasificacion = await ClasificacionAsync(db, vinculos.PorCodart.Keys.ToList(), ct);

            // Active listings come first, then the rest by title, ignoring case in the current
            // culture.
            foreach (var item in cuenta.Items.Values.OrderByDescending(i => i.Estado == "active").ThenBy(i => i.Titulo, StringComparer.CurrentCultureIgnoreCase))
            {
                // Closed listings are hidden unless requested, but they are still counted so the
                // screen can show how many there are.
                if (item.Estado == "closed" && !finalizadas)
                {
                    dto.Finalizadas++;
                    continue;
                }

                var item2 = Publicacion(item, vinculos, publicables, descripciones, reglas);
                // Rubro and marca are filled in only for listings linked to an ERP article found
                // in the lookup.
                if (item2.Codart is not null && clasificacion.TryGetValue(item2.Codart, out var clas))
                {
                    item2.Rubro = clas.Rubro;
                    item2.Marca = clas.Marca;
                }
                dto.Items.Add(item2);
            }

            return dto;
        }

        /// <summary>
        /// La publicación armada: lo que manda la cuenta, lo que el ERP le pasaría
        /// y lo que hay que ir a mirar.
        ///
        /// Se arma una sola vez, así las pantallas no acaban marcando cosas
        /// distintas.
        /// </summary>
        internal static MercadoLibrePublicacionDTO Publicacion(
            MercadoLibreItemMapa item,
            MercadoLibreVinculosCuenta vinculos,
            IReadOnlyDictionary<string, MercadoLibrePublicable> publicables,
            IReadOnlyDictionary<string, string> descripciones,
            MercadoLibreReglasDTO reglas)
        {
            // A listing with no entry gets a null code and the default link value.
            var (codart, vinculo) = vinculos.PorItem.GetValueOrDefault(item.Id);

            var dto = new MercadoLibrePublicacionDTO
            {
                Id = item.Id,
                Titulo = item.Titulo,
                Estado = item.Estado,
                SubEstados = item.SubEstados,
                Precio = item.Precio,
                Stock = item.Stock,
                Vendidas = item.Vendidas,
                Tipo = item.Tipo,
                Logistica = item.Logistica,
                EnvioGratis = item.EnvioGratis,
                Catalogo = item.Catalogo,
                UserProduct = item.UserProduct,
                Familia = item.Familia,
                Foto = item.Foto,
                Link = item.Link,
                Categoria = item.Categoria,
                Sku = item.Sku,
                Codart = codart,
                Articulo = codart is null ? null : descripciones.GetValueOrDefault(codart),
                Vinculo = vinculo,
                Actualizada = item.Actualizada,
                UltimoEnvio = item.UltimoEnvio,
                Cargo = item.Cargo,
                // Lo que le entra a la cuenta: el precio menos la comisión, sólo
                // si la comisión se calculó para este mismo precio.
                Neto = item.Cargo is not null && item.CargoDePrecio == item.Precio ? item.Precio - item.Cargo : null,
                Competencia = item.Competencia,
                PrecioParaGanar = item.PrecioParaGanar
            };

            MercadoLibrePublicable? publicable = null;
            // ERP stock and price are set only when the linked article produced a publishable row.
            // Otherwise they stay null, and the stock and price comparisons below are skipped.
            if (codart is not null && publicables.TryGetValue(codart, out publicable))
            {
                dto.StockErp = publicable.Stock;
                dto.PrecioErp = publicable.Precio;
                if (publicable.SinSincronizar)
                    dto.Problemas.Add("No se sincroniza");
            }

            foreach (var variante in item.Variantes)
            {
                // Variants are looked up by the combined listing and variant key, so equal variant
                // ids in different listings never collide.
                var codArt = vinculos.PorVariante.GetValueOrDefault(MercadoLibreVinculosCuenta.Clave(item.Id, variante.Id));
                dto.Variantes.Add(new MercadoLibreVarianteDTO
                {
                    Id = variante.Id,
                    Combinacion = variante.Combinacion,
                    Sku = variante.Sku,
                    Codart = codArt,
                    Articulo = codArt is null ? null : descripciones.GetValueOrDefault(codArt),
                    Stock = variante.Stock,
                    StockErp = codArt is not null && publicables.TryGetValue(codArt, out var pv) ? pv.Stock : null,
                    Precio = variante.Precio,
                    Vendidas = variante.Vendidas
                });
            }

            // Lo que el ERP tiene para una publicación con variantes es la suma de
            // lo que tiene cada una.
            if (dto.Variantes.Count > 0 && dto.Variantes.All(v => v.StockErp.HasValue))
                dto.StockErp = dto.Variantes.Sum(v => v.StockErp!.Value);

            if (vinculo == MercadoLibreVinculo.SinVinculo) dto.Problemas.Add("Sin vincular");
            else if (vinculo == MercadoLibreVinculo.VariantesParciales) dto.Problemas.Add("Variantes sin vincular");

            // One message is added even when several substates apply, in this order: missing data,
            // then taken down, then under review.
            if (item.Estado == "under_review"
                || item.SubEstados.Any(s => s is "warning" or "waiting_for_patch" or "held" or "forbidden"))
                dto.Problemas.Add(item.SubEstados.Contains("waiting_for_patch") ? "Le falta un dato que pide Mercado Libre"
                    : item.SubEstados.Contains("forbidden") ? "Dada de baja por Mercado Libre"
                    : "En revisión de Mercado Libre");

            if (item.Competencia == "competing") dto.Problemas.Add("Perdiendo en el catálogo");
            else if (item.Competencia == "listed") dto.Problemas.Add("No compite en el catálogo");

            // Stock is compared only when the ERP sends stock, and never for fulfillment listings,
            // whose stock the account itself reports.
            if (reglas.Manda != MercadoLibreManda.Nada && item.Logistica != "fulfillment" && dto.StockErp is not null
                && dto.StockErp != item.Stock)
                dto.Problemas.Add("Stock distinto del ERP");
            if (reglas.Manda == MercadoLibreManda.SoloStockYPrecio && dto.PrecioErp is not null && dto.PrecioErp != item.Precio)
                dto.Problemas.Add("Precio distinto del ERP");

            return dto;
        }

        /// <summary>
        /// El rubro y la marca de las publicaciones de una cuenta, por el artículo
        /// que tienen detrás.
        /// </summary>
        private static async Task<Dictionary<string, (string Rubro, string Marca)>> ClasificacionAsync(
            SabioDbContext.SabioDbContext db, IReadOnlyCollection<string> codigos, CancellationToken ct)
        {
            var atajo = new Dictionary<string, (string Rubro, string Marca)>();
            if (codigos.Count == 0) return atajo;

            // Codes go in batches of 400 to keep the number of SQL parameters per query bounded.
            // For example, 950 codes run as 400, 400 and 150.
            for (var i = 0; i < codigos.Count; i += 400)
            {
                var lote = codigos.Skip(i).Take(400).ToArray();
                // Each code gets its own numbered placeholder, so values are passed as parameters
                // and never pasted into the SQL.
                var ids = String.Join(",", lote.Select((_, n) => "{" + n + "}"));
                var filas = await db.Database.SqlQueryRaw<string>(
                        "SELECT A.CODART##CODIGO || CHR(31) || COALESCE(A.R##RUBRO, '') || CHR(31) || COALESCE(M.MARCAS##DETALLE, '') FROM AR_ARTIVEN A "
                        + "LEFT JOIN MC_MARCAS M ON M.MARCAS##CODIGO = A.MARCAS##CODIGO "
                        + "WHERE A.CODART##CODIGO IN (" + ids + ")", lote.Cast<object>().ToArray())
                    .ToListAsync(ct);

                // Con más de una ficha por código gana la primera que responde.
                foreach (var fila in filas)
                {
                    // Character 31 joins the fields into one string column, because the query is
                    // read as a single string per row. Missing parts fall back to empty text.
                    var partes = fila.Split((char)31);
                    // When a code has several rows, the first one returned is kept and the others
                    // are ignored.
                    if (atajo.ContainsKey(partes[0])) continue;
                    atajo[partes[0]] = (partes.Length > 1 ? partes[1] : "", partes.Length > 2 ? partes[2] : "");
                }
            }
            return atajo;
        }

        /// <summary>
        /// Cómo se llama cada artículo del ERP con el que hay una publicación
        /// vinculada. Viene aparte de la publicable porque la publicable se calcula
        /// con las reglas, y el nombre no tiene nada que ver con eso.
        /// </summary>
        internal static async Task<Dictionary<string, string>> DescripcionesAsync(
            SabioDbContext.SabioDbContext db, IReadOnlyCollection<string> codigos, CancellationToken ct)
        {
            var atajo = new Dictionary<string, string>();
            if (codigos.Count == 0) return atajo;

            for (var i = 0; i < codigos.Count; i += 400)
            {
                var lote = codigos.Skip(i).Take(400).ToArray();
                var ids = String.Join(",", lote.Select((_, n) => "{" + n + "}"));
                var filas = await db.Database.SqlQueryRaw<string>(
                        "SELECT CODART##CODIGO || CHR(31) || COALESCE(CODART##DESCRIPCI, '') "
                        + "FROM AR_ARTIVEN WHERE CODART##CODIGO IN (" + ids + ")", lote.Cast<object>().ToArray())
                    .ToListAsync(ct);
                foreach (var fila in filas)
                {
                    var partes = fila.Split((char)31);
                    var codigo = partes[0];
                    // As with classification, the first row per code wins.
                    if (atajo.ContainsKey(codigo)) continue;
                    atajo[codigo] = partes.Length > 1 ? partes[1] : "";
                }
            }
            return atajo;
        }

        /// <summary>
        /// Relee las publicaciones de la cuenta en segundo plano; el avance se ve
        /// en la pantalla mientras tanto.
        /// </summary>
        public async Task<MercadoLibreResultadoDTO> LeerCuentaAsync(CancellationToken ct = default)
        {
            var dto = new MercadoLibreResultadoDTO();
            var alias = Alias();
            if (alias is null)
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

            var conexionPrevia = await conexiones.LeerAsync(alias, ct);
            // A connection that exists but has been cut also blocks the reread.
            if (conexionPrevia is null || conexionPrevia.Cortada)
                return Fallar(dto, CreateParameterError("Conectá primero la cuenta de Mercado Libre."));

            // Only one job per company runs at a time. The slot is taken before the background
            // task starts, so a second request is refused.
            if (!actividad.EmpezarTrabajo(alias, "Leyendo las publicaciones de Mercado Libre", 0))
                return Fallar(dto, CreateParameterError("Ya hay un trabajo en marcha. Esperá a que termine."));

            // The task gets only the alias, not the request's token. Closing or cancelling the
            // request does not stop the reread, and this method returns without waiting for it.
            _ = Task.Run(() => LeerCuentaAparteAsync(alias));

            dto.EnSegundoPlano = true;
            dto.Mensaje = "Leyendo las publicaciones: el avance se ve acá mismo.";
            return dto;
        }
    }
}
