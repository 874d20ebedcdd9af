/*
 * Keeps a local database and a WooCommerce store in step. It uses the WooCommerceNET REST client
 * for most calls and a raw HttpClient for meta fields, media and multipart uploads. Pending web
 * orders come down and are saved as local vouchers through BEComproNoCon, then moved out of
 * "pending" in the store. Articles, categories built from rubros and subrubros, attributes, images
 * and family metadata go up, mostly in batches of 100, and seller and customer accounts are
 * matched both ways with store IDs written back into local tables. Store URL and credentials come
 * from the parameter row "WooCommercePedidos"+NroTienda, loaded into the shared EN.PH, which is
 * why most methods reload that row before they build a client. Progress goes out through
 * SyncOutput, and the last methods run configurable read/write actions taken from PARAMETROS rows
 * of type WEB.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Comunes;
using Newtonsoft.Json;
using UtilData;
using WooCommerceNET;
using WooCommerceNET.Base;
using WooCommerceNET.WooCommerce.v3;

namespace BE_Comprobantes
{
    public class BEIntegracionesWC
    {
        /// <summary>
        /// Shared environment: EN.DB and EN.Query reach the local database, and EN.PH holds
        /// whichever parameter row was last loaded with Setear. Every method here reads CONFIG_,
        /// MEMO1_, MEMO2_ and similar fields from EN.PH, so the row loaded last decides which
        /// values they see.
        /// </summary>
        public SylaVel.Entorno EN;
        /// <summary>
        /// Voucher being built by BajarPedidos and BajarPedidosB2B. Each call creates a new one,
        /// and it is then reused for every order in that run, so its detail rows must be cleared
        /// per order.
        /// </summary>
        public BEComproNoCon ComproNoCon;
        /// <summary>
        /// Created in the constructor. Supplies article attribute rows, family rows and stored
        /// image rows to the upload methods.
        /// </summary>
        public BE_Stock.BEStock StockHelper;
        public int IDNroGroupVendedores = 480;
        /// <summary>
        /// Suffix of the parameter row that holds the store connection. With NroTienda = 2, every
        /// lookup loads "WooCommercePedidos2".
        /// </summary>
        public int NroTienda { get; set; }
        /// <summary>
        /// When true, SubirArticulos does not write the store product ID back into ARTICULOS, and
        /// SyncClientes refuses to run and returns "ERROR ModoSinID".
        /// </summary>
        public bool ModoSinID { get; set; }
        /// <summary>
        /// Picks the remote database helper for LeerAccion, ProcesarAccion and ProcesarAccionFinal:
        /// 1 uses SQLServerHelper and any other value uses MySQLHelper.
        /// </summary>
        public int ModoSQL;
        // Lista de categorías cacheadas
        private List<ProductCategory> _Categorias;
        /// <summary>
        /// Cached store attributes. SubirRubrosEnCategorias fills it and ValidarAtributos refreshes
        /// it after it creates an attribute. ActualizarArticulos and ValidarAtributos read it
        /// without a null check, so SubirRubrosEnCategorias must have run first on this instance.
        /// </summary>
        private List<ProductAttribute> _AttributesWooComerce;
        /// <summary>
        /// msg is the progress text. Every invocation in this class passes 0 for both tot and
        /// avance, so subscribers get only the message.
        /// </summary>
        public delegate void SyncOutputEventHandler(string msg, int tot, int avance);
        public event SyncOutputEventHandler SyncOutput;

        /// <summary>
        /// Only EN and StockHelper are set here. ComproNoCon, _Categorias and _AttributesWooComerce
        /// stay null until a download or SubirRubrosEnCategorias fills them.
        /// </summary>
        public BEIntegracionesWC(SylaVel.Entorno en)
        {
            EN = en;
            StockHelper = new BE_Stock.BEStock(EN);
        }

        /// <summary>
        /// Downloads pending store orders and saves each one as a local voucher. Header defaults
        /// come from the store parameter row: Codigo from TEXTO1_, PtoVta from NUMER1_, Letra from
        /// TEXTO2_ and the account from NUMER2_. Each order that saves is moved to another status
        /// so it is not fetched again, and an order that fails stays pending for the next run. The
        /// result reads "&lt;ok&gt; Pedidos importados&lt;errors&gt; con Errores" with no space
        /// between the parts, e.g. 3 saved and 1 failed give "3 Pedidos importados1 con Errores".
        /// </summary>
        public async Task<string> BajarPedidos()
        {
            try
            {
                EN.PH.Setear("WooCommercePedidos" + NroTienda.ToString());
                ComproNoCon = new BEComproNoCon(EN);
                ComproNoCon.Codigo = EN.PH.TEXTO1_;
                ComproNoCon.PtoVta = Comunes.FuncionesComunes.NNInt16(EN.PH.NUMER1_);
                ComproNoCon.Letra = EN.PH.TEXTO2_;
                ComproNoCon.NroCuenta = Comunes.FuncionesComunes.NNInt32(EN.PH.NUMER2_);
                ComproNoCon.Cab.FECHA_ = DateTime.Today;
                ComproNoCon.Cab.MONEDA_ = ComproNoCon.MonedaXDefecto;
                // The URL comes from CONFIG_, and MEMO1_/MEMO2_ are the same key and secret that
                // ConfigureHttpClient sends as Basic credentials.
                RestAPI rest = new RestAPI(EN.PH.CONFIG_, EN.PH.MEMO1_, EN.PH.MEMO2_, true);
                WCObject wc = new WCObject(rest);
                Dictionary<string, string> parametrosonly = new Dictionary<string, string>
                    {
                        { "status", "pending" },
                        { "orderby", "date" }
                    };
                // Only orders with status "pending" are requested, ordered by date, in a single
                // GetAll call.
                List<Order> allorders = await wc.Order.GetAll(parametrosonly);
                int cantError = 0;
                int cantExito = 0;
                foreach (Order o in allorders)
                {
                    // The web order id becomes the local voucher number, so a saved voucher can be
                    // traced back to its store order.
                    ComproNoCon.Numero = Comunes.FuncionesComunes.NNInt32(o.id);
                    ComproNoCon.Cab.NRODES_ = o.customer_id.ToString();
                    StringBuilder obs = new StringBuilder();
                    obs.Append("Método de Pago: " + o.payment_method_title + ".-");
                    obs.Append("Datos de envío:");
                    // Every public property of the shipping object is written as ",Label=value",
                    // with the label translated by PropToName. An empty field still shows up, e.g.
                    // ",Empresa=".
                    foreach (PropertyInfo info in o.shipping.GetType().GetProperties())
                    {
                        obs.Append(string.Format(",{0}={1}", PropToName(info.Name), info.GetValue(o.shipping, null)));
                    }
                    // Shipping cost is taken from the first shipping line only, and 0 is written
                    // when the order has none.
                    obs.Append(string.Format(",Gastos de envío ={0}", o.shipping_lines.Count > 0 ? o.shipping_lines[0].total : 0));
                    obs.Append(".-Notas adicionales: " + o.customer_note);
                    ComproNoCon.Cab.OBSERV_ = obs.ToString();
                    // Required because ComproNoCon is shared across the loop. Without the clear,
                    // each voucher would also carry the lines of every earlier order.
                    ComproNoCon.DtDet().Rows.Clear();
                    foreach (OrderLineItem l in o.line_items)
                    {
                        ComproNoCon.StockHelper.Article.CODIGO_ = l.sku;
                        // A line is added only if its SKU validates as a local article code. Lines
                        // with unknown SKUs are dropped without a message and the voucher is still
                        // saved without them.
                        if (ComproNoCon.StockHelper.Article.Validar())
                        {
                            // Quantity and price come from the web line, with missing values taken
                            // as 0. The VAT rate comes from the local article just validated.
                            ComproNoCon.AddArt(l.sku, l.quantity.GetValueOrDefault(), l.price.GetValueOrDefault(), ComproNoCon.StockHelper.Article.IVA_, 0, "", 0, 0, 0, false, 0, -999, 0, 0, 0, 0, 0, 0, 0, "", "");
                        }
                    }
                    // Grabar returning 0 means the voucher was not saved. The order is counted as
                    // an error and its store status is left untouched.
                    if (ComproNoCon.Grabar() == 0)
                    {
                        cantError++;
                    }
                    else
                    {
                        var wrt = wc.Order;
                        // Production runs mark the order "completed" and other runs mark it
                        // "processing". Either status keeps it out of the "pending" filter used
                        // above.
                        await wrt.Update(o.id.Value, new Order { status = Comunes.FuncionesComunes.esProduccion ? "completed" : "processing" });
                        cantExito++;
                    }
                }
                return cantExito.ToString() + " Pedidos importados" + cantError.ToString() + " con Errores";
            }
            catch (Exception ex)
            {
                // Any exception ends the whole run. Orders already saved and updated before it
                // stay that way, and the counts are not reported.
                return "***ERROR***" + ex.Message;
            }
        }
        /// <summary>
        /// Wholesale version of BajarPedidos. Each order is tied to a local account through the
        /// store customer's username, and the seller and transport data come from that account. The
        /// observations use billing data rather than shipping data. When BOOLE2_ is set, local
        /// prices replace the web prices, and the text of every failure is appended to the returned
        /// summary.
        /// </summary>
        public async Task<string> BajarPedidosB2B()
        {
            string sErrores = string.Empty;
            try
            {
                EN.PH.Setear("WooCommercePedidos" + NroTienda.ToString());
                ComproNoCon = new BEComproNoCon(EN);
                ComproNoCon.Codigo = EN.PH.TEXTO1_;
                ComproNoCon.PtoVta = Comunes.FuncionesComunes.NNInt16(EN.PH.NUMER1_);
                ComproNoCon.Letra = EN.PH.TEXTO2_;
                ComproNoCon.NroCuenta = Comunes.FuncionesComunes.NNInt32(EN.PH.NUMER2_);
                ComproNoCon.Cab.FECHA_ = DateTime.Today;
                ComproNoCon.Cab.MONEDA_ = ComproNoCon.MonedaXDefecto;
                // Fixes price list 1, which the price recalculation below uses when
                // ActualizaPrecios is true.
                ComproNoCon.LisPre.NUMERO_ = 1;
                // BOOLE2_ of the store parameter row turns on recalculating each line from local
                // data before saving.
                bool ActualizaPrecios = EN.PH.BOOLE2_;
                RestAPI rest = new RestAPI(EN.PH.CONFIG_, EN.PH.MEMO1_, EN.PH.MEMO2_, true, null, null);
                WCObject wc = new WCObject(rest);
                Dictionary<string, string> parametrosonly = new Dictionary<string, string>
                    {
                        { "status", "pending" },
                        { "orderby", "date" }
                    };
                List<Order> allorders = await wc.Order.GetAll(parametrosonly);
                int cantError = 0;
                int cantExito = 0;
                foreach (Order pedido in allorders)
                {
                    ComproNoCon.Numero = Comunes.FuncionesComunes.NNInt32(pedido.id);
                    // A guest order has no customer id and cannot be matched to an account. It is
                    // counted as an error and stays pending in the store.
                    if (pedido.customer_id.GetValueOrDefault() == 0)
                    {
                        cantError++;
                        sErrores = sErrores + "Cliente no Encontrado; ID TiendaWeb: " + pedido.customer_id.ToString();
                        continue;
                    }
                    Customer c = await wc.Customer.Get(pedido.customer_id.Value);
                    // The store username is expected to hold the local account number, which is
                    // how SyncClientes creates customers (username = NUMINT). A non-numeric
                    // username leads to the "not found" branch below.
                    ComproNoCon.NroCuenta = Comunes.FuncionesComunes.NNInt32(c.username);
                    // Checked after the account number is assigned. Zero is treated as "no such
                    // local account".
                    if (ComproNoCon.Cab.CTACTE_ == 0)
                    {
                        cantError++;
                        sErrores = sErrores + "Cliente no Encontrado; ID TiendaWeb: " + pedido.customer_id.ToString();
                    }
                    else
                    {
                        // The voucher takes the seller of the matched account.
                        ComproNoCon.Cab.VENDED_ = ComproNoCon.Cuenta.VENDED_;
                        SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Importando Cliente: " + ComproNoCon.Cuenta.NOMBRE_, 0, 0);
                        // CampoDelTransporte chooses which account field holds the transport
                        // number: 1 uses NUMER1_ and 2 uses NUMER2_. Driver and vehicle are then
                        // read from VEHICULOSTRANSPORTE for that number.
                        if (ComproNoCon.ConTransportes && ComproNoCon.CampoDelTransporte != 0)
                        {
                            if (ComproNoCon.CampoDelTransporte == 1)
                            {
                                ComproNoCon.MovTran.NUMTRA_ = ComproNoCon.Cuenta.NUMER1_;
                            }
                            if (ComproNoCon.CampoDelTransporte == 2)
                            {
                                ComproNoCon.MovTran.NUMTRA_ = ComproNoCon.Cuenta.NUMER2_;
                            }
                            ComproNoCon.MovTran.NUMCHO_ = Comunes.FuncionesComunes.NNInt16(EN.DB.GetNumber("Select CHOFER from VEHICULOSTRANSPORTE where NUMVEH = " + ComproNoCon.MovTran.NUMTRA_));
                            ComproNoCon.MovTran.NUMVEH_ = Comunes.FuncionesComunes.NNInt16(EN.DB.GetNumber("Select VEHICULO from VEHICULOSTRANSPORTE where NUMVEH = " + ComproNoCon.MovTran.NUMTRA_));
                        }
                        StringBuilder obs = new StringBuilder();
                        // Unlike BajarPedidos, the observations start with the web order number
                        // and then list billing data rather than shipping data.
                        obs.Append("Número de Pedido WEB" + pedido.id.ToString() + ".-");
                        foreach (PropertyInfo billinginfo in pedido.billing.GetType().GetProperties())
                        {
                            // Billing properties whose value prints as an empty string are left
                            // out, so only filled fields reach OBSERV_.
                            if (!string.IsNullOrEmpty(billinginfo.GetValue(pedido.billing, null).ToString()))
                            {
                                obs.Append(string.Format(",{0}={1}", PropToName(billinginfo.Name), billinginfo.GetValue(pedido.billing, null)));
                            }
                        }
                        obs.Append(".-Notas adicionales: " + pedido.customer_note);
                        ComproNoCon.Cab.OBSERV_ = obs.ToString();
                        ComproNoCon.DtDet().Rows.Clear();
                        foreach (OrderLineItem l in pedido.line_items)
                        {
                            ComproNoCon.StockHelper.Article.CODIGO_ = l.sku;
                            if (ComproNoCon.StockHelper.Article.Validar())
                            {
                                ComproNoCon.AddArt(l.sku, l.quantity.GetValueOrDefault(), l.price.GetValueOrDefault(), ComproNoCon.StockHelper.Article.IVA_, 0, "", 0, 0, 0, false, 0, -999, 0, 0, 0, 0, 0, 0, 0, "", "");
                            }
                        }
                        // Each detail row is refreshed from the local article and its subtotal
                        // recomputed, then the voucher totals are recomputed. The saved prices
                        // therefore follow price list 1 instead of the prices sent by the store.
                        if (ActualizaPrecios)
                        {
                            foreach (DataRow dr in ComproNoCon.DtDet().Rows)
                            {
                                ComproNoCon.SetArticulo(dr, false, false);
                                ComproNoCon.CalcSubTot(dr);
                            }
                            ComproNoCon.CalcTot();
                        }
                        string err = string.Empty;
                        // This Grabar overload returns the failure text through err, and that text
                        // is gathered into sErrores for the summary.
                        if (ComproNoCon.Grabar(ref err) == 0)
                        {
                            cantError++;
                            sErrores += err;
                        }
                        else
                        {
                            var wrt = wc.Order;
                            await wrt.Update(pedido.id.Value, new Order { status = Comunes.FuncionesComunes.esProduccion ? "completed" : "processing" });
                            cantExito++;
                        }

                    }
                }
                // Same summary as BajarPedidos, followed by every collected error message run
                // together without separators.
                return cantExito.ToString() + " Pedidos importados" + cantError.ToString() + " con Errores" + sErrores;
            }
            catch (Exception ex)
            {
                return "***ERROR***" + ex.Message;
            }
        }
        /// <summary>
        /// Turns WooCommerce address property names into Spanish labels for the order observations.
        /// Any other name comes back unchanged, e.g. "postcode" gives "Cód. Postal" and "email"
        /// stays "email".
        /// </summary>
        internal static string PropToName(string prop)
        {
            switch (prop)
            {
                case "last_name": return "Apellido";
                case "first_name": return "Nombre";
                case "company": return "Empresa";
                case "address_1": return "Dirección";
                case "address_2": return "Dirección 2";
                case "postcode": return "Cód. Postal";
                case "city": return "Ciudad";
                case "state": return "Estado";
                case "country": return "País";
                default: return prop;
            }
        }
        /// <summary>
        /// Bulk upload of articles. Every row becomes a Product, new when EXTERNALID is 0 and an
        /// update otherwise. Products are sent through ActualizarBatch each time 100 have gathered,
        /// plus once more for the remainder. Each product carries discounted and regular prices,
        /// stock, a subrubro category, tax class, cross-sells, a fixed attribute plus the article's
        /// own attributes, and optional images. The result counts batches, not products: 250 rows
        /// give three batches (100, 100, 50) and " Actualizadas: 3".
        /// </summary>
        public async Task<string> ActualizarArticulos(DataTable articulos, bool ConIva = true, bool ConDescri = true, bool ConImage = false, bool subeFamilias = false)
        {
            try
            {
                // Fills the category and attribute caches on first use. Later steps look up
                // categories in _Categorias and read _AttributesWooComerce.
                if (_Categorias == null || _Categorias.Count == 0)
                {
                    await SubirRubrosEnCategorias(articulos);
                }
                List<Product> update = new List<Product>();
                List<Product> crear = new List<Product>();
                // One ARTICULOS instance is reused to look up both equivalent codes of each row.
                ARTICULOS Art = new ARTICULOS(EN);
                int Page = 0;
                foreach (DataRow articulo in articulos.Rows)
                {
                    // When ConDescri is false the product name stays null instead of taking the
                    // local description.
                    var pDescri = ConDescri ? FuncionesComunes.NNString(articulo[STOCK_.ARTDES_]) : null;
                    var pObserv = FuncionesComunes.NNString(articulo["OBSOLMEDORNES"]);
                    // Up to two equivalent codes (ARTEQUIV1, ARTEQUIV2) are appended to the
                    // description after ".-". Those that exist locally also add their stored store
                    // ID as a cross-sell. For example, a description "X" with ARTEQUIV1 "A1"
                    // becomes "X.-A1".
                    List<ulong> Equivalencias = new List<ulong>();
                    if (FuncionesComunes.NNString(articulo["ARTEQUIV1"]) != string.Empty)
                    {
                        pObserv += ".-" + FuncionesComunes.NNString(articulo["ARTEQUIV1"]);
                        Art.CODIGO_ = FuncionesComunes.NNString(articulo["ARTEQUIV1"]);
                        if (Art.Validar())
                        {
                            Equivalencias.Add((ulong)Art.WOOID_);
                        }
                    }
                    if (FuncionesComunes.NNString(articulo["ARTEQUIV2"]) != string.Empty)
                    {
                        pObserv += ".-" + FuncionesComunes.NNString(articulo["ARTEQUIV2"]);
                        Art.CODIGO_ = FuncionesComunes.NNString(articulo["ARTEQUIV2"]);
                        if (Art.Validar())
                        {
                            Equivalencias.Add((ulong)Art.WOOID_);
                        }
                    }
                    var pCodigo = FuncionesComunes.NNString(articulo[STOCK_.ARTCOD_]);
                    var pRubro = FuncionesComunes.NNString(articulo["RUBRONOM"]).ToUpper().Trim();
                    var pSubRub = FuncionesComunes.NNString(articulo["SUBRUBRO"]).ToUpper().Trim();
                    var pNomMar = FuncionesComunes.NNString(articulo["MARCANOM"]).ToUpper().Trim();
                    decimal pPrecio = FuncionesComunes.NNDecimal(articulo[STOCK_.ARTPRE_]);
                    decimal pDesc = FuncionesComunes.NNDecimal(articulo["ARTDESCUENTO"]);
                    // Sale price after the article discount, rounded to 4 decimals. With ARTPRE
                    // 200 and ARTDESCUENTO 15 it is 200 - 30 = 170.0000. It becomes price and
                    // sale_price, while regular_price keeps the undiscounted price.
                    decimal precio_dto = Math.Round(pPrecio - (pPrecio * (pDesc / 100M)), 4);
                    decimal pIVA = FuncionesComunes.NNDecimal(articulo["ARTIVA"]);
                    int pStkFis = FuncionesComunes.NNInt32(articulo["ARTSTKFIS"]);
                    int pPerfil = FuncionesComunes.NNInt32(articulo["PERFIL"]);
                    // EXTERNALID holds the store product ID. 0 is turned into null, which routes
                    // the product to the create list further down.
                    ulong? pID = (ulong)FuncionesComunes.NNInt32(articulo["EXTERNALID"]);
                    if (pID == 0) { pID = null; }
                    // "0" means no tax class: tax_class stays null and tax_status is "taxable".
                    // Each of the next two lines loads another parameter row and, if its NUMER1_
                    // equals the article's VAT rate, takes the matching class. When both match,
                    // the second one wins. These Setear calls replace the contents of EN.PH, which
                    // is why later HTTP helpers reload the store row first.
                    string sAlicuotaIVA = "0";
                    if (EN.PH.Setear(b.dl.꾋꿎()) && EN.PH.NUMER1_ == pIVA) { sAlicuotaIVA = b.dl.꾹꾆(); };
                    if (EN.PH.Setear(b.dl.꾹꿔()) && EN.PH.NUMER1_ == pIVA) { sAlicuotaIVA = b.dl.꾹꾹(); };
                    // Runs after precio_dto has been computed from ARTPRE, so only regular_price
                    // takes the ARTPREN value.
                    if (ConIva == false)
                    {
                        pPrecio = FuncionesComunes.NNDecimal(articulo["ARTPREN"]);
                    }
                    // Looks up the subrubro by its uppercased name among child categories (parent
                    // > 0). The first match wins, and if none matches the line is sent with no id.
                    ProductCategoryLine pl = new ProductCategoryLine();
                    if (_Categorias != null && _Categorias.Count > 0)
                    {
                        var r = _Categorias.FirstOrDefault(x => x.name == pSubRub && x.parent > 0);
                        if (r != null)
                        {
                            pl.id = r.id;
                        }
                    }
                    // Images are uploaded before the product is batched so their URLs can go in
                    // the same payload. This returns null when ConImage is false.
                    var imagenes = await UploadProductImagesAsync(pCodigo, FuncionesComunes.NNString(pID), ConImage);
                    //Post de Attributos de Articulo.
                    //Mantener orden estricto en el query.
                    ProductAttribute fixedAttribute = _AttributesWooComerce.FirstOrDefault(x => x.name == b.dl.꾹꽭());
                    List<ProductAttributeLine> atributos = new List<ProductAttributeLine>
                        {
                            new ProductAttributeLine()
                            {
                                id = fixedAttribute.id,
                                name = b.dl.꾹꽭(),
                                options = new List<string> { pNomMar },
                                visible = true
                            }
                        };
                    // The two family levels are read from columns named by b.dl.꾹꿃() and
                    // b.dl.꾔꿌(), and they select which attribute rows apply to this article.
                    var infoSubFamilia = FuncionesComunes.NNString(articulo[b.dl.꾹꿃()]).ToUpper().Trim();
                    var infoSubSubFamilia = FuncionesComunes.NNString(articulo[b.dl.꾔꿌()]).ToUpper().Trim();
                    var dtAtributos = StockHelper.GetAllAtributosArticulo(infoSubFamilia, infoSubSubFamilia, pCodigo);
                    // ValidarAtributos creates any attribute the store lacks, so every line
                    // returned carries a store attribute id.
                    foreach (ProductAttributeLine l in await ValidarAtributos(dtAtributos))
                    {
                        atributos.Add(l);
                    }
                    // catalog_visibility is "visible" only for PERFIL 1 or 4, and every other
                    // profile hides the product. short_description holds the code with separators
                    // removed by LimpiarCodigo.
                    Product p = new Product()
                    {
                        id = pID,
                        sku = pCodigo,
                        name = pDescri,
                        description = pObserv,
                        price = precio_dto,
                        sale_price = precio_dto,
                        regular_price = pPrecio,
                        manage_stock = true,
                        categories = new List<ProductCategoryLine> { pl },
                        stock_quantity = pStkFis,
                        catalog_visibility = pPerfil == 1 || pPerfil == 4 ? "visible" : "hidden",
                        cross_sell_ids = Equivalencias,
                        short_description = LimpiarCodigo(pCodigo),
                        tax_class = sAlicuotaIVA == "0" ? null : sAlicuotaIVA,
                        tax_status = sAlicuotaIVA == "0" ? "taxable" : "none",
                        images = imagenes,
                        attributes = atributos
                    };
                    if (pID == null)//articulo nuevo;
                    {
                        crear.Add(p);
                    }
                    else
                    {
                        update.Add(p);
                    }
                    // WooCommerce batch endpoints take at most 100 items, so creations and updates
                    // together are flushed as soon as they reach 100.
                    if ((update.Count + crear.Count) == 100)
                    {
                        Page++;
                        SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Página: " + Page.ToString() + " del " + (Page * 100).ToString(), 0, 0);
                        await ActualizarBatch(update, crear, ConImage);
                        // Clearing after the await is needed because the ProductBatch passed to
                        // ActualizarBatch holds these same list objects.
                        crear.Clear();
                        update.Clear();
                    }
                }
                if ((update.Count + crear.Count) > 0)
                {
                    Page++;
                    // The shown total is the real product count. E.g. on the third batch with 50
                    // items it reads "Página: 3 del 250".
                    SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Página: " + Page.ToString() + " del " + ((Page - 1) * 100 + crear.Count + update.Count).ToString(), 0, 0);
                    await ActualizarBatch(update, crear, ConImage);
                }

                // Family metadata is sent once, after every product batch has gone up.
                if (subeFamilias)
                {
                    var dtFamiliasXArt = StockHelper.ConsultarFamiliasArticulosTienda();
                    if (dtFamiliasXArt.Rows.Count > 0)
                    {
                        SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " Importando Familias de Artículos...", 0, 0);
                        await SubirFamilias(dtFamiliasXArt);
                    }
                }
                return " Actualizadas: " + Page.ToString();
            }
            catch (Exception ex)
            {
                return "***ERROR***" + ex.Message;
            }
        }
        /// <summary>
        /// Writes family relations into product meta_data through direct PUTs to
        /// products/&lt;code&gt;. Rows of type "V" are grouped by child (HIJO), and each child gets
        /// one meta entry listing all its parents. For example, rows (V,H1,P1) and (V,H1,P2) give
        /// one PUT to products/H1 with value [P1,P2]. Each type "F" row gets two PUTs: the child is
        /// flagged "aplica-despiece", and the parent gets "artdespiecehijo" set to the child code.
        /// Failed PUTs are reported through SyncOutput and do not stop the loop.
        /// </summary>
        private async Task SubirFamilias(DataTable dtFamiliasXArt)
        {
            Dictionary<string, List<string>> productAttendedFamilia = new Dictionary<string, List<string>>();
            List<DataRow> despieces = new List<DataRow>();
            foreach (DataRow r in dtFamiliasXArt.Rows)
            {
                var tipoArt = r["TIPOART"].ToString();
                var hijo = r["HIJO"].ToString();
                var padre = r["PADRE"].ToString();
                if (tipoArt.Equals("V"))
                {
                    if (!productAttendedFamilia.ContainsKey(hijo))
                    {
                        productAttendedFamilia[hijo] = new List<string>();
                    }
                    productAttendedFamilia[hijo].Add(padre);
                }
                else if (tipoArt.Equals("F"))
                {
                    despieces.Add(r);
                }
                else
                {
                    // Rows are all classified before any request is sent, so one unknown type
                    // aborts the whole family upload without changing the store.
                    throw new Exception($"No se reconoce el tipo de articulo: {tipoArt} al intentar subir familia.");
                }
            }
            // Procesar productos atendidos por su Familia
            HttpClient client = ConfigureHttpClient();
            // ConfigureHttpClient returns null when the store parameter row cannot be loaded. The
            // method then ends silently with nothing sent.
            if (client == null)
            {
                return;
            }
            // Read only after ConfigureHttpClient has reloaded the store row into EN.PH, so
            // CONFIG_ is the store base URL and not a value from another parameter row.
            string baseUrl = EN.PH.CONFIG_ + "products/";

            foreach (var item in productAttendedFamilia)
            {
                var sku = item.Key;
                var requestUrl = baseUrl + sku;
                var listaFamilias = item.Value.ToArray();
                var body = new
                {
                    meta_data = new[] {
                                        new
                                        {
                                            // The meta key is whatever b.dl.꾹꾼() returns, and the
                                            // value is the array of parent codes.
                                            key = b.dl.꾹꾼(),
                                            value = listaFamilias
                                        }
                                      }
                };
                var response = await SendPutRequestAsync(client, requestUrl, body);
                if (!response.IsSuccessStatusCode)
                {
                    SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + $" No se pudo agregar relación Familia a Artículo:{sku} ESTADO:{response.StatusCode}", 0, 0);
                }
            }
            //Procesar productos Despiece por su Familia
            foreach (var item in despieces)
            {
                var sku = item["HIJO"].ToString();
                var codParent = item["PADRE"].ToString();
                var requestUrl = baseUrl + sku;
                var body = new
                {
                    meta_data = new[] {
                                        new
                                        {
                                            key = b.dl.꾹꾇(),
                                            value = "aplica-despiece"
                                        }
                                      }
                };
                var response = await SendPutRequestAsync(client, requestUrl, body);
                if (!response.IsSuccessStatusCode)
                {
                    SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + $" No se pudo agregar relación Despiece a Artículo:{sku} ESTADO:{response.StatusCode}", 0, 0);
                }

                // Second write of the pair: the parent product records which child it is split
                // into.
                var bodyGroup = new
                {
                    meta_data = new[] {
                                        new
                                        {
                                            key = "artdespiecehijo",
                                            value = sku
                                        }
                                      }
                };

                requestUrl = baseUrl + codParent;
                response = await SendPutRequestAsync(client, requestUrl, bodyGroup);
                if (!response.IsSuccessStatusCode)
                {
                    SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + $" No se pudo agregar meta Despiece a Artículo:{codParent} ESTADO:{response.StatusCode}", 0, 0);
                }
            }
        }
        /// <summary>
        /// Turns attribute rows (NOMBRE, VALOR) into product attribute lines, each with a single
        /// option. A name missing from the store is first created there, after which the whole
        /// attribute list is re-read so later rows with the same name find it. Names are compared
        /// exactly, including case. If the store returns null on creation, that row produces no
        /// line. Any exception is rethrown with the attribute name added.
        /// </summary>
        public async Task<List<ProductAttributeLine>> ValidarAtributos(DataTable dtAtributos)
        {
            HashSet<string> atributosExistentes = new HashSet<string>(_AttributesWooComerce.Select(a => a.name));
            List<ProductAttributeLine> atributosProducto = [];
            foreach (DataRow row in dtAtributos.Rows)
            {
                var nombreAtributo = row["NOMBRE"].ToString();
                var nuevoValor = row["VALOR"].ToString();
                try
                {
                    if (!atributosExistentes.Contains(nombreAtributo))
                    {
                        // Loads the store row again because earlier tax lookups may have replaced
                        // EN.PH.
                        EN.PH.Setear("WooCommercePedidos" + NroTienda.ToString());
                        RestAPI rest = new RestAPI(EN.PH.CONFIG_, EN.PH.MEMO1_, EN.PH.MEMO2_, true);
                        WCObject wc = new WCObject(rest);
                        var wrtAttr = wc.Attribute;
                        ProductAttribute newAttr = new()
                        {
                            name = nombreAtributo
                        };
                        ProductAttribute atributo = await wrtAttr.Add(newAttr);
                        if (atributo is not null)
                        {
                            // Reloading the full list keeps the cache and the set in step with the
                            // store. The next row naming this attribute then takes the else branch
                            // instead of trying to create it again.
                            _AttributesWooComerce = await wrtAttr.GetAll();
                            atributosExistentes = new HashSet<string>(_AttributesWooComerce.Select(a => a.name));
                            ProductAttributeLine productAttributeLine = new()
                            {
                                id = atributo.id,
                                name = nombreAtributo,
                                options = new List<string> { nuevoValor },
                                visible = true
                            };
                            atributosProducto.Add(productAttributeLine);
                        }
                    }
                    else
                    {
                        // Uses the first cached attribute with exactly this name, and takes its
                        // store id for the line.
                        var selAtributoDb = _AttributesWooComerce.FirstOrDefault(x => x.name == nombreAtributo);
                        ProductAttributeLine productAttributeLine = new()
                        {
                            id = selAtributoDb.id,
                            name = nombreAtributo,
                            options = new List<string> { nuevoValor },
                            visible = true
                        };
                        atributosProducto.Add(productAttributeLine);

                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error al crear atributo: " + nombreAtributo + "-ERROR: " + ex.Message);
                }
            }
            return atributosProducto;
        }
        /// <summary>
        /// Sends one create/update batch and stores the results locally. The store ID of each
        /// created product is written to ARTICULOS.EXTERNALID by SKU, so the next
        /// ActualizarArticulos run sends it as an update. With ConImage, the image rows of both
        /// created and updated products are synced through ActualizaIDImagen. The IMAGENES object
        /// is disposed in the finally block even when a database step throws.
        /// </summary>
        private async Task ActualizarBatch(List<Product> update, List<Product> crear, bool ConImage)
        {
            try
            {
                EN.PH.Setear("WooCommercePedidos" + NroTienda.ToString());
                RestAPI rest = new RestAPI(EN.PH.CONFIG_, EN.PH.MEMO1_, EN.PH.MEMO2_, true);
                WCObject wc = new WCObject(rest);
                var wrtProd = wc.Product;
                var one = new ProductBatch
                {
                    update = update,
                    create = crear
                };
                // UpdateRange posts both lists in one batch call. The result lists created and
                // updated products with their store IDs.
                var result = await wrtProd.UpdateRange(one);
                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + (result.create == null ? "" : " Creados " + result.create.Count.ToString()) + (result.update == null ? "" : ", Actualizados " + result.update.Count.ToString()), 0, 0);
                IMAGENES IMG = new IMAGENES(EN);
                try
                {
                    if (result.create != null)
                    {
                        foreach (Product item in result.create)
                        {
                            // Single quotes in the SKU are doubled so the literal stays
                            // well-formed, e.g. A'1 becomes 'A''1'.
                            EN.DB.Execute("UPDATE ARTICULOS SET EXTERNALID = " + item.id.ToString() + " WHERE CODIGO = '" + (item.sku ?? "").Replace("'", "''") + "'");
                            if (ConImage)
                            {
                                ActualizaIDImagen(item, IMG);
                            }
                        }
                    }
                    if (result.update != null)
                    {
                        foreach (Product item in result.update)
                        {

                            if (ConImage)
                            {
                                ActualizaIDImagen(item, IMG);
                            }
                        }
                    }
                }
                finally
                {
                    if (IMG != null) { ((IDisposable)IMG).Dispose(); }
                }
            }
            catch (Exception ex)
            {
                // Rethrows to ActualizarArticulos, whose catch turns it into the "***ERROR***"
                // result and ends the upload.
                throw ex;
            }
        }
        /// <summary>
        /// The image name holds the local image number set by UploadProductImagesAsync, and that
        /// number finds the IMAGENES row. The row is rewritten with store id, position, URL and alt
        /// text only when the stored store id differs, so re-sent images that were already linked
        /// cause no database write.
        /// </summary>
        private void ActualizaIDImagen(Product p, IMAGENES IMG)
        {
            try
            {
                if (p.images is null) { return; }
                foreach (var item in p.images)
                {
                    IMG.NUMERO_ = FuncionesComunes.NNInt32(item.name);
                    if (IMG.Validar())
                    {
                        if (IMG.WOOID_ != FuncionesComunes.NNInt32(item.id))
                        {
                            IMG.WOOID_ = FuncionesComunes.NNInt32(item.id);
                            IMG.ORDEN_ = FuncionesComunes.NNInt16(item.position);
                            IMG.URL_ = FuncionesComunes.NNString(item.src);
                            IMG.ALT_ = FuncionesComunes.NNString(item.alt);
                            IMG.Modificar();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Uploads articles one at a time instead of in batches. Each SKU is looked up in the
        /// store. An existing product is updated only when price, stock or visibility differ, and
        /// an unchanged one is neither sent nor counted. A missing product is created with a
        /// "Marca" attribute and then updated once more with the same payload. Unlike
        /// ActualizarArticulos, no discount is applied, images are not sent, and two categories are
        /// set: subrubro and brand. A failure on one article is counted and reported, and the loop
        /// goes on.
        /// </summary>
        public async Task<string> SubirArticulos(DataTable articulos, bool ConIva = true, bool ConDescri = true, bool subeFamilias = false)
        {
            try
            {
                EN.PH.Setear("WooCommercePedidos" + NroTienda.ToString());
                RestAPI rest = new RestAPI(EN.PH.CONFIG_, EN.PH.MEMO1_, EN.PH.MEMO2_, true);
                WCObject wc = new WCObject(rest);
                // Fills the category and attribute caches, which the category lookups and
                // ValidarAtributos below depend on.
                if (_Categorias == null || _Categorias.Count == 0)
                {
                    await SubirRubrosEnCategorias(articulos);
                }
                int cantError = 0;
                int cantExito = 0;
                ARTICULOS Art = new ARTICULOS(EN);
                foreach (DataRow articulo in articulos.Rows)
                {
                    var pDescri = FuncionesComunes.NNString(articulo[STOCK_.ARTDES_]);
                    var pObserv = FuncionesComunes.NNString(articulo["OBSOLMEDORNES"]);
                    List<ulong> Equivalencias = new List<ulong>();
                    if (FuncionesComunes.NNString(articulo["ARTEQUIV1"]) != string.Empty)
                    {
                        pObserv += ".-" + FuncionesComunes.NNString(articulo["ARTEQUIV1"]);
                        Art.CODIGO_ = FuncionesComunes.NNString(articulo["ARTEQUIV1"]);
                        if (Art.Validar())
                        {
                            Equivalencias.Add((ulong)Art.WOOID_);
                        }
                    }
                    if (FuncionesComunes.NNString(articulo["ARTEQUIV2"]) != string.Empty)
                    {
                        pObserv += ".-" + FuncionesComunes.NNString(articulo["ARTEQUIV2"]);
                        Art.CODIGO_ = FuncionesComunes.NNString(articulo["ARTEQUIV2"]);
                        if (Art.Validar())
                        {
                            Equivalencias.Add((ulong)Art.WOOID_);
                        }
                    }
                    var pCodigo = FuncionesComunes.NNString(articulo[STOCK_.ARTCOD_]);
                    var pRubro = FuncionesComunes.NNString(articulo["RUBRONOM"]).ToUpper().Trim();
                    var pSubRub = FuncionesComunes.NNString(articulo["SUBRUBRO"]).ToUpper().Trim();
                    var pNomMar = FuncionesComunes.NNString(articulo["MARCANOM"]).ToUpper().Trim();
                    // Rounded to 4 decimals here because this value is compared with the store
                    // price below.
                    decimal pPrecio = Math.Round(FuncionesComunes.NNDecimal(articulo[STOCK_.ARTPRE_]), 4);
                    decimal pIVA = FuncionesComunes.NNDecimal(articulo["ARTIVA"]);
                    int pStkFis = FuncionesComunes.NNInt32(articulo["ARTSTKFIS"]);
                    int pPerfil = FuncionesComunes.NNInt32(articulo["PERFIL"]);
                    string sAlicuotaIVA = "0";
                    if (EN.PH.Setear(b.dl.꾋꿎()) && EN.PH.NUMER1_ == pIVA) { sAlicuotaIVA = b.dl.꾹꾆(); };
                    if (EN.PH.Setear(b.dl.꾹꿔()) && EN.PH.NUMER1_ == pIVA) { sAlicuotaIVA = b.dl.꾹꾹(); };
                    if (ConIva == false)
                    {
                        pPrecio = FuncionesComunes.NNDecimal(articulo["ARTPREN"]);
                    }
                    // The brand category is found by the name b.dl.꾹꾥() followed by the uppercased
                    // brand. SubirRubrosEnCategorias does not create such categories, so if none
                    // exists the line goes out without an id.
                    ProductCategoryLine plmar = new ProductCategoryLine();
                    if (_Categorias != null && _Categorias.Count > 0)
                    {
                        var nombre_marca = b.dl.꾹꾥() + pNomMar;
                        ProductCategory markrub = _Categorias.FirstOrDefault(x => x.name == nombre_marca);
                        if (markrub != null)
                        {
                            plmar.id = markrub.id;
                        }
                    }
                    ProductCategoryLine pl = new ProductCategoryLine();
                    if (_Categorias != null && _Categorias.Count > 0)
                    {
                        // Same subrubro match as in ActualizarArticulos: the first child category
                        // with this uppercased name.
                        ProductCategory resultsubrub = _Categorias.FirstOrDefault(x => x.name == pSubRub && x.parent > 0);
                        if (resultsubrub != null)
                        {
                            pl.id = resultsubrub.id;
                        }
                    }
                    //Post de Attributos de Articulo.
                    //Mantener orden estricto en el query.
                    List<ProductAttributeLine> atributos = [];
                    var infoSubFamilia = FuncionesComunes.NNString(articulo[b.dl.꾹꿃()]).ToUpper().Trim();
                    var infoSubSubFamilia = FuncionesComunes.NNString(articulo[b.dl.꾔꿌()]).ToUpper().Trim();
                    var dtAtributos = StockHelper.GetAllAtributosArticulo(infoSubFamilia, infoSubSubFamilia, pCodigo);
                    foreach (ProductAttributeLine l in await ValidarAtributos(dtAtributos))
                    {
                        atributos.Add(l);
                    }
                    try
                    {
                        //1. Verificar si el producto ya existe, por SKU.
                        List<Product> productos = await wc.Product.GetAll(new Dictionary<string, string> { { "sku", pCodigo } });
                        //Si el artículo tiene precio, stock o visibilidad distintos a los de la tienda, actualiza la tienda.
                        if (productos != null && productos.Count >= 1)
                        {
                            // Only price, stock quantity and visibility decide whether to update.
                            // A change in name, description, category or attributes alone sends
                            // nothing.
                            if (FuncionesComunes.NNDecimal(productos[0].price) != pPrecio || pStkFis != FuncionesComunes.NNInt32(productos[0].stock_quantity) || (pPerfil == 1 || pPerfil == 4 ? "visible" : "hidden") != productos[0].catalog_visibility)
                            {
                                SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + "Actualizando:" + pCodigo + "-" + pDescri, 0, 0);
                                //actualizar producto en WooCommerce
                                if (ConDescri)
                                {
                                    Product up = await wc.Product.Update((ulong)FuncionesComunes.NNInt32(productos[0].id), new Product
                                    {
                                        name = pDescri,
                                        price = pPrecio,
                                        sale_price = pPrecio,
                                        regular_price = pPrecio,
                                        description = pObserv,
                                        manage_stock = true,
                                        categories = [pl, plmar],
                                        stock_quantity = pStkFis,
                                        catalog_visibility = pPerfil == 1 || pPerfil == 4 ? "visible" : "hidden",
                                        cross_sell_ids = Equivalencias,
                                        short_description = LimpiarCodigo(pCodigo),
                                        tax_class = sAlicuotaIVA == "0" ? null : sAlicuotaIVA,
                                        tax_status = sAlicuotaIVA == "0" ? "taxable" : "none",
                                        attributes = atributos
                                    });
                                }
                                else
                                {
                                    Product up = await wc.Product.Update((ulong)FuncionesComunes.NNInt32(productos[0].id), new Product
                                    {
                                        price = pPrecio,
                                        sale_price = pPrecio,
                                        regular_price = pPrecio,
                                        manage_stock = true,
                                        categories = [pl, plmar],
                                        stock_quantity = pStkFis,
                                        catalog_visibility = pPerfil == 1 || pPerfil == 4 ? "visible" : "hidden",
                                        cross_sell_ids = Equivalencias,
                                        short_description = LimpiarCodigo(pCodigo),
                                        tax_class = sAlicuotaIVA == "0" ? null : sAlicuotaIVA,
                                        tax_status = sAlicuotaIVA == "0" ? "taxable" : "none",
                                        attributes = atributos
                                    });
                                }
                                Art.CODIGO_ = pCodigo;
                                // The store ID is copied into the local article unless ModoSinID
                                // is set.
                                if (!ModoSinID && Art.Validar())
                                {
                                    Art.WOOID_ = (int)productos[0].id;
                                    Art.Modificar();
                                }
                                cantExito++;
                            }
                        }
                        else //Hay que crear el producto.
                        {
                            SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + "Insertando:" + pCodigo + "-" + pDescri, 0, 0);
                            // Looks for an attribute by searching "Marca" and takes the first
                            // result ordered by name. If the search finds none, an attribute named
                            // "Marca" is created.
                            var lstAtributos = await wc.Attribute.GetAll(new Dictionary<string, string> {
                                    { "search","Marca" } ,
                                    { "orderby", "name" }});
                            ProductAttribute Attpro = (lstAtributos != null && lstAtributos.Count > 0) ? lstAtributos[0] : await wc.Attribute.Add(
                                new ProductAttribute
                                {
                                    name = "Marca",
                                });
                            List<string> nuevoValor = [pNomMar];
                            var productAttributeLine = new ProductAttributeLine
                            {
                                id = Attpro.id,
                                name = Attpro.name,
                                visible = true,
                                variation = false,
                                options = nuevoValor
                            };
                            // The brand line is added after the attributes from ValidarAtributos,
                            // and only for new products.
                            atributos.Add(productAttributeLine);
                            //crear producto en WooCommerce
                            Product p = new Product
                            {
                                name = pDescri,
                                sku = pCodigo,
                                price = pPrecio,
                                sale_price = pPrecio,
                                regular_price = pPrecio,
                                description = pObserv,
                                manage_stock = true,
                                stock_quantity = pStkFis,
                                categories = [pl, plmar],
                                catalog_visibility = pPerfil == 1 || pPerfil == 4 ? "visible" : "hidden",
                                cross_sell_ids = Equivalencias,
                                short_description = LimpiarCodigo(pCodigo),
                                attributes = atributos,
                                default_attributes =
                                [
                                     new ProductDefaultAttribute
                                     {
                                         id = productAttributeLine.id,
                                         name = "Marca",
                                         option= pNomMar,
                                     }
                                ],
                                tax_class = sAlicuotaIVA == "0" ? null : sAlicuotaIVA,
                                tax_status = sAlicuotaIVA == "0" ? "taxable" : "none"
                            };
                            var result = await wc.Product.Add(p);
                            Art.CODIGO_ = pCodigo;
                            if (!ModoSinID && Art.Validar())
                            {
                                Art.WOOID_ = (int)result.id;
                                Art.Modificar();
                            }

                            //actualiza el producto recién creado.
                            await wc.Product.Update(result.id.Value, p);
                            cantExito++;
                        }
                    }
                    catch (Exception ex)
                    {
                        cantError++;
                        SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + "Error en Producto:" + pCodigo + "-" + ex.Message, 0, 0);
                    }
                    // This block sits inside the per-article loop, so the family query and upload
                    // run after every article row, not once at the end.
                    if (subeFamilias)
                    {
                        var dtFamiliasXArt = StockHelper.ConsultarFamiliasArticulosTienda();
                        if (dtFamiliasXArt.Rows.Count > 0)
                        {
                            SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " Importando Familias de Artículos...", 0, 0);
                            await SubirFamilias(dtFamiliasXArt);
                        }
                    }
                }
                // Counts only articles that were actually sent. Unchanged existing products count
                // as neither success nor error.
                return cantExito.ToString() + " Productos importados" + cantError.ToString() + " con Errores";
            }
            catch (Exception ex)
            {
                return "***ERROR***" + ex.Message;
            }
        }
        /// <summary>
        /// Rebuilds the category cache by reading every store category 100 per page, and reloads
        /// the attribute cache. It then creates a top-level category for each local rubro name
        /// missing from the store, and a child category for each missing subrubro under its rubro,
        /// in batches of 100. Created categories are added to the cache so the subrubro pass can
        /// find their parent ids. Finally it creates the fixed attribute named by b.dl.꾹꽭() if
        /// absent.
        /// </summary>
        public async Task<string> SubirRubrosEnCategorias(DataTable articulos)
        {
            try
            {
                EN.PH.Setear("WooCommercePedidos" + NroTienda.ToString());
                RestAPI rest = new RestAPI(EN.PH.CONFIG_, EN.PH.MEMO1_, EN.PH.MEMO2_, true);
                WCObject wc = new WCObject(rest);
                bool masCategorias = true;
                int page = 1;
                _Categorias = [];
                while (masCategorias)
                {
                    SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Consultando categorias página: " + page.ToString() + " del " + (page * 100).ToString(), 0, 0);
                    var categorias = await wc.Category.GetAll(new Dictionary<string, string> { { "orderby", "name" }, { "per_page", "100" }, { "page", page.ToString() } });
                    if (categorias.Count > 0)
                    {
                        _Categorias.AddRange(categorias);
                        page++;
                        // A page shorter than 100 ends the loop. With 230 categories the pages
                        // hold 100, 100 and 30, and the third page stops it.
                        masCategorias = categorias.Count == 100;
                    }
                    else
                    {
                        masCategorias = false;
                    }
                }
                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Consultando atributos...", 0, 0);
                _AttributesWooComerce = await wc.Attribute.GetAll();
                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + $" Hay {_AttributesWooComerce.Count()} atributos.", 0, 0);
                ProductCategoryBatch pb = new ProductCategoryBatch();
                List<ProductCategory> nuevos = new List<ProductCategory>();
                // Rubro names of articles with IBA = 0 whose rubro profile is not 0, 2 or 3. Names
                // are uppercased and trimmed before comparison, so matching store categories must
                // also be stored uppercase.
                var sqlstring = "Select V.RUBRONOM AS RUBRO from ARTICULOS V inner join RUBROS R on (V.RUBRO = R.CODRUB) where V.IBA = 0 and V.RUBRONOM is not NULL and R.CODRUB is not NULL AND R.PERFIL NOT IN (0,2,3) GROUP BY 1";
                var rubros = EN.Query(sqlstring);
                foreach (DataRow r in rubros.Rows)
                {
                    var nombre_rubro = FuncionesComunes.NNString(r["RUBRO"]).ToUpper().Trim();
                    // Only top-level categories (parent 0) count as existing rubros.
                    ProductCategory resultrub = _Categorias.FirstOrDefault(x => (x.name == nombre_rubro) && x.parent == 0);
                    if (resultrub == null)
                    {
                        nuevos.Add(new ProductCategory
                        {
                            description = nombre_rubro,
                            display = nombre_rubro,
                            name = nombre_rubro,
                            parent = 0
                        });
                        if (nuevos.Count == 100)
                        {
                            SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Subiendo Rubros...", 0, 0);
                            // pb is reused for every batch, and its create list is the nuevos
                            // object itself. The returned categories are copied into the cache
                            // before nuevos is cleared.
                            pb.create = nuevos;
                            var result = await wc.Category.AddRange(pb);
                            _Categorias.AddRange(result.create);
                            nuevos.Clear();
                        }
                    }
                }
                if (nuevos.Count > 0)
                {
                    SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Subiendo Rubros...", 0, 0);
                    pb.create = nuevos;
                    var result = await wc.Category.AddRange(pb);
                    _Categorias.AddRange(result.create);
                    nuevos.Clear();
                }
                // Subrubros with their rubro name, under the same IBA and profile filters as the
                // rubro query.
                sqlstring = "Select R.NOMBRE AS RUBRO, S.NOMBRE as SUBRUBRO from SUBRUBROS S INNER JOIN ARTICULOS A ON (A.SUBRUBRO = S.CODSUBRUB) INNER JOIN RUBROS R on (R.CODRUB = S.RUBRO) where A.IBA = 0 AND S.RUBRO IN (Select codrub from rubros where perfil not in (0,2,3)) GROUP BY 1,2";
                var subrubros = EN.Query(sqlstring);
                foreach (DataRow r in subrubros.Rows)
                {
                    var nombre_rubro = FuncionesComunes.NNString(r["RUBRO"]).ToUpper().Trim();
                    ProductCategory resultrub = _Categorias.FirstOrDefault(x => (x.name == nombre_rubro) && x.parent == 0);
                    // A subrubro is created only when its rubro already exists as a top-level
                    // category. Otherwise the row is skipped.
                    if (resultrub != null)
                    {
                        var nombre_subrubro = FuncionesComunes.NNString(r["SUBRUBRO"]).ToUpper().Trim();
                        // Matched on both name and parent id, so the same subrubro name under two
                        // rubros gets two separate categories.
                        ProductCategory resultsubrub = _Categorias.FirstOrDefault(x => (x.name == nombre_subrubro) && x.parent == resultrub.id);
                        if (resultsubrub == null)
                        {
                            nuevos.Add(new ProductCategory
                            {
                                description = nombre_subrubro,
                                display = nombre_subrubro,
                                name = nombre_subrubro,
                                parent = resultrub.id
                            });
                            if (nuevos.Count == 100)
                            {
                                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Subiendo SubRubros...", 0, 0);
                                pb.create = nuevos;
                                var result = await wc.Category.AddRange(pb);
                                _Categorias.AddRange(result.create);
                                nuevos.Clear();
                            }
                        }
                    }
                }
                if (nuevos.Count > 0)
                {
                    SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Subiendo SubRubros...", 0, 0);
                    pb.create = nuevos;
                    var result = await wc.Category.AddRange(pb);
                    _Categorias.AddRange(result.create);
                    nuevos.Clear();
                }
                // The fixed attribute is created with slug, order and type taken from b.dl values,
                // and added to the cache for ActualizarArticulos.
                if (_AttributesWooComerce.FirstOrDefault(x => { return x.name == b.dl.꾹꽭(); }) == null)
                {
                    ProductAttribute nuevoAtributo = await wc.Attribute.Add(
                                new ProductAttribute
                                {
                                    name = b.dl.꾹꽭(),
                                    slug = b.dl.꾹꾑(),
                                    order_by = b.dl.꾹꾮(),
                                    type = b.dl.꾹꾯(),
                                });
                    if (nuevoAtributo != null)
                    {
                        _AttributesWooComerce.Add(nuevoAtributo);
                    }
                }
                return b.dl.꾒꿝();
            }
            catch (Exception ex)
            {
                return "***ERROR***" + ex.Message;
            }
        }
        /// <summary>
        /// Walks every store product page by page and reconciles it with ARTICULOS by SKU. When the
        /// store ID differs from the local one, it is written to EXTERNALID. Products whose article
        /// has PERFIL 2 or 3, or is not marked VTAWEB_, are set hidden if they are not already.
        /// Store products with no matching local article are deleted. Each page's changes go out as
        /// one batch. The page counter ends one past the last page that had data: two full pages
        /// then an empty one give "Se checkearon 3".
        /// </summary>
        public async Task<string> SyncIDArticulos()
        {
            try
            {
                EN.PH.Setear("WooCommercePedidos" + NroTienda.ToString());
                RestAPI rest = new RestAPI(EN.PH.CONFIG_, EN.PH.MEMO1_, EN.PH.MEMO2_, true);
                WCObject wc = new WCObject(rest);
                int page = 1;
                bool hayMas = true;
                ARTICULOS Art = new ARTICULOS(EN);
                ProductBatch pb = new ProductBatch();
                List<Product> update = new List<Product>();
                List<ulong> delete = new List<ulong>();
                while (hayMas)
                {
                    SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Página: " + page.ToString() + " del " + (page * 100).ToString(), 0, 0);
                    List<Product> prods = await wc.Product.GetAll(new Dictionary<string, string> { { "orderby", "name" }, { "page", page.ToString() } });
                    if (prods.Count <= 0)
                    {
                        hayMas = false;
                    }
                    else
                    {
                        // The lists are per page, so a batch never carries items from an earlier
                        // page.
                        update.Clear();
                        delete.Clear();
                        foreach (var p in prods)
                        {
                            Art.CODIGO_ = p.sku;
                            if (Art.Validar())
                            {
                                if (Art.WOOID_ != (int)p.id.Value)
                                {
                                    // Written directly with SQL. The in-memory Art is not changed,
                                    // so the next lines still see its old WOOID_.
                                    EN.DB.Execute("UPDATE ARTICULOS SET EXTERNALID = " + p.id.ToString() + " WHERE CODIGO = '" + (p.sku ?? "").Replace("'", "''") + "'");
                                }
                                if ((Art.PERFIL_ == 2 || Art.PERFIL_ == 3 || !Art.VTAWEB_) && p.catalog_visibility != "hidden")
                                {
                                    p.catalog_visibility = "hidden";
                                    update.Add(p);
                                }
                            }
                            else
                            {
                                // Any store product whose SKU does not validate as a local article
                                // is queued for deletion.
                                delete.Add(p.id.Value);
                            }
                        }
                        if (delete.Count > 0 || update.Count > 0)
                        {
                            pb.update = update;
                            pb.delete = delete;
                            var result = await wc.Product.UpdateRange(pb);
                            if (result != null)
                            {
                                if (result.DeletedItems != null) { SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Desactivados: " + result.DeletedItems.Count.ToString(), 0, 0); }
                                if (result.update != null) { SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Actualizados: " + result.update.Count.ToString(), 0, 0); }
                            }
                        }
                        page++;
                    }
                }
                return "Se checkearon " + page + " páginas con ID de WooCommerce";
            }
            catch (Exception ex)
            {
                return "***ERROR***" + ex.Message;
            }
        }
        /// <summary>
        /// Removes "-", the three strings returned by the b.dl calls and the backslash (character
        /// 92) from a code. The result is used as the product short description.
        /// </summary>
        private string LimpiarCodigo(string cod)
        {
            cod = cod.Replace("-", "");
            cod = cod.Replace(b.dl.꾌(), "");
            cod = cod.Replace(b.dl.꾢꿖(), "");
            cod = cod.Replace(b.dl.꾢꾧(), "");
            cod = cod.Replace(Convert.ToChar(92).ToString(), "");
            return cod;
        }
        /// <summary>
        /// Mirrors local sellers that have an email as store customers with role "vendedor",
        /// searched by seller number. When exactly one customer matches and its email differs, its
        /// username and email are updated. Zero or several matches create a new customer. An
        /// identical email changes nothing and is not counted. Sellers without email are skipped,
        /// and a failure on one seller is counted without stopping the rest.
        /// </summary>
        public async Task<string> SubirVendedores()
        {
            try
            {
                EN.PH.Setear("WooCommercePedidos" + NroTienda.ToString());
                RestAPI rest = new RestAPI(EN.PH.CONFIG_, EN.PH.MEMO1_, EN.PH.MEMO2_, true);
                WCObject wc = new WCObject(rest);
                int cantError = 0;
                int cantExito = 0;
                VENDEDORES V = new VENDEDORES(EN);
                V.Consultar(V.dt);
                foreach (DataRow r in V.dt.Rows)
                {
                    int pNumero = FuncionesComunes.NNInt32(r["NUMERO"]);
                    string pNombre = FuncionesComunes.NNString(r["NOMBRE"]);
                    string pmail = FuncionesComunes.NNString(r["MAIL"]);
                    if (!string.IsNullOrEmpty(pmail))
                    {
                        try
                        {
                            Dictionary<string, string> parametrosonly = new Dictionary<string, string>
                            {
                                { "search", pNumero.ToString() },
                                { "role", "vendedor" },
                                { "orderby", "first_name" }
                            };
                            List<Customer> prods = await wc.Customer.GetAll(parametrosonly);
                            if (prods != null && prods.Count == 1)
                            {
                                if (prods[0].email != pmail)
                                {
                                    //en este caso se actualiza el username y el email
                                    await wc.Customer.Update((ulong)FuncionesComunes.NNInt32(prods[0].id), new Customer
                                    {
                                        username = pNumero.ToString(),
                                        email = pmail
                                    });
                                    cantExito++;
                                }
                            }
                            else
                            {
                                Customer newvend = new Customer
                                {
                                    username = pNumero.ToString(),
                                    email = pmail,
                                    first_name = pNombre,
                                };
                                await wc.Customer.Add(newvend);
                                cantExito++;
                            }
                        }
                        catch (Exception)
                        {
                            cantError++;
                        }
                    }
                }
                return cantExito.ToString() + " Vend importados" + cantError.ToString() + " con Errores";
            }
            catch (Exception ex)
            {
                return "***ERROR***" + ex.Message;
            }
        }
        /// <summary>
        /// Syncs sellers and customer accounts in five steps. It copies store IDs of "vendedor"
        /// customers into VENDEDORES.PRODUC, then creates or updates local sellers still missing
        /// there. It copies store IDs of customers into CUENTACORRIENTE.WOOID, then reports emails
        /// shared by several accounts. Last, it pushes every account with CODIGO = 0: deactivated
        /// ones are deleted from the store, ones without a store ID are created, and the rest are
        /// updated in batches. Created customers take the stored password, the given
        /// defaultPassword or a random one.
        /// </summary>
        public async Task<string> SyncClientes(string defaultPassword = null)
        {
            try
            {
                if (ModoSinID) { return "ERROR ModoSinID"; }
                EN.PH.Setear("WooCommercePedidos" + NroTienda.ToString());
                RestAPI rest = new RestAPI(EN.PH.CONFIG_, EN.PH.MEMO1_, EN.PH.MEMO2_, true);
                WCObject wc = new WCObject(rest);
                int page = 1;
                bool hayMas = true;
                VENDEDORES Ven = new VENDEDORES(EN);
                CUENTAS Cta = new CUENTAS(EN);
                while (hayMas)
                {
                    SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Página: " + page.ToString() + " del " + (page * 100).ToString(), 0, 0);
                    List<Customer> prods = await wc.Customer.GetAll(new Dictionary<string, string> { { "role", "vendedor" }, { "orderby", "id" }, { "page", page.ToString() } });
                    if (prods.Count <= 0)
                    {
                        hayMas = false;
                    }
                    else
                    {
                        foreach (var p in prods)
                        {
                            // The store username of a seller holds the local seller number, and a
                            // match stores the store customer id in PRODUC.
                            Ven.NUMERO_ = FuncionesComunes.NNInt16(p.username);
                            if (Ven.Validar())
                            {
                                Ven.PRODUC_ = p.id.ToString();
                                Ven.Modificar();
                            }
                        }
                        page++;
                    }
                }
                var sqlstring = "Select * from VENDEDORES where NUMERO <> 0 and PRODUC = ''"; //Los que tienen Numero de Vendedor y deben ser sincronizados.
                var dt = EN.Query(sqlstring);
                CustomerBatch cbVen = new CustomerBatch();
                List<Customer> updateVen = new List<Customer>();
                page = 0; //Ahora lo uso para contar la cantidad de paginas procesadas.
                foreach (DataRow r in dt.Rows)
                {
                    // A PRODUC value that reads as 0 means the seller has no store customer yet,
                    // so it is created one at a time. Otherwise it is queued for a batch update
                    // that carries the stored id.
                    if (FuncionesComunes.NNInt32(r["PRODUC"]) == 0)
                    {
                        SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Actualizando: " + FuncionesComunes.NNString(r["NOMBRE"]), 0, 0);
                        CustomerBilling b = new CustomerBilling
                        {
                            email = FuncionesComunes.NNString(r["MAIL"]),
                            last_name = FuncionesComunes.NNString(r["NUMERO"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"])
                        };
                        CustomerShipping s = new CustomerShipping
                        {
                            last_name = FuncionesComunes.NNString(r["NUMERO"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"])
                        };
                        Customer newven = new Customer
                        {
                            username = FuncionesComunes.NNString(r["NUMERO"]),
                            email = FuncionesComunes.NNString(r["MAIL"]),
                            role = FuncionesComunes.NNString(r["ROL"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"]),
                            password = PasswordInicial(defaultPassword),
                            billing = b,
                            shipping = s
                        };
                        newven = await wc.Customer.Add(newven);
                        // Sets the wholesale role meta on the created customer through a direct
                        // PUT. Its id comes from the Add response.
                        await SetearVendedorEnTiendaAsync(newven);
                        // Ven still holds the last seller seen in the paging loop, so it is
                        // reloaded by number before the new store id is saved.
                        Ven.NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO"]);
                        Ven.Validar();
                        Ven.PRODUC_ = newven.id.ToString();
                        Ven.Modificar();
                    }
                    else
                    {
                        CustomerBilling b = new CustomerBilling
                        {
                            email = FuncionesComunes.NNString(r["MAIL"]),
                            last_name = FuncionesComunes.NNString(r["NUMERO"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"])
                        };
                        CustomerShipping s = new CustomerShipping
                        {
                            last_name = FuncionesComunes.NNString(r["NUMERO"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"])
                        };
                        Customer newven = new Customer
                        {
                            id = (ulong)FuncionesComunes.NNInt64(r["PRODUC"]),
                            username = FuncionesComunes.NNString(r["NUMERO"]),
                            email = FuncionesComunes.NNString(r["MAIL"]),
                            role = FuncionesComunes.NNString(r["ROL"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"]),
                            billing = b,
                            shipping = s
                        };
                        await SetearVendedorEnTiendaAsync(newven);
                        updateVen.Add(newven);
                        //12/01/2022 - Como no tenía ID en la aplicación web parece que no le importaba actualizar los existentes.
                        if (updateVen.Count == 100)
                        {
                            page++;
                            SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Página: " + page.ToString() + " del " + (page * 100).ToString(), 0, 0);
                            cbVen.update = updateVen;
                            var wrt = await wc.Customer.UpdateRange(cbVen);
                            updateVen.Clear();
                        }
                    }
                }
                if (updateVen.Count > 0)
                {
                    page++;
                    SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Página: " + page.ToString() + " del " + (page * 100).ToString(), 0, 0);
                    cbVen.update = updateVen;
                    var wrt = await wc.Customer.UpdateRange(cbVen);
                    updateVen.Clear();
                }
                //CLIENTES//
                hayMas = true;
                page = 1;
                while (hayMas)
                {
                    SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Página: " + page.ToString() + " del " + (page * 100).ToString(), 0, 0);
                    List<Customer> prods = await wc.Customer.GetAll(new Dictionary<string, string> { { "roles", "customer" }, { "orderby", "name" }, { "page", page.ToString() } });
                    if (prods.Count <= 0)
                    {
                        hayMas = false;
                    }
                    else
                    {
                        foreach (var p in prods)
                        {
                            // Customer usernames hold the local account number (NUMINT). A match
                            // whose stored WOOID differs is corrected.
                            Cta.NUMINT_ = FuncionesComunes.NNInt32(p.username);
                            if (Cta.Validar())
                            {
                                if (Cta.WOOID_ != (int)p.id.Value)
                                {
                                    Cta.WOOID_ = (int)p.id.Value;
                                    Cta.Modificar();
                                }
                            }
                        }
                        page++;
                    }
                }
                //Consulto los clientes que tengo con mail duplicado y los informo.
                sqlstring = "select TRIM(Lower(MAIL)) AS MAIL FROM CUENTACORRIENTE where NOT MAIL IS NULL AND TRIM(MAIL) <> '' AND CODIGO = 0 GROUP BY 1 HAVING COUNT(*) > 1  ORDER BY 1";
                dt = EN.Query(sqlstring);
                // Shared emails are only reported. The accounts are still processed below with the
                // same address.
                foreach (DataRow r in dt.Rows)
                {
                    SyncOutput?.Invoke(FuncionesComunes.Space(50).Replace(' ', '-'), 0, 0);
                    SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Email definido para más de un cliente: Email(" + FuncionesComunes.NNString(r["MAIL"]) + ")", 0, 0);
                    SyncOutput?.Invoke(FuncionesComunes.Space(50).Replace(' ', '-'), 0, 0);
                }
                // Deactivated accounts (BAJA non-zero) sort first, so their deletions are queued
                // before any create or update.
                sqlstring = "Select NUMINT,NOMBRE,MAIL,VENDED,WOOID,BAJA,ROL,PASSWORD FROM CUENTACORRIENTE WHERE CODIGO = 0 ORDER BY BAJA DESC";
                dt = EN.Query(sqlstring);
                CustomerBatch cb = new CustomerBatch();
                List<Customer> update = new List<Customer>();
                List<ulong> deletes = new List<ulong>();
                page = 0; //Ahora lo uso para contar la cantidad de paginas procesadas.
                foreach (DataRow r in dt.Rows)
                {
                    // When MAIL holds several addresses separated by ';' or ',', only the first
                    // one is used for the store account.
                    var info = FuncionesComunes.NNString(r["MAIL"]).Trim().Replace(';', ',').Split(',')[0];
                    var idWoo = FuncionesComunes.NNInt64(r["WOOID"]);
                    bool isBaja = FuncionesComunes.NNInt32(r["BAJA"]) != 0;
                    // Deactivated accounts that exist in the store are sent for deletion.
                    // Deactivated accounts are never created or updated.
                    if (isBaja)
                    {
                        if (idWoo != 0)
                        {
                            deletes.Add((ulong)idWoo);
                            // Deletions count toward the same 100-item batch limit as updates.
                            if ((update.Count + deletes.Count) == 100)
                            {
                                page++;
                                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Página: " + page.ToString() + ".Desactivados: " + deletes.Count().ToString(), 0, 0);
                                cb.update = update;
                                cb.delete = deletes;
                                var wrtd = await wc.Customer.UpdateRange(cb);
                                update.Clear();
                                deletes.Clear();
                            }
                        }
                        continue;
                    }
                    else if (!FuncionesComunes.IsValidEmail(info))
                    {
                        SyncOutput?.Invoke(FuncionesComunes.Space(50).Replace(' ', '-'), 0, 0);
                        SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Cuenta con mail con error: " + info + " Cliente: " + FuncionesComunes.NNString(r["NOMBRE"]), 0, 0);
                        SyncOutput?.Invoke(FuncionesComunes.Space(50).Replace(' ', '-'), 0, 0);
                        continue;
                    }
                    // No store ID yet: the customer is created at once, its new ID is written to
                    // the account, and the account's seller is attached.
                    if (idWoo == 0 && !isBaja)
                    {
                        SyncOutput?.Invoke(FuncionesComunes.Space(50).Replace(' ', '-'), 0, 0);
                        SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Creando: " + FuncionesComunes.NNString(r["NOMBRE"]), 0, 0);
                        SyncOutput?.Invoke(FuncionesComunes.Space(50).Replace(' ', '-'), 0, 0);
                        CustomerBilling b = new CustomerBilling
                        {
                            email = info,
                            last_name = FuncionesComunes.NNString(r["NUMINT"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"])
                        };
                        CustomerShipping s = new CustomerShipping
                        {
                            last_name = FuncionesComunes.NNString(r["NUMINT"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"])
                        };
                        Customer newven = new Customer
                        {
                            username = FuncionesComunes.NNString(r["NUMINT"]),
                            email = info,
                            role = FuncionesComunes.NNString(r["ROL"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"]),
                            last_name = FuncionesComunes.NNString(r["NUMINT"]),
                            billing = b,
                            shipping = s,
                            password = FuncionesComunes.NNString(r["PASSWORD"]) == string.Empty ? PasswordInicial(defaultPassword) : FuncionesComunes.NNString(r["PASSWORD"])
                        };
                        try
                        {
                            var cr = await wc.Customer.Add(newven);
                            if (cr != null)
                            {
                                //Si hay error en el mail, vuelve null, entones verifica en Cliente que el email sea correcto.
                                Cta.NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT"]);
                                Cta.Validar();
                                Cta.WOOID_ = (int)cr.id.Value;
                                Cta.Modificar();
                            }
                            int idv = FuncionesComunes.NNInt32(r["VENDED"]); //Obtiene el idvend de momento que aún no está actualizado en la app web.
                            await SetearVendedorAClienteEnTiendaAsync(cr, idv);
                        }
                        catch (Exception ex)
                        {
                            SyncOutput?.Invoke(FuncionesComunes.Space(50).Replace(' ', '-'), 0, 0);
                            SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Error al crear: " + FuncionesComunes.NNString(r["NOMBRE"]) + ".MAIL:" + FuncionesComunes.NNString(r["MAIL"]) + ".Informar este error al desarrollador:" + ex.Message, 0, 0);
                            SyncOutput?.Invoke(FuncionesComunes.Space(50).Replace(' ', '-'), 0, 0);
                        }
                    }
                    else
                    {
                        CustomerBilling b = new CustomerBilling
                        {
                            email = info,
                            last_name = FuncionesComunes.NNString(r["NUMINT"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"])
                        };
                        CustomerShipping s = new CustomerShipping
                        {
                            last_name = FuncionesComunes.NNString(r["NUMINT"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"])
                        };
                        Customer newven = new Customer
                        {
                            id = (ulong)FuncionesComunes.NNInt64(r["WOOID"]),
                            username = FuncionesComunes.NNString(r["NUMINT"]),
                            email = info,
                            role = FuncionesComunes.NNString(r["ROL"]),
                            first_name = FuncionesComunes.NNString(r["NOMBRE"]),
                            last_name = FuncionesComunes.NNString(r["NUMINT"]),
                            billing = b,
                            shipping = s
                        };
                        int idv = FuncionesComunes.NNInt32(r["VENDED"]); //Obtiene el idvend de momento que aún no está actualizado en la app web.
                        await SetearVendedorAClienteEnTiendaAsync(newven, idv);
                        //12/01/2022 - Como no tenía ID en la aplicación web parece que no le importaba actualizar los existentes.
                        update.Add(newven);
                        // Updates and deletes go out together in batches of 100.
                        if ((update.Count + deletes.Count) == 100)
                        {
                            page++;
                            SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Página: " + page.ToString() + " del " + (page * 100).ToString(), 0, 0);
                            cb.update = update;
                            cb.delete = deletes;
                            var wrtu = await wc.Customer.UpdateRange(cb);
                            update.Clear();
                            deletes.Clear();
                        }
                    }
                }
                // Sends the remaining updates and deletions. The page counter then gives the
                // number of batches sent in this last phase.
                if (update.Count > 0 || deletes.Count > 0)
                {
                    page++;
                    SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Página: " + page.ToString() + ".Desactivados: " + deletes.Count().ToString(), 0, 0);
                    cb.update = update;
                    cb.delete = deletes;
                    var wrt = await wc.Customer.UpdateRange(cb);
                }
                return "Se checkearon " + page + " páginas con ID de WooCommerce";
            }
            catch (Exception ex)
            {
                return "***ERROR***" + ex.Message;
            }
        }
        /// <summary>
        /// Returns defaultPassword when given. Otherwise it returns 18 bytes from a cryptographic
        /// random generator, Base64-encoded: 18 bytes give exactly 24 characters with no padding.
        /// </summary>
        private static string PasswordInicial(string defaultPassword)
        {
            if (!string.IsNullOrEmpty(defaultPassword)) { return defaultPassword; }
            byte[] bytes = new byte[18];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }
        /// <summary>
        /// Builds a client with a Basic Authorization header of base64(key:secret) from MEMO1_ and
        /// MEMO2_ and a 10-minute timeout. It returns null when the store parameter row cannot be
        /// loaded. As a side effect EN.PH holds the store row, so callers read CONFIG_ after this
        /// call to get the store base URL.
        /// </summary>
        private HttpClient ConfigureHttpClient()
        {
            if (EN.PH.Setear("WooCommercePedidos" + NroTienda.ToString()))
            {
                string key = EN.PH.MEMO1_;
                string secret = EN.PH.MEMO2_;
                string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(key + ":" + secret));

                return new HttpClient
                {
                    Timeout = TimeSpan.FromMinutes(10)
                    ,
                    DefaultRequestHeaders = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials) }
                };
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Serializes the body with Newtonsoft.Json, and anonymous objects keep their property
        /// names. A family body becomes {"meta_data":[{"key":...,"value":[...]}]}. The response is
        /// returned for the caller to check.
        /// </summary>
        private async Task<HttpResponseMessage> SendPutRequestAsync(HttpClient client, string requestUrl, object bodyContent)
        {
            var body = new StringContent(JsonConvert.SerializeObject(bodyContent), Encoding.UTF8, "application/json");
            return await client.PutAsync(requestUrl, body);
        }

        /// <summary>
        /// Sets the _wholesale_role field of the store customer to the value from b.dl.꾹꾕() through
        /// a direct PUT to customers/&lt;id&gt;. The response is not checked.
        /// </summary>
        private async Task SetearVendedorEnTiendaAsync(Customer vendedor)
        {
            HttpClient client = ConfigureHttpClient();
            if (client != null)
            {
                var url = EN.PH.CONFIG_ + "customers/";
                string requestUrl = url + vendedor.id.ToString();
                var body = new
                {
                    _wholesale_role = b.dl.꾹꾕()
                };
                var response = await SendPutRequestAsync(client, requestUrl, body);
            }
        }
        /// <summary>
        /// Sends the local seller number in _wwpoc_assigned_sales_rep on customers/&lt;id&gt;. The
        /// response is not checked.
        /// </summary>
        private async Task SetearVendedorAClienteEnTiendaAsync(Customer cliente, int idVendedor)
        {
            HttpClient client = ConfigureHttpClient();
            if (client != null)
            {
                var url = EN.PH.CONFIG_ + "customers/";
                string requestUrl = url + cliente.id.ToString();
                var body = new
                {
                    _wwpoc_assigned_sales_rep = idVendedor
                };
                var response = await SendPutRequestAsync(client, requestUrl, body);
            }
        }
        /// <summary>
        /// Returns null when images are off, the article has no stored images, or no client can be
        /// built. Otherwise each stored image is decoded to a Bitmap, saved as "&lt;image
        /// number&gt;.png" under LOCAL_PATH and posted as the multipart "file" field to
        /// media?product_id=&lt;pID&gt;. Its URL is read from the reply. Each returned ProductImage
        /// carries the image number as name and the stored order as position. A failure is
        /// reported, and the images uploaded before it are still returned.
        /// </summary>
        private async Task<List<ProductImage>> UploadProductImagesAsync(string productCode, string pID, bool conImage)
        {
            if (!conImage) { return null; }
            List<ProductImage> imagenes = [];
            try
            {
                var listaImagenes = StockHelper.ObtenerImagenesFromCodArt(productCode, true);
                if (listaImagenes == null || listaImagenes.Rows.Count == 0) { return null; }
                HttpClient client = ConfigureHttpClient();
                if (client == null) { return null; }
                foreach (DataRow dr in listaImagenes.Rows)
                {
                    var nroImagen = FuncionesComunes.NNString(dr[IMAGENES_.IMGNRO_]);
                    var bmp = new Bitmap(new MemoryStream(FuncionesComunes.NNByte(dr[IMAGENES_.IMGIMG_])));
                    // The image goes through a temporary PNG file named by the image number, so
                    // two images with the same number would share a path.
                    var tempImagePath = Path.Combine(FuncionesComunes.LOCAL_PATH, nroImagen + ".png");
                    bmp.Save(tempImagePath, System.Drawing.Imaging.ImageFormat.Png);
                    using (var formData = new MultipartFormDataContent())
                    {
                        using (var fileStream = new FileStream(tempImagePath, FileMode.Open))
                        {
                            formData.Add(new StreamContent(fileStream), "file", nroImagen + ".png");
                            var requestUrl = EN.PH.CONFIG_ + "media?product_id=" + pID;

                            var response = await SendPostRequestAsync(client, requestUrl, formData);
                            if (response.IsSuccessStatusCode)
                            {
                                var responseBody = await response.Content.ReadAsStringAsync();
                                dynamic tempObject = JsonConvert.DeserializeObject(responseBody);
                                // The image URL is read from the JSON reply by two nested keys
                                // given by b.dl calls.
                                string SRC = tempObject[b.dl.꿃꽫()][b.dl.꿃꾔()];
                                ProductImage imgprod = new()
                                {
                                    name = nroImagen,
                                    position = FuncionesComunes.NNInt32(dr[IMAGENES_.IMGORDEN_]),
                                    src = SRC
                                };
                                imagenes.Add(imgprod);
                            }
                            else
                            {
                                // Leaves the loop through the outer catch, so later images of this
                                // article are not attempted.
                                throw new Exception($"No se pudo subir la imagen: {nroImagen}. ESTADO: {response.StatusCode}");
                            }
                        }
                        // Deleted only after the FileStream using block has closed the file,
                        // because an open stream would keep the file locked.
                        File.Delete(tempImagePath);
                    }
                }
            }
            catch (Exception ex)
            {
                SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + "Error al actualizar Imagenes para CodArt:" + productCode + "IDWeb: " + pID + ". ERROR: " + ex.Message, 0, 0);
            }
            return imagenes;
        }

        private async Task<HttpResponseMessage> SendPostRequestAsync(HttpClient client, string requestUrl, MultipartFormDataContent formData)
        {
            return await client.PostAsync(requestUrl, formData);
        }

        /// <summary>
        /// Loads every PARAMETROS row of type 'WEB', ordered by TEXTO1. Each row describes an
        /// action that LeerAccion and ProcesarAccion carry out.
        /// </summary>
        public List<PARAMETROS> Acciones()
        {
            List<PARAMETROS> ret = new List<PARAMETROS>();
            string sql = "SELECT * FROM PARAMETROS WHERE TIPO = 'WEB' ORDER BY TEXTO1;";
            DataTable dt = EN.Query(sql);
            foreach (DataRow dr in dt.Rows)
            {
                PARAMETROS temp = new PARAMETROS(EN);
                temp.SetProperty(dr);
                ret.Add(temp);
            }
            return ret;
        }
        /// <summary>
        /// Reads the source data of an action. With BOOLE1_ false, MEMO1_ runs as a local query.
        /// With BOOLE1_ true, MEMO2_ and TEXTO2_ go to the remote helper chosen by ModoSQL. On
        /// failure the error is reported and an empty table is returned, so a following
        /// ProcesarAccion processes no rows.
        /// </summary>
        public async Task<DataTable> LeerAccion(PARAMETROS cmd)
        {
            DataTable dt = new DataTable();
            try
            {
                if (!cmd.BOOLE1_)
                {
                    dt = EN.Query(cmd.MEMO1_);
                }
                else
                {
                    if (ModoSQL == 1)
                    {
                        dt = await SQLServerHelper.ExecuteSqlCommandAsync(cmd.MEMO2_, cmd.TEXTO2_);
                    }
                    else
                    {
                        dt = await MySQLHelper.ExecuteSqlCommandAsync(cmd.MEMO2_, cmd.TEXTO2_);
                    }
                }
                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Obtenido de: " + cmd.TEXTO1_ + ". Filas: " + dt.Rows.Count.ToString(), 0, 0);
            }
            catch (Exception ex)
            {
                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Error al obtener de: " + cmd.TEXTO1_ + ". Error: " + ex.Message, 0, 0);
            }
            return dt;
        }
        /// <summary>
        /// Writes the rows read by LeerAccion to the other side. When BOOLE1_ is true (data came
        /// from the remote database), MEMO1_ runs locally once per row with every column as a
        /// parameter named after it. Otherwise MEMO2_ runs remotely with the columns passed as a
        /// dictionary. The first failing row stops the rest, and the result names the action and
        /// the error. If CONFIG_ is set, ProcesarAccionFinal runs afterwards and its result is
        /// appended. E.g. 5 rows with no failures give "OK: 5OK: 5".
        /// </summary>
        public async Task<string> ProcesarAccion(PARAMETROS cmd, DataTable dtAccion)
        {
            string ret = string.Empty;

            try
            {
                int ok = 0;
                foreach (DataRow dr in dtAccion.Rows)
                {
                    if (cmd.BOOLE1_)
                    {
                        foreach (DataColumn dc in dtAccion.Columns)
                        {
                            EN.AddParameter(dc.ColumnName, dr[dc.ColumnName]);
                        }
                        await EN.ExecuteAsync(cmd.MEMO1_);
                    }
                    else
                    {
                        Dictionary<string, object> dic = new Dictionary<string, object>();
                        foreach (DataColumn dc in dtAccion.Columns)
                        {
                            dic.Add(dc.ColumnName, dr[dc.ColumnName]);
                        }
                        if (ModoSQL == 1)
                        {
                            await SQLServerHelper.ExecuteNonQueryAsync(cmd.MEMO2_, cmd.TEXTO2_, dic);
                        }
                        else
                        {
                            await MySQLHelper.ExecuteNonQueryAsync(cmd.MEMO2_, cmd.TEXTO2_, dic);
                        }
                    }
                    // Counted only after the row's command has completed, so the total equals the
                    // rows written before any failure.
                    ok++;
                }
                ret = "OK: " + ok.ToString();
                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Procesado Remoto: " + cmd.TEXTO1_, 0, 0);
            }
            catch (Exception ex)
            {
                ret = "Remoto: " + cmd.TEXTO1_ + "-ERROR: " + ex.Message;
                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ret, 0, 0);
            }
            // The final step runs even when the loop above failed partway.
            if (!string.IsNullOrEmpty(cmd.CONFIG_))
            {
                ret += await ProcesarAccionFinal(cmd, dtAccion);
            }
            return ret;
        }
        /// <summary>
        /// Runs CONFIG_ once per row of the same table. With BOOLE2_ false it runs locally with
        /// column parameters, and with BOOLE2_ true it runs remotely through the ModoSQL helper
        /// with TEXTO2_. Like ProcesarAccion, it stops at the first failing row and returns "OK:
        /// &lt;n&gt;" or "Final: &lt;name&gt;-ERROR: &lt;message&gt;".
        /// </summary>
        public async Task<string> ProcesarAccionFinal(PARAMETROS cmd, DataTable dtAccion)
        {
            string ret = string.Empty;
            try
            {
                int ok = 0;
                foreach (DataRow dr in dtAccion.Rows)
                {
                    if (!cmd.BOOLE2_)
                    {
                        foreach (DataColumn dc in dtAccion.Columns)
                        {
                            EN.AddParameter(dc.ColumnName, dr[dc.ColumnName]);
                        }
                        await EN.ExecuteAsync(cmd.CONFIG_);
                    }
                    else
                    {
                        Dictionary<string, object> dic = new Dictionary<string, object>();
                        foreach (DataColumn dc in dtAccion.Columns)
                        {
                            dic.Add(dc.ColumnName, dr[dc.ColumnName]);
                        }
                        if (ModoSQL == 1)
                        {
                            await SQLServerHelper.ExecuteNonQueryAsync(cmd.CONFIG_, cmd.TEXTO2_, dic);
                        }
                        else
                        {
                            await MySQLHelper.ExecuteNonQueryAsync(cmd.CONFIG_, cmd.TEXTO2_, dic);
                        }
                    }
                    ok++;
                }
                ret = "OK: " + ok.ToString();
                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " Procesado Final: " + cmd.TEXTO1_, 0, 0);
            }
            catch (Exception ex)
            {
                ret = "Final: " + cmd.TEXTO1_ + "-ERROR: " + ex.Message;
                SyncOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ret, 0, 0);
            }
            return ret;
        }
    }
}
