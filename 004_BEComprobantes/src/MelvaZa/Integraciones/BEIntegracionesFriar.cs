/*
 * Keeps a local database in step with two remote HTTP services. From a token-protected REST API it
 * pulls one branch's associate record, the product catalogue, price lists and delivery notes
 * (remitos), and adds or updates them in local tables. In the other direction it reads orders and
 * settlements (liquidaciones) from local tables and posts them as SAP sales-order payloads with
 * Basic authentication. Callers set the public fields (NroSucursal, Negocio, TipoProducto,
 * CodRemito, CodRemitoSuc, NroFriar, and optionally Usuario/Clave) and then call a public async
 * method. Each method resolves Asociado through GetAsociadoAsync when it is still null, and the
 * download methods get a bearer token from GetTokenAsync, which caches it in a local file for five
 * minutes. Results come back as accumulated text rather than exceptions, and progress goes out
 * through SyncOutput.
 */
using BE_Comprobantes;
using SylaVel;
using BE_Stock;
using CsvHelper;
using Comunes;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelvaZa;
using SqlKata.Compilers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace MelvaZa.Integraciones
{
    /// <summary>
    /// An instance keeps state between calls: Asociado and AsociadosSucursales are resolved from
    /// NroSucursal only while Asociado is null, and the last downloaded lists stay in the public
    /// fields. Changing NroSucursal after a successful lookup does not refresh the associate, so
    /// one instance serves one branch.
    /// </summary>
    public class BEIntegracionesFriar
    {
        /// <summary>
        /// Environment passed to the constructor. Every parameter read, query and insert in this
        /// class goes through it.
        /// </summary>
        public Entorno EN;
        /// <summary>
        /// Receipt code for delivery notes of the branch whose Numero equals NroSucursal.
        /// DescargoRemitosAsync uses CodRemitoSuc for every other branch. An empty code stops the
        /// download for that branch with a message.
        /// </summary>
        public string CodRemito = T._("");
        /// <summary>
        /// Receipt code for delivery notes of sibling branches that GetAsociadoAsync adds when the
        /// associate is a head office (casaCentral).
        /// </summary>
        public string CodRemitoSuc = T._("");
        /// <summary>
        /// Filled from Asociado.Codigo by GetAsociadoAsync. Every SAP payload sends it as the
        /// partner number in all partner rows, so it must be set before any Enviar method runs.
        /// </summary>
        public long NroAsociado;
        /// <summary>
        /// Branch to look up among the downloaded associates. It is also appended to the price URL,
        /// sent as ADDRESS of the WE partner, and written to every log line.
        /// </summary>
        public long NroSucursal;
        /// <summary>
        /// When greater than zero, it overrides each product's own Negocio through NegocioDe,
        /// forces PERFIL_ to 4 on articles and names new models by number instead of by
        /// description.
        /// </summary>
        public int Negocio;
        /// <summary>
        /// When greater than zero, it replaces the computed TIPPRO_ of every synchronized article,
        /// skipping the consigned/standard logic completely.
        /// </summary>
        public int TipoProducto;
        /// <summary>
        /// Account number written on every delivery note. DescargoRemitosAsync refuses to run when
        /// it is 0.
        /// </summary>
        public int NroFriar = 1;
        /// <summary>
        /// When not blank, these credentials replace the stored login, and the token cache file
        /// gets a name of its own per user, so different associates do not share tokens.
        /// </summary>
        public string Usuario = T._("");
        public string Clave = T._("");
        /// <summary>
        /// Null until GetAsociadoAsync finds an entry whose Numero matches NroSucursal. HayAsociado
        /// tests this field, and the public methods use it to decide whether a lookup is still
        /// needed.
        /// </summary>
        public Asociado Asociado = null;
        /// <summary>
        /// Branches whose delivery notes GetRemitosAsync downloads: the matched branch alone, or
        /// every branch with the same Codigo when the match is a head office.
        /// </summary>
        public List<Asociado> AsociadosSucursales = null;
        /// <summary>
        /// Last downloaded lists. Each item's Estado is overwritten during processing with the
        /// outcome for that item, so callers can show per-row results after the call.
        /// </summary>
        public List<Producto> Productos = null;
        public List<Precio> Precios = null;
        public List<Remito> Remitos = null;
        /// <summary>
        /// Created by SetLiquidacionAsync before EnviarLiquidacionASAP runs. That method reads
        /// SIGNO_ from it to flip the sign of totals, so calling it without this set fails.
        /// </summary>
        public BE_Comprobantes.BEComproCon ComproHelper = null;

        /// <summary>
        /// Progress callback. GetProductosAsync passes the product total and the running count as
        /// tot and avance; every other call site passes 0, 0 and only the message carries
        /// information.
        /// </summary>
        public delegate void SyncOutputEventHandler(string msg, int tot, int avance);
        public event SyncOutputEventHandler SyncOutput;

        /// <summary>
        /// Keeps only the environment. Every other field keeps its initializer until the caller
        /// sets it.
        /// </summary>
        public BEIntegracionesFriar(Entorno en)
        {
            EN = en;
        }

        /// <summary>
        /// Base address of the REST API, taken from TEXTO1_ when EN.PH.Setear("1301") succeeds,
        /// trimmed, with trailing slashes removed so the paths added later start with exactly one
        /// slash. Example: " x/ " becomes "x". It returns empty when the setting is missing, and
        /// every URL builder below then returns empty too.
        /// </summary>
        private String BaseUrl()
        {
            if (EN.PH.Setear("1301") && !string.IsNullOrWhiteSpace(EN.PH.TEXTO1_))
                return EN.PH.TEXTO1_.Trim().TrimEnd('/');
            return T._("");
        }

        /// <summary>
        /// Login endpoint. An empty base gives an empty URL, which makes the PostAsync in
        /// GetTokenAsync throw; that exception is logged there.
        /// </summary>
        private string UrlLogin()
        {
            string baseUrl = BaseUrl();
            if (!string.IsNullOrEmpty(baseUrl))
                return baseUrl + T._("/login");
            return T._("");
        }

        // Credenciales con fallback: si la entegración entrega Usuario=ASO...&Clave=..., se usa eso y se cachea por asociado.
        // Si no, queda el comportamiento por defecto (PARAMHEAD 1301: MEMO1_ usuario / MEMO2_ clave, token único).
        private String UserFriar() { return !string.IsNullOrWhiteSpace(Usuario) ? Usuario.Trim() : (EN.PH.Setear("1301") ? EN.PH.MEMO1_ : T._("")); }
        /// <summary>
        /// The choice is keyed on Usuario, not on Clave. With Usuario set and Clave null, the
        /// password sent is empty instead of the MEMO2_ value.
        /// </summary>
        private String PasswdFriar() { return !string.IsNullOrWhiteSpace(Usuario) ? (Clave ?? T._("")).Trim() : (EN.PH.Setear("1301") ? EN.PH.MEMO2_ : T._("")); }

        /// <summary>
        /// Token cache path. Without Usuario there is a single shared file. With Usuario,
        /// characters that are invalid in file names are replaced by '_', so "a/b" gives the suffix
        /// "_a_b.json".
        /// </summary>
        private string ArchivoToken()
        {
            if (string.IsNullOrWhiteSpace(Usuario))
                return FuncionesComunes.LOCAL_PATH + T._("/tocken_friar_1301.json");
            string usr = Usuario.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) usr = usr.Replace(c, '_');
            return FuncionesComunes.LOCAL_PATH + T._("/tocken_friar_1301_") + usr + T._(".json");
        }

        /// <summary>
        /// Endpoint that returns all associates. GetAsociadoAsync filters the list locally by
        /// NroSucursal.
        /// </summary>
        private String UrlAsociados()
        {
            string baseUrl = BaseUrl();
            if (!string.IsNullOrEmpty(baseUrl))
                return baseUrl + T._("/api/asociados/obtenerAsociados");
            return T._("");
        }

        private String UrlProductos()
        {
            string baseUrl = BaseUrl();
            if (!string.IsNullOrEmpty(baseUrl))
                return baseUrl + T._("/api/productos");
            return T._("");
        }

        /// <summary>
        /// Price list endpoint for this branch. For NroSucursal 12 the path ends in
        /// "/api/lp/ganadotop/12".
        /// </summary>
        private String UrlPrecios()
        {
            string baseUrl = BaseUrl();
            if (!string.IsNullOrEmpty(baseUrl))
                return baseUrl + T._("/api/lp/ganadotop/") + NroSucursal.ToString();
            return T._("");
        }

        /// <summary>
        /// Delivery notes of branch nro up to Hasta, with the date formatted as yyyy-MM-dd in the
        /// path.
        /// </summary>
        private string UrlRemitos(long nro, DateTime Hasta)
        {
            string baseUrl = BaseUrl();
            if (!string.IsNullOrEmpty(baseUrl))
                return baseUrl + T._("/api/remitos/") + nro.ToString() + T._("/consultar/") + Hasta.ToString("yyyy-MM-dd");
            return T._("");
        }

        /// <summary>
        /// SAP settings all come from the 12013 entry: TEXTO1_ is the order endpoint, TEXTO2_ the
        /// ticket endpoint, MEMO1_/MEMO2_ the Basic credentials. Unlike BaseUrl, these values are
        /// used untrimmed, and each getter calls Setear again.
        /// </summary>
        private string UrlSAPPedidos()
        {
            string url = T._("");
            if (EN.PH.Setear("12013"))
                url = EN.PH.TEXTO1_;
            return url;
        }

        private string UrlSAPTiketsLiq()
        {
            string url = T._("");
            if (EN.PH.Setear("12013"))
                url = EN.PH.TEXTO2_;
            return url;
        }

        private string UserSAP()
        {
            string user = T._("");
            if (EN.PH.Setear("12013"))
                user = EN.PH.MEMO1_;
            return user;
        }

        private string PasswdSAP()
        {
            string pwd = T._("");
            if (EN.PH.Setear("12013"))
                pwd = EN.PH.MEMO2_;
            return pwd;
        }

        /// <summary>
        /// Negocio of a product: the instance override when positive, otherwise the product's own
        /// value. Example: Negocio 0 and p.Negocio 11 gives 11; Negocio 3 gives 3 whatever the
        /// product says; both zero or null gives 0, and the product is then skipped.
        /// </summary>
        private int NegocioDe(Producto p) => Negocio > 0 ? Negocio : (int)(p.Negocio ?? 0);

        public bool HayAsociado => Asociado != null;

        /// <summary>
        /// Returns a bearer token, reusing the cached one when it is fresh. Every failure path
        /// returns whatever MiToken.Token holds (nothing on failure), and callers treat null or
        /// empty as no token.
        /// </summary>
        public async Task<string> GetTokenAsync()
        {
            APIToken MiToken = new APIToken();
            try
            {
                using (var cli = new HttpClient())
                {
                    // Each credential set has a cache file of its own (see ArchivoToken), so
                    // switching Usuario never reuses another user's token.
                    var arch = ArchivoToken();
                    //Obtengo el token desde el archivo solo si tiene menos de 5 minutos, si no descargo uno nuevo.
                    if (File.Exists(arch))
                    {
                        JObject jsonAux = JObject.Parse(File.ReadAllText(arch));
                        DateTime FechaToken = (DateTime)jsonAux[T._("Fecha")];
                        if ((DateTime.Now - FechaToken).TotalMinutes < 5.0)
                            MiToken.Token = jsonAux[T._("Token")].ToString();
                    }
                    if (string.IsNullOrEmpty(MiToken.Token))
                    {
                        // Login body with the properties correo and contrasena, built from
                        // UserFriar and PasswdFriar.
                        var content = new StringContent(JsonConvert.SerializeObject(new { correo = UserFriar(), contrasena = PasswdFriar() }), Encoding.UTF8, T._("application/json"));
                        SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + T._(" descargando token"), 0, 0);
                        var response = await cli.PostAsync(UrlLogin(), content);
                        // On a non-success status, the token stays empty, nothing is written and
                        // nothing is logged, so the caller only sees "no token".
                        if (response.IsSuccessStatusCode)
                        {
                            var contenido = await response.Content.ReadAsStringAsync();
                            //Parseo Json
                            JObject jsonDeserializado = JObject.Parse(contenido);
                            // A response without accessToken makes this line throw, which ends up
                            // in the catch below. The cache file is then left untouched.
                            MiToken.Token = jsonDeserializado[T._("accessToken")].ToString();
                            MiToken.Fecha = DateTime.Now;
                            // Stores both the token and its fetch time, so the next call within
                            // five minutes skips the login request.
                            File.WriteAllText(arch, JsonConvert.SerializeObject(MiToken));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception is swallowed here, including cache parse errors. An unreadable
                // cache file throws before the login request, so no token is returned as long as
                // that file stays unreadable.
                FuncionesComunes.WriteLog(e, T._("BEIntegracionesFriar.GetToken"));
            }
            return MiToken.Token;
        }

        /// <summary>
        /// Finds the branch for NroSucursal and fills Asociado, NroAsociado and
        /// AsociadosSucursales. It returns display text, and the callers check HayAsociado to
        /// detect failure.
        /// </summary>
        public async Task<string> GetAsociadoAsync()
        {
            string resultado = T._("");
            string strRespuesta = T._("");
            try
            {
                string MiToken = await GetTokenAsync();
                if (!string.IsNullOrEmpty(MiToken))
                {
                    using (var cli = new HttpClient())
                    {
                        cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(T._("Bearer"), MiToken);
                        SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + T._(" descargando asociado ") + NroSucursal.ToString(), 0, 0);
                        // Downloads the full associate list; the branch match happens locally.
                        var respuesta = await cli.GetAsync(UrlAsociados());
                        strRespuesta = await respuesta.Content.ReadAsStringAsync();
                        if (respuesta.IsSuccessStatusCode)
                        {
                            JObject parsedData = JObject.Parse(strRespuesta);
                            // The associates are expected under "Asociados". When that key is
                            // missing, Asociado and AsociadosSucursales keep their previous
                            // values.
                            var asociadosJson = parsedData[T._("Asociados")];
                            if (asociadosJson != null)
                            {
                                var asociados = JsonConvert.DeserializeObject<List<Asociado>>(asociadosJson.ToString());
                                // The first entry whose Numero equals NroSucursal wins. When none
                                // matches, Asociado becomes null, so a later call retries the
                                // lookup.
                                Asociado = asociados.FirstOrDefault(a => a.Numero == NroSucursal);
                                // Reset before the match check, so a failed lookup leaves an empty
                                // list rather than the previous branches.
                                AsociadosSucursales = new List<Asociado>();
                                if (Asociado != null)
                                {
                                    resultado = T._("Asociado: ") + Asociado.Nombre;
                                    NroAsociado = Asociado.Codigo.NNInt64();
                                    // For a head office, every entry with the same Codigo is
                                    // collected, the head office included. Example: Codigo 40 with
                                    // branch numbers 1, 2 and 3 gives three entries. Any other
                                    // branch only lists itself.
                                    if (Asociado.casaCentral)
                                    {
                                        foreach (Asociado a in asociados)
                                        {
                                            if (a.Codigo == Asociado.Codigo)
                                                AsociadosSucursales.Add(a);
                                        }
                                    }
                                    else
                                        AsociadosSucursales.Add(Asociado);
                                }
                                else
                                    resultado = T._("No se encontró el asociado");
                            }
                            else
                                resultado = T._("No se encontró el asociado");
                        }
                        else
                            resultado = T._("No se pudo traer la Sucursal") + strRespuesta;
                    }
                }
                else
                    resultado = T._("No se encontró el token");
            }
            catch (Exception e)
            {
                // The exception message is appended to whatever text was built before the failure,
                // and Asociado may still be unset.
                resultado += e.Message;
                FuncionesComunes.WriteLog(e, T._("BEIntegracionesFriar.GetAsociado"));
            }
            return resultado;
        }

        /// <summary>
        /// Downloads the full product catalogue and adds or updates one ARTICULOS row per product,
        /// creating the MODELO row for each Negocio when needed. Products with an invalid code or
        /// no Negocio are skipped. The result is a summary of updates, additions and errors, and
        /// each Producto.Estado records what changed.
        /// </summary>
        public async Task<string> GetProductosAsync()
        {
            string resultado = T._("");
            string strRespuesta = T._("");
            int cantAlta = 0;
            int cantModif = 0;
            int cantErr = 0;
            try
            {
                string MiToken = await GetTokenAsync();
                if (!string.IsNullOrEmpty(MiToken))
                {
                    // Lazy lookup: the associate's Consignados flag and Codigo are needed in the
                    // loop and in the log calls.
                    if (!HayAsociado)
                    {
                        resultado = await GetAsociadoAsync();
                        SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + resultado, 0, 0);
                        // Any failure text from GetAsociadoAsync, such as a missing token or an
                        // HTTP error, leaves Asociado null and stops the caller here.
                        if (!HayAsociado)
                            return resultado;
                    }
                    using (var cli = new HttpClient())
                    {
                        // A single ARTICULOS instance is reused for every product. Validar after
                        // setting CODIGO_ decides between the update branch and the insert branch,
                        // so every field that matters is assigned explicitly in each branch.
                        ARTICULOS art = new ARTICULOS(EN);
                        cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(T._("Bearer"), MiToken);
                        var respuesta = await cli.GetAsync(UrlProductos());
                        strRespuesta = await respuesta.Content.ReadAsStringAsync();
                        if (respuesta.IsSuccessStatusCode)
                        {
                            Productos = JsonConvert.DeserializeObject<List<Producto>>(strRespuesta);
                            int cant = Productos.Count;
                            resultado = cant.ToString() + T._(" productos obtenidos");
                            // The default value for new models comes from "10051", falling back to
                            // "10058" when the first is zero. It is only used as MARCA_ of models
                            // created below.
                            int TipoConsignadoDef = (short)EN.DB.GetNumber(T._("10051"));
                            if (TipoConsignadoDef == 0)
                                TipoConsignadoDef = (short)EN.DB.GetNumber(T._("10058"));
                            MODELO mo = new MODELO(EN);
                            // These values are read once before the loop. The KG/UN unit ids are
                            // used in both branches; subrubro, tipoMovimiento and ubicacion are
                            // only applied to new articles.
                            int unidadKG = EN.DB.GetNumber(T._("10054"));
                            int unidadUN = EN.DB.GetNumber(T._("10055"));
                            short subrubro = EN.DB.GetNumber(T._("10056")).NNInt16();
                            short tipoMovimiento = EN.DB.GetNumber(T._("10057")).NNInt16();
                            int ubicacion = EN.DB.GetNumber(T._("10059")).NNInt32();
                            bool hayCambios = false;
                            int cont = 0;
                            foreach (Producto p in Productos)
                            {
                                p.Estado = T._("");
                                cont++;
                                // Progress is reported every tenth product, at counts 10, 20, 30
                                // and so on, detected by the decimal text ending in "0".
                                if (cont.ToString().EndsWith(T._("0")))
                                    SyncOutput?.Invoke(T._("procesando producto ") + cont.ToString(), Productos.Count, cont);
                                // Only codes 1 to 99999 are synchronized. For example, 0 or 100000
                                // is reported in the result and skipped without touching the
                                // database.
                                if (p.Codigo < 1 || p.Codigo > 99999)
                                {
                                    resultado = resultado + T._(", codigo fuera de rango ") + p.Codigo.ToString() + T._("-") + p.Descripcion;
                                    p.Estado = T._("codigo fuera de rango");
                                    continue;
                                }
                                int negocio = NegocioDe(p);
                                if (negocio == 0)
                                {
                                    resultado = resultado + T._(", producto ") + p.Codigo.ToString() + T._("-") + p.Descripcion + T._(", sin Negocio.");
                                    p.Estado = T._("sin Negocio");
                                    continue;
                                }
                                // A missing or zero rate is reported but does not skip the
                                // product, which is then saved with IVA 0.
                                if (p.Alicuota.GetValueOrDefault() == decimal.Zero)
                                {
                                    resultado = resultado + T._(", producto ") + p.Codigo.ToString() + T._("-") + p.Descripcion + T._(", sin Alicuota.");
                                    p.Estado = T._("sin Alicuota");
                                }
                                art.CODIGO_ = p.Codigo.ToString();
                                if (art.Validar())
                                {
                                    // The change flag is reset per existing article. Every field
                                    // comparison below sets it and adds a suffix to Estado, such
                                    // as "-Desc-Tip".
                                    hayCambios = false;
                                    if (art.DESCRI_ != p.Descripcion)
                                    {
                                        art.DESCRI_ = p.Descripcion;
                                        p.Estado = p.Estado + T._("-Desc");
                                        hayCambios = true;
                                    }
                                    if (art.IVA_ != p.Alicuota)
                                    {
                                        art.IVA_ = p.Alicuota.GetValueOrDefault();
                                        p.Estado = p.Estado + T._("-AliIVA");
                                        hayCambios = true;
                                    }
                                    // Captures TIPPRO_ before either branch changes it, so a
                                    // change from either the override or the computed path is
                                    // detected below.
                                    short antes = art.TIPPRO_;
                                    // Si se envia el tipo de producto lo actualiza si no hace lo de siempre
                                    if (TipoProducto > 0)
                                        art.TIPPRO_ = (short)TipoProducto;
                                    else
                                    {
                                        // An article is consigned only when the product says so
                                        // (Consignado 1) and the associate accepts consignment. An
                                        // existing type in 6 to 8 is kept; otherwise it maps from
                                        // negocio: 1 gives 8, 11 gives 7, anything else gives 6.
                                        // Example: TIPPRO_ 1 with negocio 11 becomes 7.
                                        if (p.Consignado == 1 && Asociado.Consignados)
                                        {
                                            if (art.TIPPRO_ < 6 || art.TIPPRO_ > 8)
                                            {
                                                art.TIPPRO_ = negocio switch
                                                {
                                                    1 => (short)8,
                                                    11 => (short)7,
                                                    _ => (short)6
                                                };
                                            }
                                        }
                                        else
                                        {
                                            // Non-consigned products fall back to type 1, which
                                            // GetPreciosAsync requires before it writes prices,
                                            // and CODABR_ is cleared. The CODABR_ change alone
                                            // does not set hayCambios.
                                            art.TIPPRO_ = (short)1;
                                            art.CODABR_ = T._("");
                                        }
                                    }
                                    if (antes != art.TIPPRO_)
                                    {
                                        p.Estado = p.Estado + T._("-Tip");
                                        hayCambios = true;
                                    }
                                    short antesUni = art.UNIDAD_;
                                    // A unit text containing "1" maps to the KG unit id, anything
                                    // else to UN. A null UnidadFc throws here, and the outer catch
                                    // then ends the whole run.
                                    art.UNIDAD_ = (p.UnidadFc.Contains(T._("1"))) ? unidadKG.NNInt16() :unidadUN.NNInt16();
                                    if (antesUni != art.UNIDAD_)
                                    {
                                        p.Estado = p.Estado + T._("-UniMed");
                                        hayCambios = true;
                                    }
                                    // Model number is 10000 plus negocio, so negocio 11 gives
                                    // model 10011. The MODELO row is created only when missing.
                                    // With the Negocio override set, it is named "Negocio 11";
                                    // otherwise it takes the article's description.
                                    if (art.MODELO_ != 10000 + negocio)
                                    {
                                        art.MODELO_ = 10000 + negocio;
                                        p.Estado = p.Estado + T._("-Negocio");
                                        hayCambios = true;
                                        mo.NUMERO_ = art.MODELO_;
                                        if (!mo.Validar())
                                        {
                                            mo.NUMERO_ = art.MODELO_;
                                            mo.NOMBRE_ = Negocio > 0 ? T._("Negocio ") + negocio.ToString() : T._("Negocio ") + art.DESCRI_;
                                            mo.MARCA_ = TipoConsignadoDef;
                                            mo.Agregar();
                                        }
                                    }
                                    // Each of the three external codes is compared and copied
                                    // individually, so Estado shows exactly which ones changed.
                                    if (art.CODMTX_ != p.CodigoGtin.NNString()) { art.CODMTX_ = p.CodigoGtin; p.Estado = p.Estado + T._("-Gtin"); hayCambios = true; }
                                    if (art.CODAFI_ != p.CodigoAfipLsp.NNString()) { art.CODAFI_ = p.CodigoAfipLsp; p.Estado = p.Estado + T._("-AfipLsp"); hayCambios = true; }
                                    if (art.REMCAR_ != p.CodigoRec.NNString()) { art.REMCAR_ = p.CodigoRec; p.Estado = p.Estado + T._("-Rec"); hayCambios = true; }
                                    // A missing standard weight is stored as 0.
                                    decimal peso = p.PesoStandard.GetValueOrDefault();
                                    if (art.CANTID_ != peso) { art.CANTID_ = peso; p.Estado = p.Estado + T._("-Peso"); hayCambios = true; }
                                    // PERFIL_ is only forced to 4 when the Negocio override is
                                    // active; otherwise an existing profile is left as it is.
                                    if (Negocio > 0 && art.PERFIL_ != 4) { art.PERFIL_ = (short)4; p.Estado = p.Estado + T._("-Perfil"); hayCambios = true; }
                                    // The article is only written when at least one field changed.
                                    // Unchanged articles count neither as updated nor as errors.
                                    if (hayCambios)
                                    {
                                        string err = T._("");
                                        if (!art.Modificar(T._(""), ref err))
                                        {
                                            p.Estado = p.Estado + T._(" error al modificar ") + err;
                                            cantErr++;
                                        }
                                        else
                                            cantModif++;
                                    }
                                }
                                else
                                {
                                    // Insert path. Every column is filled because the reused
                                    // instance may still hold values from the previous product.
                                    art.CODIGO_ = p.Codigo.ToString();
                                    art.DESCRI_ = p.Descripcion;
                                    art.IVA_ = p.Alicuota.GetValueOrDefault();
                                    // Same model numbering as in the update path, for example
                                    // negocio 1 gives model 10001, created when missing.
                                    art.MODELO_ = (10000 + negocio).NNInt16();
                                    mo.NUMERO_ = art.MODELO_;
                                    if (!mo.Validar())
                                    {
                                        mo.NUMERO_ = art.MODELO_;
                                        mo.NOMBRE_ = Negocio > 0 ? T._("Negocio ") + negocio.ToString() : T._("Negocio ") + art.DESCRI_;
                                        mo.MARCA_ = TipoConsignadoDef;
                                        mo.Agregar();
                                    }
                                    // Si se envia el tipo de producto lo actualiza si no hace lo de siempre
                                    if (TipoProducto > 0)
                                        art.TIPPRO_ = (short)TipoProducto;
                                    else
                                    {
                                        // New articles have no previous type to keep, so consigned
                                        // products map straight from negocio to 8, 7 or 6.
                                        if (p.Consignado == 1 && Asociado.Consignados)
                                        {
                                            art.TIPPRO_ = negocio switch
                                            {
                                                1 => (short)8,
                                                11 => (short)7,
                                                _ => (short)6
                                            };
                                        }
                                        else
                                            art.TIPPRO_ = (short)1;
                                    }
                                    // On insert, the KG unit id is chosen only when UnidadFc is
                                    // exactly "1"; any other text, "11" included, gives the UN
                                    // unit id.
                                    art.UNIDAD_ = (p.UnidadFc == T._("1")) ? unidadKG.NNInt16() : unidadUN.NNInt16();
                                    art.BONIFI_ = decimal.Zero;
                                    art.CALCAN_ = false;
                                    art.CANTID_ = p.PesoStandard.GetValueOrDefault();
                                    art.CODABR_ = T._("");
                                    art.CODBAR_ = T._("");
                                    art.COMISI_ = decimal.Zero;
                                    art.CONSER_ = false;
                                    art.COSREP_ = decimal.Zero;
                                    art.ESCOMP_ = false;
                                    art.FECALT_ = System.DateTime.Today;
                                    art.GTACOM_ = 0;
                                    art.GTAVTA_ = 0;
                                    art.IMPINT_ = decimal.Zero;
                                    art.MONEDA_ = 1;
                                    art.MUELIS_ = false;
                                    art.MUESTK_ = true;
                                    art.NIVMIN_ = decimal.Zero;
                                    art.NIVOPT_ = decimal.Zero;
                                    art.NIVREP_ = decimal.Zero;
                                    art.OBSERV_ = T._("");
                                    // New articles get profile 4 under the Negocio override,
                                    // otherwise 1.
                                    art.PERFIL_ = (short)(Negocio > 0 ? 4 : 1);
                                    art.PORUTI_ = decimal.Zero;
                                    art.PRELIS_ = decimal.Zero;
                                    art.PRESEN_ = (short)1;
                                    art.STRUTI_ = T._("");
                                    art.SUBRUB_ = subrubro;
                                    art.TIPCOM_ = (short)0;
                                    art.TIPMOV_ = tipoMovimiento;
                                    art.UBICAC_ = ubicacion;
                                    art.CODMTX_ = p.CodigoGtin;
                                    art.CODAFI_ = p.CodigoAfipLsp;
                                    art.REMCAR_ = p.CodigoRec;
                                    string err = T._("");
                                    // A failed insert keeps the error text in Estado and counts as
                                    // an error; the loop continues with the next product.
                                    if (!art.Agregar(false, ref err))
                                    {
                                        p.Estado = p.Estado + T._("-No se pudo agregar ") + err;
                                        cantErr++;
                                    }
                                    else
                                    {
                                        p.Estado = p.Estado + T._("-Alta");
                                        cantAlta++;
                                    }
                                }
                            }
                            // Summary with the counts. The trailing "|" separates sections when
                            // callers concatenate results.
                            resultado = resultado + T._(", ") + cantModif.ToString() + T._(" modifcados, ") + cantAlta.ToString() + T._(" altas y ") + cantErr.ToString() + T._(" errores") + T._("|");
                            // Asociado is dereferenced in every log call. A failed lookup has
                            // already returned above, so it is set here.
                            MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado.Codigo, NroSucursal);
                        }
                        else
                        {
                            // On HTTP failure, the response body is included in the result to help
                            // diagnosis.
                            resultado = T._("No se pudo traer los productos") + strRespuesta;
                            MyLogger.logger.Error(T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado.Codigo, NroSucursal);
                        }
                    }
                }
                else
                {
                    resultado = T._("No se encontró el token");
                    // Asociado may still be null on this path, hence the null-conditional access.
                    MyLogger.logger.Error(T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado?.Codigo, NroSucursal);
                }
            }
            catch (Exception e)
            {
                // Appends the exception and at most the first 1000 characters of the last
                // response, keeping the log line bounded.
                resultado = resultado + T._("Error ") + e.Message + T._(". Cadena recibida: ") + (strRespuesta.Length > 1000 ? strRespuesta.Substring(0, 1000) : strRespuesta);
                MyLogger.logger.Error(e, T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado?.Codigo, NroSucursal);
            }
            return resultado;
        }

        /// <summary>
        /// Downloads the branch's price lists and synchronizes LISTAPRECIOS headers and
        /// PRECIOS_X_LISTAPRE lines. Lines for unknown articles, non-standard article types or zero
        /// commission are skipped. The returned text records each list and line outcome, and each
        /// ListaPrecio.Estado is set.
        /// </summary>
        public async Task<string> GetPreciosAsync()
        {
            string resultado = T._("");
            string strRespuesta = T._("");
            try
            {
                string MiToken = await GetTokenAsync();
                if (!string.IsNullOrEmpty(MiToken))
                {
                    if (!HayAsociado)
                    {
                        resultado = await GetAsociadoAsync();
                        SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + resultado, 0, 0);
                        if (!HayAsociado)
                            return resultado;
                    }
                    using (var cli = new HttpClient())
                    {
                        cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(T._("Bearer"), MiToken);
                        var respuesta = await cli.GetAsync(UrlPrecios());
                        strRespuesta = await respuesta.Content.ReadAsStringAsync();
                        if (respuesta.IsSuccessStatusCode)
                        {
                            JObject parsedData = JObject.Parse(strRespuesta);
                            // The lists are expected under "PreciosLP"; each Precio is one list
                            // header with its ListaPrecios lines.
                            var preciosJson = parsedData[T._("PreciosLP")];
                            if (preciosJson != null)
                            {
                                Precios = JsonConvert.DeserializeObject<List<Precio>>(preciosJson.ToString());
                                resultado = Precios.Count.ToString() + T._(" precios obtenidos");
                                LISTAPRECIOS listaPrecio = new LISTAPRECIOS(EN);
                                PRECIOS_X_LISTAPRE lpArt = new PRECIOS_X_LISTAPRE(EN);
                                ARTICULOS art = new ARTICULOS(EN);
                                foreach (Precio p in Precios)
                                {
                                    // Entries with list id 0 are ignored.
                                    if (p.IdLista != 0)
                                    {
                                        listaPrecio.NUMERO_ = p.IdLista.NNInt16();
                                        if (listaPrecio.Validar())
                                        {
                                            SyncOutput?.Invoke(T._("procesando Lista Precio ") + p.IdLista.ToString() + T._("-") + p.Descripcion + T._(" con precios ") + p.ListaPrecios.Count.ToString(), 0, 0);
                                            resultado = resultado + T._("lista Precio existente ") + listaPrecio.NUMERO_.ToString() + listaPrecio.DESCRI_;
                                            listaPrecio.DESCRI_ = p.Descripcion;
                                            // For an existing list only the description is
                                            // refreshed. The result text shows the stored
                                            // description from before this update.
                                            listaPrecio.Modificar();
                                        }
                                        else
                                        {
                                            SyncOutput?.Invoke(T._("alta Lista Precio ") + p.IdLista.ToString() + T._("-") + p.Descripcion + T._(" con precios ") + p.ListaPrecios.Count.ToString(), 0, 0);
                                            resultado = resultado + T._("se dio de alta la lista de Precio") + listaPrecio.NUMERO_.ToString() + listaPrecio.DESCRI_;
                                            // New list: its category comes from
                                            // EN.GetNumber("10053"), with factor 1 and no due
                                            // days.
                                            listaPrecio.CATEGO_ = EN.GetNumber(T._("10053")).NNInt16();
                                            listaPrecio.DESCRI_ = p.Descripcion;
                                            listaPrecio.DIAVEN_ = 0;
                                            listaPrecio.FACSUB_ = false;
                                            listaPrecio.FACTOR_ = decimal.One;
                                            if (!listaPrecio.Agregar())
                                            {
                                                SyncOutput?.Invoke(T._("error al dar de alta Lista Precio ") + p.IdLista.ToString() + T._("-") + p.Descripcion + T._(" con precios ") + p.ListaPrecios.Count.ToString(), 0, 0);
                                                // When the list cannot be created, its lines are
                                                // skipped so that no prices point to a list that was
                                                // never saved.
                                                continue;
                                            }
                                        }
                                        int cantModif = 0;
                                        int cantAlta = 0;
                                        int cantErr = 0;
                                        // The list stays fixed for all its lines. CODART_ and
                                        // FECVIG_ are set per line before Validar, so a price is
                                        // found by list, article and effective date.
                                        lpArt.LISTA_ = listaPrecio.NUMERO_;
                                        foreach (ListaPrecio lp in p.ListaPrecios)
                                        {
                                            art.CODIGO_ = lp.Producto.ToString();
                                            if (!art.Validar())
                                            {
                                                SyncOutput?.Invoke(T._("error al validar el Artículo ") + lp.Producto.ToString() + T._("-") + lp.Nombre, 0, 0);
                                                resultado = resultado + T._("artículo ") + lp.Producto.ToString() + T._("-") + lp.Nombre;
                                                lp.Estado = T._("Articulo no encontrado");
                                                continue;
                                            }
                                            lpArt.CODART_ = art.CODIGO_;
                                            // Prices are only written for TIPPRO_ 1 articles.
                                            // GetProductosAsync creates the articles and sets that
                                            // type, so it has to run first.
                                            if (art.TIPPRO_ != 1)
                                            {
                                                SyncOutput?.Invoke(T._("No es una venta estándar el Artículo ") + lp.Producto.ToString() + T._("-") + lp.Nombre, 0, 0);
                                                resultado = resultado + T._("No es una venta estándar el Artículo ") + lp.Producto.ToString() + T._("-") + lp.Nombre;
                                                lp.Estado = T._("No es tipo standard");
                                                continue;
                                            }
                                            // Lines with null or zero commission are reported and
                                            // skipped.
                                            if (lp.Comision.GetValueOrDefault() == decimal.Zero)
                                            {
                                                SyncOutput?.Invoke(T._("Tiene comision 0 el Articulo ") + lp.Producto.ToString() + T._("-") + lp.Nombre, 0, 0);
                                                resultado = resultado + T._("Tiene comision 0 el Articulo ") + lp.Producto.ToString() + T._("-") + lp.Nombre;
                                                lp.Estado = T._("Comision 0");
                                                continue;
                                            }
                                            lpArt.FECVIG_ = lp.Vigencia;
                                            if (lpArt.Validar())
                                            {
                                                // Identical price, commission and bonus means
                                                // nothing to do; such lines are not counted.
                                                if (lpArt.PRECIO_ == lp.Precio && lpArt.COMISI_ == lp.Comision && lpArt.MAXBON_ == lp.Bonificacion)
                                                    continue;
                                                lp.Estado = T._("Modificado");
                                                lpArt.PRECIO_ = lp.Precio;
                                                lpArt.COMISI_ = lp.Comision.GetValueOrDefault();
                                                lpArt.MAXBON_ = lp.Bonificacion.GetValueOrDefault();
                                                // A successful update is counted and described in
                                                // full, including the effective date formatted as
                                                // dd-MM-yyyy.
                                                if (lpArt.Modificar())
                                                {
                                                    cantModif++;
                                                    resultado = resultado + T._("Se Modificó el Artículo ") + lpArt.CODART_ + T._("-") + listaPrecio.DESCRI_ + T._(", con precio ") + lpArt.PRECIO_.ToString() + T._(", con comisión ") + lpArt.COMISI_.ToString() + T._(", con Bonificación ") + lpArt.MAXBON_.ToString() + T._(" y con fecha de vigencia ") + lpArt.FECVIG_.ToString("dd-MM-yyyy") + T._("-");
                                                }
                                            }
                                            else
                                            {
                                                lp.Estado = T._("alta");
                                                lpArt.PRECIO_ = lp.Precio;
                                                lpArt.COMISI_ = lp.Comision.GetValueOrDefault();
                                                lpArt.MAXBON_ = lp.Bonificacion.GetValueOrDefault();
                                                // A new price row for this list, article and date. A
                                                // failed insert marks Estado "error" and is counted.
                                                if (lpArt.Agregar())
                                                {
                                                    cantAlta++;
                                                    resultado = resultado + T._("Se dio de alta al Artículo ") + lpArt.CODART_ + T._("-") + listaPrecio.DESCRI_ + T._(", con precio ") + lpArt.PRECIO_.ToString() + T._(", con comisión ") + lpArt.COMISI_.ToString() + T._(", con Bonificación ") + lpArt.MAXBON_.ToString() + T._(" y con fecha de vigencia ") + lpArt.FECVIG_.ToString("dd-MM-yyyy") + T._("-");
                                                }
                                                else
                                                {
                                                    lp.Estado = T._("error");
                                                    cantErr++;
                                                    resultado = resultado + T._("Error al dar de alta al Artículo ") + lpArt.CODART_ + T._("-") + listaPrecio.DESCRI_ + T._(", con precio ") + lpArt.PRECIO_.ToString() + T._(" y con fecha de vigencia ") + lpArt.FECVIG_.ToString("dd-MM-yyyy") + T._("-");
                                                }
                                            }

                                        }
                                        resultado = resultado + T._("Lista ") + p.IdLista.ToString() + T._(" Actualizados:") + cantModif.ToString() + T._(" Creados:") + cantAlta.ToString() + T._(" Errores:") + cantErr.ToString() + T._("|");
                                        SyncOutput?.Invoke(T._("Lista ") + p.IdLista.ToString() + T._(" Actualizados:") + cantModif.ToString() + T._(" Creados:") + cantAlta.ToString() + T._(" Errores:") + cantErr.ToString() + T._("|"), 0, 0);
                                    }
                                }
                                MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado.Codigo, NroSucursal);
                            }
                            else
                            {
                                resultado = T._("No se pudo traer los datos de precios ") + strRespuesta;
                                MyLogger.logger.Error(T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado.Codigo, NroSucursal);
                            }
                        }
                        else
                        {
                            resultado = T._("No se encontró el token");
                            MyLogger.logger.Error(T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado.Codigo, NroSucursal);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                resultado = resultado + T._("Error ") + e.Message + T._(". Cadena recibida: ") + (strRespuesta.Length > 1000 ? strRespuesta.Substring(0, 1000) : strRespuesta);
                MyLogger.logger.Error(e, T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado.Codigo, NroSucursal);
            }
            return resultado;
        }

        /// <summary>
        /// Downloads delivery notes up to Hasta for every branch in AsociadosSucursales and merges
        /// them into MOVNOCOM, returning all branch reports concatenated.
        /// </summary>
        public async Task<string> GetRemitosAsync(DateTime Hasta)
        {
            string resultado = T._("");
            string strRespuesta = T._("");
            try
            {
                string MiToken = await GetTokenAsync();
                if (string.IsNullOrEmpty(MiToken))
                {
                    resultado = T._("No se encontró el token");
                    return resultado;
                }
                if (!HayAsociado)
                {
                    resultado = await GetAsociadoAsync();
                    SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + resultado, 0, 0);
                    if (!HayAsociado)
                        return resultado;
                }
                // Branches are processed one after another, each with its own request. Remitos is
                // overwritten for each branch, so afterwards it only holds the last branch's
                // notes.
                foreach (Asociado a in AsociadosSucursales)
                {
                    string res = resultado;
                    string remSuc = await DescargoRemitosAsync(MiToken, a, Hasta);
                    resultado = res + remSuc;
                }
            }
            catch (Exception e)
            {
                resultado = resultado + T._("Error ") + e.Message + T._(". Cadena recibida: ") + (strRespuesta.Length > 1000 ? strRespuesta.Substring(0, 1000) : strRespuesta);
                MyLogger.logger.Error(e, T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado.Codigo, NroSucursal);
            }
            return resultado;
        }

        /// <summary>
        /// Downloads one branch's delivery notes and, for each one, either inserts a new MOVNOCOM
        /// entry (AgregoRemito) or merges its lines into the existing one (ModificoRemito). The
        /// existing entry is found by receipt code, receipt number and NroFriar account.
        /// </summary>
        private async Task<string> DescargoRemitosAsync(string MiToken, Asociado Asoci, DateTime Hasta)
        {
            string remSuc = T._("");
            using (var cli = new HttpClient())
            {
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(T._("Bearer"), MiToken);
                var respuesta = await cli.GetAsync(UrlRemitos(Asoci.Numero, Hasta));
                string strRespuesta = await respuesta.Content.ReadAsStringAsync();
                if (respuesta.IsSuccessStatusCode)
                {
                    JObject parsedData = JObject.Parse(strRespuesta);
                    // The notes are expected under "remito"; without that key the branch only
                    // reports that no data was found.
                    var remitosJson = parsedData[T._("remito")];
                    if (remitosJson != null)
                    {
                        Remitos = JsonConvert.DeserializeObject<List<Remito>>(remitosJson.ToString());
                        remSuc = Remitos.Count.ToString() + T._(" remitos obtenidos-");
                        BEComproNoCon beNoComHelper = new BEComproNoCon(EN);
                        // The matched branch uses CodRemito; sibling branches use CodRemitoSuc.
                        string cod = Asoci.Numero == NroSucursal ? CodRemito : CodRemitoSuc;
                        beNoComHelper.Codigo = cod;
                        // Checked after assignment, so an empty code in either field stops this
                        // branch before any database work.
                        if (string.IsNullOrEmpty(beNoComHelper.Codigo))
                        {
                            remSuc = remSuc + T._("Sin Código de comprobante seteado en el PARAMHEAD 23013: ") + cod;
                            SyncOutput?.Invoke(T._("Sin Código de comprobante seteado en el PARAMHEAD 23013"), 0, 0);
                            MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} ") + remSuc, Asoci.Codigo, Asoci.Numero);
                            return remSuc;
                        }
                        // A zero account stops the branch, since every lookup and every saved note
                        // is keyed by this account.
                        beNoComHelper.NroCuenta = NroFriar;
                        if (beNoComHelper.NroCuenta == 0)
                        {
                            remSuc = remSuc + T._("El NroFriar debe ser diferente a 0 ") + NroFriar.ToString();
                            SyncOutput?.Invoke(T._("El NroFriar debe ser diferente a 0"), 0, 0);
                            MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} ") + remSuc, Asoci.Codigo, Asoci.Numero);
                            return remSuc;
                        }
                        // A single helper is reused for all notes. Point of sale, number, letter
                        // and date are set first because NroComGraba and the insert both depend on
                        // them.
                        foreach (Remito r in Remitos)
                        {
                            beNoComHelper.PtoVta = r.ptovta.NNInt16(); ;
                            beNoComHelper.Numero = r.numero;
                            // The letter comes from the receipt definition loaded for Codigo, not
                            // from the downloaded data.
                            beNoComHelper.Letra = beNoComHelper.Com.LETRA_;
                            beNoComHelper.Cab.FECHA_ = r.fecha;
                            // The SQL uses '?' placeholders, so these three values bind in the
                            // order added; the names do not choose the column.
                            EN.DB.AddParameter(T._("CODIGO"), beNoComHelper.Codigo);
                            EN.DB.AddParameter(T._("NROCOM"), beNoComHelper.NroComGraba);
                            EN.DB.AddParameter(T._("NROCUENTA"), beNoComHelper.NroCuenta);
                            // A result of 0 means the note is not stored yet. Any other value is
                            // its NMOVNOCOM id, passed to ModificoRemito.
                            int asi = EN.GetNumber(T._("SELECT NMOVNOCOM FROM MOVNOCOM WHERE CODIGO=? AND NROCOM=? AND NROCUENTA=?"));
                            if (asi == 0)
                                remSuc += AgregoRemito(r, ref beNoComHelper);// No existe lo agrego
                            else
                                remSuc += ModificoRemito(asi, r); // Existe tengo que agregar solo detalles
                        }
                        MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} ") + remSuc, Asoci.Codigo, Asoci.Numero);
                    }
                    else
                    {
                        remSuc = T._("No se encontró los Datos de los remitos");
                        MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} ") + remSuc, Asoci.Codigo, Asoci.Numero);
                    }
                }
                else
                {
                    remSuc = T._("No se pudo traer los remitos ") + strRespuesta;
                    MyLogger.logger.Error(T._("Asociado {Asociado} Sucursal {Sucursal} ") + remSuc, Asoci.Codigo, Asoci.Numero);
                }
            }
            return remSuc;
        }

        /// <summary>
        /// Builds and saves a new note through the shared helper, passed by ref. Lines with unknown
        /// products are reported and left out, but the note is still saved with the rest.
        /// </summary>
        private string AgregoRemito(Remito Remito, ref BEComproNoCon NoConHelper)
        {
            string resultado = T._("");
            // Clears the detail table, since the helper was used for the previous note and would
            // otherwise carry its lines over.
            NoConHelper.DtDet().Rows.Clear();
            foreach (RemitoProducto rp in Remito.remitoProductos)
            {
                NoConHelper.StockHelper.Article.CODIGO_ = rp.producto.ToString();
                if (NoConHelper.StockHelper.Article.Validar())
                {
                    // Unit price plus the article's VAT. Example: precio 100 with IVA_ 21 gives
                    // 100 × 1.21 = 121. A null precio gives 0.
                    decimal neto = (rp.precio.GetValueOrDefault() * (decimal.One + (NoConHelper.StockHelper.Article.IVA_ / 100)));
                    var row = NoConHelper.AddArt(rp.producto.ToString(), rp.cantidad, neto, NoConHelper.StockHelper.Article.IVA_, decimal.Zero, rp.nombre, decimal.Zero, decimal.Zero, decimal.Zero);
                    // Stores the upstream line id in TRANID_; ModificoRemito later uses it to find
                    // this line.
                    row[T._("TRANID_")] = rp.idlinea;
                    rp.Estado = T._("Agregado");
                }
                else
                {
                    resultado = resultado + T._("No se encontró el producto ") + (rp.producto.ToString()) + T._("|");
                    rp.Estado = T._("No se encontró");
                }
            }
            // Uses the default warehouse only when one is defined; otherwise the header keeps its
            // own value.
            if (NoConHelper.DepositoXDef != 0)
                NoConHelper.Cab.DEPOSI_ = NoConHelper.DepositoXDef.NNInt16();
            string err = T._("");
            // A return of 0 is treated as success and any text in err is appended. Any other value
            // produces an error line with point of sale and number.
            if (NoConHelper.Grabar(ref err) == 0)
                resultado += err;
            else
                resultado = resultado + T._("Error al grabar el remito ") + Remito.ptovta.ToString() + T._("-") + Remito.numero.ToString() + T._("|");
            return resultado;
        }

        /// <summary>
        /// Merges an existing note's lines by upstream line id. Unchanged lines are skipped,
        /// invoiced lines are refused, changed lines are updated, and new lines are inserted. Lines
        /// that disappeared upstream are left in place. The result ends with counts for this note.
        /// </summary>
        private string ModificoRemito(int asi, Remito Remito)
        {
            string resultado = T._("");
            int cantMod = 0;
            int cantAlt = 0;
            int cantErr = 0;
            DETMOVNOCONART detmov = new DETMOVNOCONART(EN);
            ARTICULOS art = new ARTICULOS(EN);
            foreach (RemitoProducto rp in Remito.remitoProductos)
            {
                // Both values bind positionally to NUMERO=? and TRANID_=?. The lookup returns 0
                // when the line does not exist, and Validar then takes the insert branch.
                EN.DB.AddParameter(T._("NUMINT"), asi);
                EN.DB.AddParameter(T._("TRANID"), rp.idlinea);
                detmov.NUMINT_ = EN.GetNumber(T._("SELECT NUMINT FROM DETMOVNOCONART WHERE NUMERO=? AND TRANID_=?"));
                if (detmov.Validar())
                {
                    // Existe tengo que modificar si cambio el precio o la cantidad
                    if (detmov.CODART_ == rp.producto.ToString() && detmov.CANTID_ == rp.cantidad && detmov.PREUNI_ == rp.precio)
                        continue; // Sin cambios
                    else
                    {
                        // Esta facturado? no puedo modificar
                        string sql = T._("SELECT gofac.NRINTE FROM GENFACTCPECABEZ gofac INNER JOIN MOVNOCONREL mr ON gofac.ASIENTO_=mr.NUMDES WHERE mr.NUMORI=?");
                        // Looks for a generated invoice linked through MOVNOCONREL to this line. A
                        // non-empty NRINTE means the line is already invoiced.
                        EN.DB.AddParameter(T._("NUMINT"), detmov.NUMINT_);
                        string Nrinte = EN.DB.GetString(sql);
                        if (!string.IsNullOrEmpty(Nrinte))
                        {
                            // Invoiced lines are never changed; they count as errors and Estado
                            // shows the invoice reference.
                            cantErr++;
                            rp.Estado = T._("Ya está facturado ") + Nrinte;
                        }
                        else
                        {
                            // Upstream values overwrite the line; a missing date or price becomes
                            // the type default.
                            detmov.CANTID_ = rp.cantidad;
                            detmov.FECENT_ = rp.fecha.GetValueOrDefault();
                            detmov.DESCRI_ = rp.nombre;
                            detmov.PREUNI_ = rp.precio.GetValueOrDefault();
                            detmov.CODART_ = rp.producto.ToString();
                            art.CODIGO_ = detmov.CODART_;
                            if (!art.Validar())
                            {
                                SyncOutput?.Invoke(T._("No se encontró el producto ") + art.CODIGO_ + T._("-remito-") + Remito.ptovta.ToString() + T._("-") + Remito.numero.ToString(), 0, 0);
                                resultado = resultado + T._("No se encontró el producto ") + art.CODIGO_ + T._("-remito-") + Remito.ptovta.ToString() + T._("-") + Remito.numero.ToString();
                                cantErr++;
                                rp.Estado = T._("error ") + art.CODIGO_;
                            }
                            else
                            {
                                // Cost and tax columns are refreshed from the current article, so
                                // a changed product code also brings its new VAT rate.
                                detmov.COSREP_ = art.COSREP_;
                                detmov.IVA_ = art.IVA_;
                                detmov.GTACOM_ = art.GTACOM_;
                                detmov.GTAVTA_ = art.GTAVTA_;
                                detmov.IMPINT_ = art.IMPINT_;
                                if (!detmov.Modificar())
                                {
                                    SyncOutput?.Invoke(T._("Error al modificar el producto ") + art.CODIGO_ + T._("-remito-") + Remito.ptovta.ToString() + T._("-") + Remito.numero.ToString(), 0, 0);
                                    resultado = resultado + T._("Error al modificar el producto ") + art.CODIGO_ + T._("-remito-") + Remito.ptovta.ToString() + T._("-") + Remito.numero.ToString();
                                    cantErr++;
                                    rp.Estado = T._("error ") + rp.idlinea.ToString();
                                }
                                else
                                {
                                    rp.Estado = T._("Modificado");
                                    cantMod++;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No existe agrego
                    detmov.NUMERO_ = asi;
                    // New line id from the GEN_MOVNOCONART generator, also used as CTRCOM_.
                    detmov.NUMINT_ = EN.DB.Gen_ID(T._("GEN_MOVNOCONART"), 1);
                    detmov.CTRCOM_ = detmov.NUMINT_;
                    detmov.CENCOS_ = (short)1;
                    detmov.CODART_ = rp.producto.ToString();
                    art.CODIGO_ = detmov.CODART_;
                    if (!art.Validar())
                    {
                        SyncOutput?.Invoke(T._("No se encontró el producto ") + art.CODIGO_ + T._("-remito-") + Remito.ptovta.ToString() + T._("-") + Remito.numero.ToString(), 0, 0);
                        resultado = resultado + T._("No se encontró el producto ") + art.CODIGO_ + T._("-remito-") + Remito.ptovta.ToString() + T._("-") + Remito.numero.ToString();
                        cantErr++;
                        rp.Estado = T._("error ") + art.CODIGO_;
                    }
                    else
                    {
                        detmov.CANTID_ = rp.cantidad;
                        detmov.FECENT_ = rp.fecha.GetValueOrDefault();
                        detmov.DESCRI_ = rp.nombre;
                        detmov.PREUNI_ = rp.precio.GetValueOrDefault();
                        detmov.PRESEN_ = decimal.Zero;
                        detmov.COSREP_ = art.COSREP_;
                        detmov.DESCUE_ = decimal.Zero;
                        detmov.ESHIJO_ = false;
                        detmov.GTACOM_ = art.GTACOM_;
                        detmov.GTAVTA_ = art.GTAVTA_;
                        detmov.IMPINT_ = art.IMPINT_;
                        detmov.IVA_ = art.IVA_;
                        detmov.ORDEN_ = 0;
                        detmov.STRDES_ = T._("");
                        detmov.TARA_ = decimal.Zero;
                        // Stores the upstream line id so a later run finds this line and does not
                        // insert it twice.
                        detmov.TRANID_ = rp.idlinea;
                        detmov.LISPRE_ = (short)1;
                        detmov.UBICAR_ = art.UBICAC_;
                        string err = T._("");
                        if (!detmov.Agregar(true, ref err))
                        {
                            SyncOutput?.Invoke(T._("Error al agregar el producto ") + art.CODIGO_ + T._("-remito-") + Remito.ptovta.ToString() + T._("-") + Remito.numero.ToString() + T._("err:") + err, 0, 0);
                            resultado = resultado + T._("Error al agregar el producto ") + art.CODIGO_ + T._("-remito-") + Remito.ptovta.ToString() + T._("-") + Remito.numero.ToString() + T._("err:") + err;
                            cantErr++;
                            rp.Estado = T._("error ") + rp.idlinea.ToString();
                        }
                        else
                        {
                            rp.Estado = T._("Agregado");
                            cantAlt++;
                        }
                    }
                }
            }
            // Per-note summary in the form "Remito pv-number Alta:n Modif:n Errs:n".
            resultado = resultado + T._("Remito ") + Remito.ptovta.ToString() + T._("-") + Remito.numero.ToString() + T._(" Alta:") + cantAlt.ToString() + T._(" Modif:") + cantMod.ToString() + T._(" Errs:") + cantErr.ToString();
            return resultado;
        }

        /// <summary>
        /// Reads local order asi and sends its lines to SAP, one sales order per run of consecutive
        /// lines that share Esnlp and Negocio. Grouping relies on the order from ObtenerPedidos: a
        /// pair that shows up again after another pair starts a separate SAP order.
        /// </summary>
        public async Task<string> SetPedidosAsync(int asi)
        {
            string resultado = T._("");
            string strRespuesta = T._("");
            try
            {
                if (!HayAsociado)
                {
                    string infAsociado = await GetAsociadoAsync();
                    SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + infAsociado, 0, 0);
                }
                if (!HayAsociado)
                {
                    // resultado is still empty here; the returned text carries the branch number.
                    MyLogger.logger.Error(T._("Error: ") + resultado, NroSucursal);
                    return T._("No se encontró el asociado : ") + NroSucursal.ToString();
                }
            
                List<Pedido> Pedidos = ObtenerPedidos(asi);
                if (Pedidos == null || Pedidos.Count() == 0)
                {
                    resultado = resultado + T._("No se encontraron pedidos");
                    MyLogger.logger.Error(T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado.Codigo, NroSucursal);
                    return resultado;
                }
                List<Pedido> pedidosAcumulados = new();
                // The -1 sentinels make the first line open a group without sending anything,
                // since nothing has been accumulated yet.
                int Esnlp_act = -1;
                int Negocio_act = -1;
                foreach (var pedido in Pedidos)
                {
                    // Envía lo acumulado cuando cambia Esnlp o Negocio, para no mezclar ítems de distintos rubros en un pedido
                    if (pedido.Esnlp != Esnlp_act || pedido.Negocio != Negocio_act)
                    {
                        if (pedidosAcumulados.Count > 0)
                        {
                            string res = resultado;
                            string sapRes = await EnviarPedidoASAP(pedidosAcumulados);
                            resultado = res + sapRes;
                            pedidosAcumulados.Clear();
                        }
                    }
                    pedidosAcumulados.Add(pedido);
                    Esnlp_act = pedido.Esnlp;
                    Negocio_act = pedido.Negocio;
                }
                // Sends the last group, which the loop leaves unsent.
                if (pedidosAcumulados.Count > 0)
                {
                    string res = resultado;
                    string sapRes = await EnviarPedidoASAP(pedidosAcumulados);
                    resultado = res + sapRes;
                    MyLogger.logger.Information(T._("enviado a SAP ") + resultado);
                }
                // Logs the first line's Nrocom as the order number for the whole run.
                MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} Pedido {NroCom} ") + resultado, Asociado.Codigo, NroSucursal, Pedidos[0].Nrocom);

            }
            catch (Exception e)
            {
                resultado = resultado + T._("Error ") + e.Message + T._(". Cadena recibida: ") + (strRespuesta.Length > 1000 ? strRespuesta.Substring(0, 1000) : strRespuesta);
                MyLogger.logger.Error(e, T._("Asociado {Asociado} Sucursal {Sucursal} ") + resultado, Asociado.Codigo, NroSucursal);
            }
            return resultado;
        }

        /// <summary>
        /// Builds one BAPI_SALESORDER_CREATEFROMDAT2 payload from a group of order lines and posts
        /// it. Header fields come from the first line. The result is SAP's deduplicated messages,
        /// each followed by "|", with a trailing "-". On an exception it returns "Error en SAP" and
        /// the message.
        /// </summary>
        private async Task<string> EnviarPedidoASAP(List<Pedido> Pedidos)
        {
            string result = T._("");
            string strRespuesta = T._("");
            try
            {
                // The document type depends on the first line's Esnlp. DIVISION is Negocio as two
                // digits (1 becomes "01"), and PURCH_NO_C joins Compro and Nrocom with "-".
                var objPedidoSAP = new ZBAPISalesOrderCreateFromData
                {
                    ORDER_HEADER_IN = new()
                    {
                        DOC_TYPE = (Pedidos[0].Esnlp == 1) ? "YA01" : "ZVPI",
                        SALES_ORG = T._("3000"),
                        DISTR_CHAN = T._("11"),
                        DIVISION = Pedidos[0].Negocio.ToString(T._("00")),
                        PURCH_DATE = Pedidos[0].Fecha,
                        PURCH_NO_C = Pedidos[0].Compro + T._("-") + Pedidos[0].Nrocom,
                    },

                    ORDER_HEADER_INX = new()
                    {
                        UPDATEFLAG = T._("E"),
                        DOC_TYPE = T._("X"),
                        SALES_ORG = T._("X"),
                        DISTR_CHAN = T._("X"),
                        DIVISION = T._("X"),
                        PURCH_DATE = T._("X"),
                        PURCH_NO_C = T._("X")
                    },

                    TOTALES = new(),

                    ORDER_PARTNERS = new()
                    {
                        item = new List<PartnerItem>()
                        {
                            new()
                            {
                                // The same associate number goes in all four partner roles; only
                                // WE also carries the branch as ADDRESS.
                                PARTN_ROLE = T._("AG"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000")
                            },
                            new()
                            {
                                PARTN_ROLE = T._("RE"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000")
                            },
                            new()
                            {
                                PARTN_ROLE = T._("RG"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000")
                            },
                            new()
                            {
                                PARTN_ROLE = T._("WE"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000"),
                                ADDRESS = NroSucursal.ToString()
                            }
                        }
                    },

                    ORDER_TEXT = new()
                    {
                        item = new List<OrderTextItem>()
                        {
                            new()
                            {
                                // Header-level text with the first line's observations.
                                ITM_NUMBER = T._("0000000000"),
                                TEXT_ID = T._("0002"),
                                LANGU = T._("S"),
                                TEXT_LINE = Pedidos[0].Observ
                            }
                        }
                    }
                };

                var itemsList = new List<Item>();
                var itemsXList = new List<ItemX>();
                var scheduleList = new List<ScheduleItem>();
                var scheduleXList = new List<ScheduleItemX>();

                // Items are numbered 10, 20, 30… and padded to ten digits, so 10 becomes
                // "0000000010". The schedule line is i/10 in four digits, so item 20 has schedule
                // "0002".
                short i = 10;
                foreach (Pedido pedido in Pedidos)
                {
                    itemsList.Add(new Item
                    {
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        MATERIAL = pedido.Codart,
                        PLANT = T._("F06"),
                        TARGET_QTY = Math.Round(pedido.Cantid, 3),
                        TARGET_QU = pedido.Unidad.ToLower().Contains(T._("k")) ? T._("KG") : T._("UN"),
                        ITEM_CATEG = T._("CPMN")
                    });

                    itemsXList.Add(new ItemX
                    {
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        UPDATEFLAG = T._("E"),
                        MATERIAL = T._("X"),
                        PLANT = T._("X"),
                        TARGET_QTY = T._("X"),
                        TARGET_QU = T._("X"),
                        ITEM_CATEG = T._("X")
                    });

                    scheduleList.Add(new ScheduleItem
                    {
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        SCHED_LINE = (i / 10).ToString(T._("0000")),
                        REQ_DATE = pedido.Fecha,
                        REQ_QTY = Math.Round(pedido.Cantid, 3)
                    });

                    scheduleXList.Add(new ScheduleItemX
                    {
                        UPDATEFLAG = T._("E"),
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        SCHED_LINE = (i / 10).ToString(T._("0000")),
                        REQ_DATE = T._("X"),
                        REQ_QTY = T._("X")
                    });

                    i = (short)(i + 10);
                }

                objPedidoSAP.ORDER_ITEMS_IN = new() { item = itemsList };
                objPedidoSAP.ORDER_ITEMS_INX = new() { item = itemsXList };
                objPedidoSAP.ORDER_SCHEDULES_IN = new() { item = scheduleList };
                objPedidoSAP.ORDER_SCHEDULES_INX = new() { item = scheduleXList };
                
                var payload = new { BAPI_SALESORDER_CREATEFROMDAT2 = objPedidoSAP };
                var Json = JsonConvert.SerializeObject(payload);
                // Keeps the last request per Negocio in a local file, overwritten on each send;
                // the response is kept the same way below.
                File.WriteAllText(FuncionesComunes.LOCAL_PATH + T._("/json_Pedidos_") + Pedidos[0].Negocio.ToString(T._("00")) + T._(".json"), Json);

                using var cli = new HttpClient();
                string user = UserSAP();
                string pwd = PasswdSAP();
                // Basic authentication header: Base64 of "user:password" in ASCII.
                var byteArray = Encoding.ASCII.GetBytes(user + T._(":") + pwd);
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(T._("Basic"), Convert.ToBase64String(byteArray));

                var content = new StringContent(Json, Encoding.UTF8, T._("application/json"));
                var response = await cli.PostAsync(UrlSAPPedidos(), content);
                strRespuesta = await response.Content.ReadAsStringAsync();
                File.WriteAllText(FuncionesComunes.LOCAL_PATH + T._("/rtaSAP_Pedidos_") + Pedidos[0].Negocio.ToString(T._("00")) + T._(".json"), strRespuesta);

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        JObject obj = JObject.Parse(strRespuesta);
                        // SAP returns ET_RETURN either as an array or as a single object. A
                        // missing path throws, and the inner catch then reports the raw body.
                        JToken mens = obj[T._("BAPI_SALESORDER_CREATEFROMDAT2")][T._("ET_RETURN")];
                        if (mens.Type == JTokenType.Array)
                        {
                            // Repeated messages are collapsed, and the rest are joined with "|".
                            HashSet<string> mensajesUnicos = new HashSet<string>();
                            foreach (JToken item in (JArray)mens)
                            {
                                string aux = (string)item[T._("MESSAGE")];
                                // Messages containing "atributo" are replaced by a hint that names
                                // the two-digit negocio.
                                if (aux.Contains(T._("atributo")))
                                    aux = T._("Atributo no encontrado negocio ") + Pedidos[0].Negocio.ToString(T._("00")) + T._(", verificar si cargo los negocios en SAP ");
                                mensajesUnicos.Add(aux);
                            }
                            foreach (var men in mensajesUnicos)
                                result = result + men + T._("|");
                        }
                        else if (mens.Type == JTokenType.Object)
                        {
                            result = (string)mens[T._("MESSAGE")];
                            if (result.Contains(T._("atributo")))
                                result = T._("Atributo no encontrado negocio ") + Pedidos[0].Negocio.ToString(T._("00")) + T._(", verificar si cargo los negocios en SAP ");
                        }
                    }
                    catch (Exception)
                    {
                        result = T._("Error en SAP ") + strRespuesta;
                    }

                }
                else
                    result = result + T._("Error en SAP ") + strRespuesta;

            }
            catch (Exception e)
            {
                // Failures before or during the request return early, without the trailing "-" of
                // the normal path.
                return T._("Error en SAP ") + e.Message;
            }
            return result + T._("-");
        }

        /// <summary>
        /// Order lines of internal order numint: the header joined with the detail, the article and
        /// its model, filtered to division 1 and ZRPS below 10000. Ordered by ZESNLP descending,
        /// then model name and article code, so SetPedidosAsync sees lines with the same Esnlp
        /// together. Dapper maps result columns to Pedido by name.
        /// </summary>
        public List<Pedido> ObtenerPedidos(int numint)
        {
            var compiler = new FirebirdCompiler();
            var query = new SqlKata.Query(T._("ZGOHEADRPS"))
                .Join(T._("ODETARTVTA"), T._("ODETARTVTA.ZODETVTA"), T._("ZGOHEADRPS.ZOHEADRPS"))
                .Join(T._("ARTICULOS"), T._("ARTICULOS.CODIGO_"), T._("ODETARTVTA.CODART_"))
                .Join(T._("MODELO"), T._("MODELO.NUMERO_"), T._("ARTICULOS.MODELO_"))
                .SelectRaw(T._("ZGOHEADRPS.ZOHEADRPS"))
                .SelectRaw(T._("1 As PROCRP"))
                .Select(T._("MOVENVIOS"), T._("ZGOHEADRPS.ZESNLP"), T._("ZGOHEADRPS.ZVENCOM"), T._("ZGOHEADRPS.ZSUCCOM"), T._("ZGOHEADRPS.ZNROCOM"), T._("ZGOHEADRPS.ZFECHAREMS"), T._("ARTICULOS.MODELO_"), T._("ODETARTVTA.CODART_"), T._("ODETARTVTA.CANTID_"), T._("ODETARTVTA.DESCRI_AFIP"))
                .Where(T._("ZGOHEADRPS.ZDIVISI"), 1)
                .Where(T._("ZGOHEADRPS.ZOHEADRPS"), numint)
                .Where(T._("ZGOHEADRPS.ZRPS"), "<", 10000)
                .OrderByRaw(T._("ZGOHEADRPS.ZESNLP DESC, MODELO.NOMBRE_ ASC, ODETARTVTA.CODART_ ASC"));
            var sqlResult = compiler.Compile(query);
            var rs = EN.DB.connection.Query<Pedido>(sqlResult.Sql, sqlResult.NamedBindings).ToList();

            return rs;
        }

        /// <summary>
        /// Settlement lines for nroliq. The first query sums informative lines (LP_ESINFO 1) per
        /// article code and drops codes whose total is 0. The second adds the credit-note lines
        /// linked by ticket, with quantity, commission and bonus negated and TIPOREM 1. Example: 10
        /// units sold and 3 credited come back as two rows, 10 and -3.
        /// </summary>
        public async Task<List<Liquidacion>> ObtenerLiquidaciones(int nroliq)
        {
            var compiler = new FirebirdCompiler();
            var query1 = new SqlKata.Query(T._("ODETLIQUIPS"))
                .Join(T._("ARTICULOS"), T._("ARTICULOS.CODIGO_"), T._("ODETLIQUIPS.LP_CODIGO"))
                .SelectRaw(T._("ODETLIQUIPS.LP_ENLP"))
                .SelectRaw(T._("ODETLIQUIPS.LP_NRORPS"))
                .SelectRaw(T._("ODETLIQUIPS.LP_CODIGO"))
                .SelectRaw(T._("SUM(ODETLIQUIPS.LP_CANT) AS Cantidad"))
                .SelectRaw(T._("ODETLIQUIPS.LP_NROREM"))
                .SelectRaw(T._("MAX(ODETLIQUIPS.LP_TIPOREM) AS TIPOREM"))
                .SelectRaw(T._("ODETLIQUIPS.LP_PREUNI"))
                .SelectRaw(T._("ODETLIQUIPS.LP_COMISION"))
                .SelectRaw(T._("ODETLIQUIPS.LP_BONIFIC"))
                .SelectRaw(T._("ODETLIQUIPS.LP_DESARTCOD_AFIP"))
                .Where(T._("ODETLIQUIPS.LP_ESINFO"), 1)
                .Where(T._("ODETLIQUIPS.LP_NROLIQ"), nroliq)
                .GroupByRaw(T._("ODETLIQUIPS.LP_CODIGO"))
                .HavingRaw(T._("Cantidad <> 0"));
            var query2 = new SqlKata.Query(T._("ODETNCLIPS"))
                .Join(T._("ODETLIQUIPS"), T._("ODETLIQUIPS.LP_ORETICKETVTA"), T._("ODETNCLIPS.NC_ORETICKETVTA"))
                .Join(T._("ARTICULOS"), T._("ARTICULOS.CODIGO_"), T._("ODETLIQUIPS.LP_CODIGO"))
                .Where(T._("ODETNCLIPS.NC_NROLIQ"), nroliq)
                .SelectRaw(T._("ODETLIQUIPS.LP_ENLP"))
                .SelectRaw(T._("ODETLIQUIPS.LP_NRORPS"))
                .SelectRaw(T._("ODETLIQUIPS.LP_CODIGO"))
                .SelectRaw(T._("ODETLIQUIPS.LP_CANT * -1 AS Cantidad"))
                .SelectRaw(T._("ODETLIQUIPS.LP_NROREM"))
                .SelectRaw(T._("1 AS TIPOREM"))
                .SelectRaw(T._("ODETLIQUIPS.LP_PREUNI"))
                .SelectRaw(T._("ODETLIQUIPS.LP_COMISION * -1 AS LP_COMISION"))
                .SelectRaw(T._("ODETLIQUIPS.LP_BONIFIC * -1 AS LP_BONIFIC"))
                .SelectRaw(T._("ODETLIQUIPS.LP_DESARTCOD_AFIP"))
                .OrderByRaw(T._("TIPOREM, LP_CODIGO ASC"));
            // UNION ALL keeps every row from both parts, including identical ones.
            var query = query1.UnionAll(query2);
            var sqlResult = compiler.Compile(query);
            var rs = (await EN.DB.connection.QueryAsync<Liquidacion>(sqlResult.Sql, sqlResult.NamedBindings)).ToList();

            return rs;
        }

        public async Task<List<Liquidacion>> ObtenerTicketsLiquidacion(int nroliq)
        {
            try
            {
                var query = T._("SELECT odetliquips.*, odetliquips.lp_codigo AS codigo_sap FROM odetliquips WHERE odetliquips.LP_ESINFO = 1 AND odetliquips.LP_NROLIQ = @nroliq") +
                    T._(" UNION ALL SELECT odetLiquips.*, odetnclips.NC_CODCONCEPTOTARJETA AS codigo_sap, odetliquips.LP_NROREM ") +
                    T._(", 2 AS TIPOREM, ODETNCLIPS.NC_CANTCONC as lp_cant, odetliquips.LP_PREUNI, odetliquips.LP_COMISION, odetliquips.LP_BONIFIC ") +
                    T._("FROM odetnclips JOIN ODETLIQUIPS ON ODETLIQUIPS.LP_NROLIQ = ODETNCLIPS.NC_NROLIQ WHERE ODETNCLIPS.NC_NROLIQ = @nroliq")
                    + T._(" ORDER BY TIPOREM, LP_NROREM, NC_CODCONCEPTOTARJETA  ASC");

                return (await EN.DB.connection.QueryAsync<Liquidacion>(query, new { nroliq })).ToList();
            }
            catch (Exception e)
            {
                FuncionesComunes.WriteLog(e, "BEIntegracionesFriar.ObtenerTicketsLiquidaciones");
                return null;
            }
        }

        /// <summary>
        /// Non-informative settlement lines (LP_ESINFO 0) joined to OTIPOPERCEP by code, giving the
        /// SAP codes aggregated with Firebird LIST, the TIPO and the summed LP_TOTAL.
        /// EnviarLiquidacionASAP splits these amounts by TIPO and by CODIGO_SAP.
        /// </summary>
        public async Task<List<PercepcionLiquidacion>> ObtenerPercepcionesLiquidaciones(int nroliq)
        {
            var compiler = new FirebirdCompiler();
            var query = new SqlKata.Query(T._("OGOLIQUIPS"))
                .Join(T._("ODETLIQUIPS"), T._("ODETLIQUIPS.LP_NROLIQ"), T._("OGOLIQUIPS.LP_NROLIQ"))
                .Join(T._("OTIPOPERCEP"), T._("OTIPOPERCEP.ID"), T._("ODETLIQUIPS.LP_CODIGO"))
                .WhereRaw(T._("ODETLIQUIPS.LP_ESINFO = 0"))
                .Where(T._("OGOLIQUIPS.LP_NROLIQ"), nroliq)
                .SelectRaw(T._("LIST(OTIPOPERCEP.LP_CODEADI) AS CODIGO_SAP, OTIPOPERCEP.TIPO, SUM(ODETLIQUIPS.LP_TOTAL) AS MONTO_PERCEPCION"));
            var sqlResult = compiler.Compile(query);
            var rs = (await EN.DB.connection.QueryAsync<PercepcionLiquidacion>(sqlResult.Sql, sqlResult.NamedBindings)).ToList();

            return rs;
        }

        /// <summary>
        /// Retention amount from the first OGOLIQUI row of the settlement, rounded to 2 decimals.
        /// With no row, Dapper gives the decimal default 0.
        /// </summary>
        public async Task<decimal> ObtenerRetencionLiquidacion(int nroliq)
        {
            var compiler = new FirebirdCompiler();
            var query1 = new SqlKata.Query(T._("OGOLIQUI"))
                .Select(T._("CALCULO_RETIB"))
                .Where(T._("NLIQ"), nroliq)
                .Limit(1);
            var sqlResult = compiler.Compile(query1);
            var ret = await EN.DB.connection.ExecuteScalarAsync<decimal>(sqlResult.Sql, sqlResult.NamedBindings);

            return Math.Round(ret, 2);
        }

        /// <summary>
        /// Sends settlement asi to SAP: first the settlement as one sales order, then its tickets
        /// as a bulk payload. Before sending, it checks that lines and tickets exist, that the
        /// receipt code resolves, and that the line total matches the stored subtotal.
        /// </summary>
        public async Task<string> SetLiquidacionAsync(int asi)
        {
            string result = T._("");
            string strRespuesta = "";
            try
            {
                if (!HayAsociado)
                {
                    var aux = await GetAsociadoAsync();
                    result = aux;
                    SyncOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + result, 0, 0);
                }
                if (!HayAsociado)
                {
                    MyLogger.logger.Error(T._("Error: ") + result, NroSucursal);
                    return T._("No se encontró el asociado : ") + NroSucursal.ToString();
                }

                // Loads four datasets in sequence; only the settlement lines and the tickets are
                // required to be non-empty.
                List<Liquidacion> Liquidaciones = await ObtenerLiquidaciones(asi);
                List<PercepcionLiquidacion> PercepcionesLiquidaciones = await ObtenerPercepcionesLiquidaciones(asi);
                var TicketsLiq = await ObtenerTicketsLiquidacion(asi);
                var MontoRetencion = await ObtenerRetencionLiquidacion(asi);

                if (Liquidaciones == null || !Liquidaciones.Any())
                {
                    result = result + T._("No se encontraron liquidaciones");
                    MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} ") + result, Asociado.Codigo, NroSucursal);
                    return result;
                }

                if(TicketsLiq == null || !TicketsLiq.Any())
                {
                    result = result + T._("No se encontraron Tickets de liquidaciones");
                    MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} ") + result, Asociado.Codigo, NroSucursal);
                    return result;
                }

                ComproHelper = new BE_Comprobantes.BEComproCon(EN);
                // The receipt code is the first three characters of the first line's NroCpte. If
                // Codigo is empty after assignment, the code did not resolve, and the run stops
                // with the number shown.
                ComproHelper.Codigo = Liquidaciones[0].NroCpte.Left(3);
                if (ComproHelper.Codigo == T._(""))
                {
                    result += T._("Error al obtener el código ") + Liquidaciones[0].NroCpte;
                    MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} ") + result, Asociado.Codigo, NroSucursal);
                    return result;
                }

                // Checks the line total against the stored subtotal. The sum of quantity × price
                // is rounded to 2 and negated for SIGNO_ "-". Example: subtotal 1000.00 and items
                // 995.50 differ by 4.50 and pass; items 1015 differ by 15 and stop the run.
                decimal suma = Math.Round(Liquidaciones.Sum(l => l.Cantidad * l.Precio), 2);
                if (ComproHelper.Com.SIGNO_ == T._("-"))
                    suma *= -1;
                decimal diferencia = Math.Abs(Math.Round(Liquidaciones[0].lp_subtotal, 2) - suma);
                if (diferencia > 10)
                {
                    result += T._("Error: La diferencia entre el subtotal y la suma de los items es ") + diferencia.ToString() + T._(" mayor a 10");
                    MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} ") + result, Asociado.Codigo, NroSucursal);
                    return result;
                }

                // Elapsed time is logged as minutes:seconds from the Minutes and Seconds
                // components.
                DateTime TInicio = FuncionesComunes.Now();
                string res = result;
                string sapRes = await EnviarLiquidacionASAP(Liquidaciones, MontoRetencion, PercepcionesLiquidaciones);
                result = res + sapRes;
                TimeSpan tiempoEscaneo = FuncionesComunes.Now() - TInicio;
                MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} Cpte {Cpte} Tiempo {Tiempo} Sap Liquidacion ") + result, Asociado.Codigo, NroSucursal, Liquidaciones[0].NroCpte, tiempoEscaneo.Minutes.ToString() + T._(":") + tiempoEscaneo.Seconds.ToString());

                TInicio = FuncionesComunes.Now();
                string res2 = result;
                // Tickets are sent after the settlement whatever text the settlement post
                // returned; both texts end up concatenated in the result.
                string sapRes2 = await EnviarTicketsLiquidacionASAP(TicketsLiq, PercepcionesLiquidaciones);
                result = res2 + sapRes2;
                tiempoEscaneo = FuncionesComunes.Now() - TInicio;
                MyLogger.logger.Information(T._("Asociado {Asociado} Sucursal {Sucursal} Cpte {Cpte} Tiempo {Tiempo} Pedidos Sap Tickets Liquidacion -tickets:") + TicketsLiq.Count().ToString() + T._(" ") + result, Asociado.Codigo, NroSucursal, Liquidaciones[0].NroCpte, tiempoEscaneo.Minutes.ToString() + T._(":") + tiempoEscaneo.Seconds.ToString());
            }
            catch (Exception e)
            {
                result = result + T._("Error ") + e.Message + T._(". Cadena recibida: ") + (strRespuesta.Length > 1000 ? strRespuesta.Substring(0, 1000) : strRespuesta);
                MyLogger.logger.Error(e, T._("Asociado {Asociado} Sucursal {Sucursal} ") + result, Asociado.Codigo, NroSucursal);
            }
            return result;
        }

        /// <summary>
        /// Builds the settlement sales order. The header and signed TOTALES come from the first
        /// line. Each line becomes an item with price, commission and optional bonus conditions,
        /// and the retention and perceptions are added as conditions. ComproHelper must already be
        /// set, since the sign comes from its SIGNO_.
        /// </summary>
        private async Task<string> EnviarLiquidacionASAP(List<Liquidacion> Liquidaciones, decimal MontoRetencion, List<PercepcionLiquidacion> PercepcionesLiquidaciones)
        {
            string result = T._("");
            string strRespuesta = T._("");
            try
            {
                string indicadorImpuesto = T._("V0");
                // VAT indicator from the first line's rate: 0 gives V0, 21 gives V1, 27 gives V2,
                // any other value gives VB.
                switch (Liquidaciones[0].lp_alicuota)
                {
                    case 0:
                        indicadorImpuesto = T._("V0");
                        break;
                    case 21:
                        indicadorImpuesto = T._("V1");
                        break;
                    case 27:
                        indicadorImpuesto = T._("V2");
                        break;
                    default:
                        indicadorImpuesto = T._("VB");
                        break;
                }

                // percepciones en cero por defecto
                decimal montoPercM = 0.0m;
                // TIPO 3 amounts go to PERC_MUNI and TIPO 2 to PERC_DRG, each summed and rounded
                // to 2. Other TIPO values only appear in the per-code conditions below.
                decimal montoPercG = 0.0m;
                if (PercepcionesLiquidaciones != null && PercepcionesLiquidaciones.Count() > 0)
                {
                    montoPercM = Math.Round(PercepcionesLiquidaciones.Where(p => p.TIPO == 3).Sum(p => p.MONTO_PERCEPCION), 2);
                    montoPercG = Math.Round(PercepcionesLiquidaciones.Where(p => p.TIPO == 2).Sum(p => p.MONTO_PERCEPCION), 2);
                }

                // The sign only applies to TOTALES; item prices and conditions are sent as stored.
                decimal signo = 1;
                if (ComproHelper.Com.SIGNO_ == T._("-"))
                    signo = -1;

                var objPedidoSAP = new ZBAPISalesOrderCreateFromData
                {
                    ORDER_HEADER_IN = new()
                    {
                        DOC_TYPE = (Liquidaciones[0].EsNLP == 1) ? T._("YA04") : T._("YA02"),
                        SALES_ORG = T._("3000"),
                        DISTR_CHAN = T._("11"),
                        DIVISION = Liquidaciones[0].Negocio.ToString(T._("00")),
                        PURCH_DATE = Liquidaciones[0].FechaLiq,
                        PURCH_NO_C = Liquidaciones[0].NroCpte,
                    },
                    ORDER_HEADER_INX = new()
                    {
                        UPDATEFLAG = T._("E"),
                        DOC_TYPE = T._("X"),
                        SALES_ORG = T._("X"),
                        DISTR_CHAN = T._("X"),
                        DIVISION = T._("X"),
                        PURCH_DATE = T._("X"),
                        PURCH_NO_C = T._("X")
                    },
                    TOTALES = new()
                    {
                        COMISION = signo * Math.Round(Liquidaciones[0].lp_imp_comision, 2),
                        RET_IIBB = signo * MontoRetencion,
                        IND_IVA = indicadorImpuesto,
                        VALOR_IVA = signo * Math.Round(Liquidaciones[0].lp_iva, 2),
                        PERC_MUNI = signo * montoPercM,
                        PERC_DRG = signo * montoPercG,
                        TOTAL = signo * Math.Round(Liquidaciones[0].lp_total, 2),
                    },
                    ORDER_PARTNERS = new()
                    {
                        item = new List<PartnerItem>()
                        {
                            new()
                            {
                                PARTN_ROLE = T._("AG"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000")
                            },
                            new()
                            {
                                PARTN_ROLE = T._("RE"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000")
                            },
                            new()
                            {
                                PARTN_ROLE = T._("RG"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000")
                            },
                            new()
                            {
                                PARTN_ROLE = T._("WE"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000"),
                                ADDRESS = NroSucursal.ToString()
                            }
                        }
                    },
                    ORDER_TEXT = new()
                    {
                        item = new List<OrderTextItem>()
                        {
                            new()
                            {
                                // Header texts: receipt number, observations, CAE, CAE due date
                                // and period bounds. Dates use ToShortDateString, so their format
                                // follows the current culture.
                                TEXT_ID = T._("0001"),
                                TEXT_LINE = Liquidaciones[0].NroCpte
                            },
                            new()
                            {
                                TEXT_ID = T._("0002"),
                                TEXT_LINE = Liquidaciones[0].Obsolmedornes
                            },
                            new()
                            {
                                TEXT_ID = T._("ZA01"),
                                TEXT_LINE = Liquidaciones[0].Cae
                            },
                            new()
                            {
                                TEXT_ID = T._("ZA02"),
                                TEXT_LINE = Liquidaciones[0].VencCae.ToShortDateString()
                            },
                            new()
                            {
                                TEXT_ID = T._("ZA03"),
                                TEXT_LINE = Liquidaciones[0].FecDesde.ToShortDateString()
                            },
                            new()
                            {
                                TEXT_ID = T._("ZA04"),
                                TEXT_LINE = Liquidaciones[0].FecHasta.ToShortDateString()
                            }
                        }
                    }
                };

                var itemsList = new List<Item>();
                var itemsXList = new List<ItemX>();
                var scheduleList = new List<ScheduleItem>();
                var scheduleXList = new List<ScheduleItemX>();
                var conditionsList = new List<SalesConditionsInItem>();
                var conditionsXList = new List<SalesConditionsInXItem>();

                // The retention goes in as a header-level condition (item "0000000000"), added
                // even when it is 0.
                conditionsList.Add(new SalesConditionsInItem
                {
                    ITM_NUMBER = T._("0000000000"),
                    COND_ST_NO = 0,
                    COND_COUNT = 0,
                    COND_TYPE = T._("ZIGV"),
                    COND_VALUE = MontoRetencion,
                    CURRENCY = T._("ARS"),
                    COND_UNIT = "",
                    CD_UNT_ISO = "",
                    COND_P_UNT = 1
                });

                conditionsXList.Add(new SalesConditionsInXItem
                {
                    UPDATEFLAG = T._("E"),
                    ITM_NUMBER = T._("0000000000"),
                    COND_TYPE = T._("ZIGV"),
                    COND_VALUE = MontoRetencion,
                    CURRENCY = T._("ARS"),
                    COND_UNIT = T._(""),
                    COND_P_UNT = 1
                });

                short i = 10;
                foreach (Liquidacion liquidacion in Liquidaciones)
                {
                    itemsList.Add(new Item
                    {
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        MATERIAL = liquidacion.Producto,
                        PLANT = T._("F06"),
                        TARGET_QTY = Math.Round(liquidacion.Cantidad, 3),
                        TARGET_QU = liquidacion.Medida.ToLower().Contains(T._("k")) ? T._("KG") : T._("UN"),
                        ITEM_CATEG = Liquidaciones[0].EsNLP == 1 ? T._("ZETN") : T._("CPMN"),
                        REMITOS = liquidacion.NroRem.Replace("**", "")
                    });

                    itemsXList.Add(new ItemX
                    {
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        UPDATEFLAG = T._("E"),
                        MATERIAL = T._("X"),
                        PLANT = T._("X"),
                        TARGET_QTY = T._("X"),
                        TARGET_QU = T._("X"),
                        ITEM_CATEG = T._("X")
                    });

                    scheduleList.Add(new ScheduleItem
                    {
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        SCHED_LINE = (i / 10).ToString(T._("0000")),
                        REQ_DATE = Liquidaciones[0].FechaLiq,
                        REQ_QTY = Math.Round(liquidacion.Cantidad, 3)
                    });

                    scheduleXList.Add(new ScheduleItemX
                    {
                        UPDATEFLAG = T._("E"),
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        SCHED_LINE = (i / 10).ToString(T._("0000")),
                        REQ_DATE = T._("X"),
                        REQ_QTY = T._("X")
                    });

                    // Per item: price (ZEGP) and commission (ZAGC) rounded to 3 decimals, plus a
                    // ZBON condition only when the bonus is non-zero.
                    conditionsList.Add(new SalesConditionsInItem
                    {
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        COND_ST_NO = 0,
                        COND_COUNT = 0,
                        COND_TYPE = T._("ZEGP"),
                        COND_VALUE = Math.Round(liquidacion.Precio, 3),
                        CURRENCY = T._("ARS"),
                        COND_UNIT = "",
                        CD_UNT_ISO = "",
                        COND_P_UNT = 1
                    });

                    conditionsXList.Add(new SalesConditionsInXItem
                    {
                        UPDATEFLAG = T._("E"),
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        COND_TYPE = T._("ZEGP"),
                        COND_VALUE = Math.Round(liquidacion.Precio, 3),
                        CURRENCY = T._("ARS"),
                        COND_UNIT = "",
                        COND_P_UNT = 1
                    });

                    conditionsList.Add(new SalesConditionsInItem
                    {
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        COND_ST_NO = 0,
                        COND_COUNT = 0,
                        COND_TYPE = T._("ZAGC"),
                        COND_VALUE = Math.Round(liquidacion.Comision, 3),
                        CURRENCY = T._("ARS"),
                        COND_UNIT = "",
                        CD_UNT_ISO = "",
                        COND_P_UNT = 1
                    });

                    conditionsXList.Add(new SalesConditionsInXItem
                    {
                        UPDATEFLAG = T._("E"),
                        ITM_NUMBER = i.ToString(T._("0000000000")),
                        COND_TYPE = T._("ZAGC"),
                        COND_VALUE = Math.Round(liquidacion.Comision, 3),
                        CURRENCY = T._("ARS"),
                        COND_UNIT = "",
                        COND_P_UNT = 1
                    });

                    if (liquidacion.Bonificacion != 0)
                    {
                        conditionsList.Add(new SalesConditionsInItem
                        {
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            COND_ST_NO = 0,
                            COND_COUNT = 0,
                            COND_TYPE = T._("ZBON"),
                            COND_VALUE = Math.Round(liquidacion.Bonificacion, 3),
                            CURRENCY = T._("ARS"),
                            COND_UNIT = "",
                            CD_UNT_ISO = "",
                            COND_P_UNT = 1
                        });

                        conditionsXList.Add(new SalesConditionsInXItem
                        {
                            UPDATEFLAG = T._("E"),
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            COND_TYPE = T._("ZBON"),
                            COND_VALUE = Math.Round(liquidacion.Bonificacion, 3),
                            CURRENCY = T._("ARS"),
                            COND_UNIT = "",
                            COND_P_UNT = 1
                        });
                    }

                    i = (short)(i + 10);
                }

                // cargar percepciones
                if (PercepcionesLiquidaciones != null && PercepcionesLiquidaciones.Count > 0)
                {
                    // The loop leaves i one step past the last item, so stepping back attaches the
                    // perceptions to the last item. Example: three items leave i at 40, and the
                    // conditions go on item 30.
                    i = (short)(i - 10);
                    // One condition per SAP code, with the code as condition type and the summed
                    // amount rounded to 2.
                    foreach (var Grupo in PercepcionesLiquidaciones.GroupBy(p => p.CODIGO_SAP))
                    {
                        decimal monto = Math.Round(Grupo.Sum(g => g.MONTO_PERCEPCION), 2);
                        conditionsList.Add(new SalesConditionsInItem
                        {
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            COND_ST_NO = 0,
                            COND_COUNT = 0,
                            COND_TYPE = Grupo.Key,
                            COND_VALUE = monto,
                            CURRENCY = T._("ARS"),
                            COND_UNIT = T._(""),
                            CD_UNT_ISO = T._(""),
                            COND_P_UNT = 1
                        });

                        conditionsXList.Add(new SalesConditionsInXItem
                        {
                            UPDATEFLAG = T._("E"),
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            COND_TYPE = Grupo.Key,
                            COND_VALUE = monto,
                            CURRENCY = T._("ARS"),
                            COND_UNIT = T._(""),
                            COND_P_UNT = 1
                        });
                    }
                }

                objPedidoSAP.ORDER_ITEMS_IN = new() { item = itemsList };
                objPedidoSAP.ORDER_ITEMS_INX = new() { item = itemsXList };
                objPedidoSAP.ORDER_SCHEDULES_IN = new() { item = scheduleList };
                objPedidoSAP.ORDER_SCHEDULES_INX = new() { item = scheduleXList };
                objPedidoSAP.ORDER_CONDITIONS_IN = new() { item = conditionsList };
                objPedidoSAP.ORDER_CONDITIONS_INX = new() { item = conditionsXList };

                var payload = new { BAPI_SALESORDER_CREATEFROMDAT2 = objPedidoSAP };
                var Json = JsonConvert.SerializeObject(payload);
                File.WriteAllText(FuncionesComunes.LOCAL_PATH + T._("/json_Liquidaciones_") + Liquidaciones[0].Negocio.ToString(T._("00")) + T._(".json"), Json);

                using var cli = new HttpClient();
                string user = UserSAP();
                string pwd = PasswdSAP();
                // Thirty-minute timeout instead of HttpClient's default, since the same limit is
                // used for the bulk ticket post.
                cli.Timeout = TimeSpan.FromMinutes(30);
                var byteArray = Encoding.ASCII.GetBytes(user + T._(":") + pwd);
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(T._("Basic"), Convert.ToBase64String(byteArray));

                var content = new StringContent(Json, Encoding.UTF8, T._("application/json"));
                var response = await cli.PostAsync(UrlSAPPedidos(), content);
                strRespuesta = await response.Content.ReadAsStringAsync();
                File.WriteAllText(FuncionesComunes.LOCAL_PATH + T._("/rtaSAP_Liquidaciones_") + Liquidaciones[0].Negocio.ToString(T._("00")) + T._(".json"), strRespuesta);

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        JObject obj = JObject.Parse(strRespuesta);
                        JToken mens = obj[T._("BAPI_SALESORDER_CREATEFROMDAT2")][T._("ET_RETURN")];
                        if (mens.Type == JTokenType.Array)
                        {
                            HashSet<string> mensajesUnicos = new HashSet<string>();
                            foreach (JToken item in (JArray)mens)
                            {
                                string aux = (string)item[T._("MESSAGE")];
                                if (aux.Contains(T._("atributo")))
                                    aux = T._("Atributo no encontrado, verificar si cargo los negocios en SAP ");
                                mensajesUnicos.Add(aux);
                            }
                            foreach (var men in mensajesUnicos)
                                result = result + men + T._("|");
                        }
                        else if (mens.Type == JTokenType.Object)
                        {
                            result = (string)mens[T._("MESSAGE")];
                        }
                    }
                    catch (Exception)
                    {
                        result = T._("Error en SAP ") + strRespuesta;
                    }

                }
                else
                    result = result + T._("Error en SAP ") + strRespuesta;

            }
            catch (Exception e)
            {
                return T._("Error en SAP ") + e.Message;
            }
            // Returns only SAP's messages, with no trailing "-" separator.
            return result;
        }

        /// <summary>
        /// Builds one bulk payload with all tickets, grouped by NroCom. Each group becomes a header
        /// with its own partners, and every row carries NRO_PED_EXT = NroCom to tie it to its
        /// header. It posts to the ticket endpoint under the same BAPI key name as the other
        /// payloads.
        /// </summary>
        private async Task<string> EnviarTicketsLiquidacionASAP(List<Liquidacion> TicketsLiq, List<PercepcionLiquidacion> PercepcionesLiquidaciones)
        {
            string result = T._("");
            string strRespuesta = "";
            try
            {
                // The lists created here are replaced by the accumulated lists before
                // serialization.
                var objPedidoSAP = new ZBAPI_LIQ_MASIVA
                {
                    ORDER_HEADER = new ORDER_HEADER { item = new List<ItemOrderHeader>() },
                    ORDER_PARTNERS = new ORDER_PARTNERS { item = new List<ItemOrderPartners>() },
                    ORDER_CONDITIONS_IN = new ORDER_CONDITIONS_IN { item = new List<OrdersConditionsInItem>() },
                    ORDER_CONDITIONS_INX = new ORDER_CONDITIONS_INX { item = new List<OrdersConditionsInXItem>() }
                };

                var ORDER_HEADERItemList = new List < ItemOrderHeader >();
                var ORDER_PARTNERSitem = new List<ItemOrderPartners>();
                var ORDER_ITEMS_INitem = new List<ItemOrderItemsIn>();
                var OrdersSchedulesItemsIn = new List<ItemOrderSchedulesIn>();
                var OrdersSchedulesItemsInX = new List<ItemOrderSchedulesInx>();
                var ORDER_CONDITIONS_INitem = new List<OrdersConditionsInItem>();
                var ORDER_CONDITIONS_INXitem = new List<OrdersConditionsInXItem>();

                // GroupBy keeps groups in the order in which each NroCom first appears in the
                // query result.
                foreach ( var GrupoComprobante in TicketsLiq.GroupBy(s => s.NroCom).ToList())
                {
                    ORDER_HEADERItemList.Add(new ItemOrderHeader()
                    {
                        NRO_PED_EXT = GrupoComprobante.Key,
                        DOC_TYPE = T._("YA03"),
                        SALES_ORG = T._("3000"),
                        DISTR_CHAN = T._("11"),
                        DIVISION = TicketsLiq[0].Negocio.ToString(T._("00")),
                        PURCH_DATE = TicketsLiq[0].FecHasta,
                        PURCH_NO_C = TicketsLiq[0].NroCpte
                    });

                    ORDER_PARTNERSitem.Add(new ItemOrderPartners(){
                                NRO_PED_EXT = GrupoComprobante.Key,
                                PARTN_ROLE = T._("AG"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000")
                            });
                    ORDER_PARTNERSitem.Add(new ItemOrderPartners(){
                                NRO_PED_EXT = GrupoComprobante.Key,
                                PARTN_ROLE = T._("RE"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000")
                            });
                    ORDER_PARTNERSitem.Add(new ItemOrderPartners(){
                                NRO_PED_EXT = GrupoComprobante.Key,
                                PARTN_ROLE = T._("RG"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000")
                            });
                    ORDER_PARTNERSitem.Add(new ItemOrderPartners(){
                                NRO_PED_EXT = GrupoComprobante.Key,
                                PARTN_ROLE = T._("WE"),
                                PARTN_NUMB = NroAsociado.ToString(),
                                ITM_NUMBER = T._("0000000000"),
                                ADDRESS = NroSucursal.ToString()
                            });

                    // Item numbering restarts at 10 in each group, since items are told apart by
                    // NRO_PED_EXT plus ITM_NUMBER.
                    short i = 10;
                    foreach (Liquidacion liquidacion in GrupoComprobante)
                    {
                        ORDER_ITEMS_INitem.Add(new ItemOrderItemsIn()
                        {
                            NRO_PED_EXT = liquidacion.NroCom,
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            MATERIAL = liquidacion.Producto,
                            PLANT = T._("F06"),
                            TARGET_QTY = Math.Round(liquidacion.Cantidad, 3),
                            TARGET_QU = liquidacion.Medida.ToLower().Contains(T._("k")) ? T._("KG") : T._("UN"),
                            ITEM_CATEG = T._("CPMN"),
                            REMITOS = liquidacion.NroRem
                        });

                        // Unlike the settlement order, ticket prices, commissions and bonuses are
                        // sent unrounded.
                        ORDER_CONDITIONS_INitem.Add(new OrdersConditionsInItem
                        {
                            NRO_PED_EXT = liquidacion.NroCom,
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            COND_ST_NO = 0,
                            COND_COUNT = 0,
                            COND_TYPE = T._("ZEGP"),
                            COND_VALUE = liquidacion.Precio,
                            CURRENCY = T._("ARS"),
                            COND_UNIT = "",
                            CD_UNT_ISO = "",
                            COND_P_UNT = 1
                        });

                        ORDER_CONDITIONS_INXitem.Add(new OrdersConditionsInXItem
                        {
                            NRO_PED_EXT = liquidacion.NroCom,
                            UPDATEFLAG = T._("E"),
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            COND_TYPE = T._("ZEGP"),
                            COND_VALUE = liquidacion.Precio,
                            CURRENCY = T._("ARS"),
                            COND_UNIT = T._(""),
                            COND_P_UNT = 1
                        });

                        ORDER_CONDITIONS_INitem.Add(new OrdersConditionsInItem
                        {
                            NRO_PED_EXT = liquidacion.NroCom,
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            COND_ST_NO = 0,
                            COND_COUNT = 0,
                            COND_TYPE = T._("ZAGC"),
                            COND_VALUE = liquidacion.Comision,
                            CURRENCY = T._("ARS"),
                            COND_UNIT = "",
                            CD_UNT_ISO = "",
                            COND_P_UNT = 1
                        });

                        ORDER_CONDITIONS_INXitem.Add(new OrdersConditionsInXItem
                        {
                            NRO_PED_EXT = liquidacion.NroCom,
                            UPDATEFLAG = T._("E"),
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            COND_TYPE = T._("ZAGC"),
                            COND_VALUE = liquidacion.Comision,
                            CURRENCY = T._("ARS"),
                            COND_UNIT = T._(""),
                            COND_P_UNT = 1
                        });

                        if (liquidacion.Bonificacion != 0)
                        {
                            ORDER_CONDITIONS_INitem.Add(new OrdersConditionsInItem
                            {
                                NRO_PED_EXT = liquidacion.NroCom,
                                ITM_NUMBER = i.ToString(T._("0000000000")),
                                COND_ST_NO = 0,
                                COND_COUNT = 0,
                                COND_TYPE = T._("ZBON"),
                                COND_VALUE = liquidacion.Bonificacion,
                                CURRENCY = T._("ARS"),
                                COND_UNIT = "",
                                CD_UNT_ISO = "",
                                COND_P_UNT = 1
                            });

                            ORDER_CONDITIONS_INXitem.Add(new OrdersConditionsInXItem
                            {
                                NRO_PED_EXT = liquidacion.NroCom,
                                UPDATEFLAG = T._("E"),
                                ITM_NUMBER = i.ToString(T._("0000000000")),
                                COND_TYPE = T._("ZBON"),
                                COND_VALUE = liquidacion.Bonificacion,
                                CURRENCY = T._("ARS"),
                                COND_UNIT = T._(""),
                                COND_P_UNT = 1
                            });
                        }

                        //Agrego Cronograma
                        OrdersSchedulesItemsIn.Add(new ItemOrderSchedulesIn
                        {
                            NRO_PED_EXT = liquidacion.NroCom,
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            SCHED_LINE = (i / 10).ToString(T._("0000")),
                            REQ_DATE = liquidacion.FecTicket,
                            REQ_QTY = Math.Round(liquidacion.Cantidad, 3)
                        });
                        OrdersSchedulesItemsInX.Add(new ItemOrderSchedulesInx
                        {
                            NRO_PED_EXT = liquidacion.NroCom,
                            ITM_NUMBER = i.ToString(T._("0000000000")),
                            UPDATEFLAG = T._("E"),
                            SCHED_LINE = (i / 10).ToString(T._("0000")),
                            REQ_DATE = T._("X"),
                            REQ_QTY = T._("X")
                        });

                        i = (short)(i + 10);
                    }
                }
                // Replaces the placeholder lists with the ones built in the loop.
                objPedidoSAP.ORDER_HEADER.item = ORDER_HEADERItemList;
                objPedidoSAP.ORDER_PARTNERS.item = ORDER_PARTNERSitem;
                objPedidoSAP.ORDER_ITEMS_IN = new() { item = ORDER_ITEMS_INitem };
                objPedidoSAP.ORDER_SCHEDULES_IN = new() { item = OrdersSchedulesItemsIn };
                objPedidoSAP.ORDER_SCHEDULES_INX = new() { item = OrdersSchedulesItemsInX };
                objPedidoSAP.ORDER_CONDITIONS_IN = new() { item = ORDER_CONDITIONS_INitem };
                objPedidoSAP.ORDER_CONDITIONS_INX = new() { item = ORDER_CONDITIONS_INXitem };

                var payload = new { BAPI_SALESORDER_CREATEFROMDAT2 = objPedidoSAP };
                var Json = JsonConvert.SerializeObject(payload);
                File.WriteAllText(FuncionesComunes.LOCAL_PATH + T._("/json_LiquidacionesTickets_") + TicketsLiq[0].Negocio.ToString(T._("00")) + T._(".json"), Json);

                using var cli = new HttpClient();
                string user = UserSAP();
                string pwd = PasswdSAP();
                cli.Timeout = TimeSpan.FromMinutes(30);
                var byteArray = Encoding.ASCII.GetBytes(user + T._(":") + pwd);
                cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(T._("Basic"), Convert.ToBase64String(byteArray));

                var content = new StringContent(Json, Encoding.UTF8, T._("application/json"));
                var response = await cli.PostAsync(UrlSAPTiketsLiq(), content);
                strRespuesta = await response.Content.ReadAsStringAsync();
                File.WriteAllText(FuncionesComunes.LOCAL_PATH + T._("/rtaSAP_LiquidacionesTickets_") + TicketsLiq[0].Negocio.ToString(T._("00")) + T._(".json"), strRespuesta);

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        JObject obj = JObject.Parse(strRespuesta);
                        JToken mens = obj[T._("BAPI_SALESORDER_CREATEFROMDAT2")][T._("ET_RETURN")];
                        if (mens.Type == JTokenType.Array)
                        {
                            HashSet<string> mensajesUnicos = new HashSet<string>();
                            foreach (JToken item in (JArray)mens)
                            {
                                string aux = (string)item[T._("MESSAGE")];
                                // Here the replacement needs both "CONDI" and "atributo" in the
                                // message; any other message is kept verbatim.
                                if (aux.Contains(T._("CONDI")) && aux.Contains(T._("atributo")))
                                    aux = T._("Atributo no encontrado, verificar si cargo los negocios en SAP ");
                                mensajesUnicos.Add(aux);
                            }
                            foreach (var men in mensajesUnicos)
                                result = result + men + T._("|");
                        }
                        else if (mens.Type == JTokenType.Object)
                        {
                            result = (string)mens[T._("MESSAGE")];
                        }
                    }
                    catch (Exception)
                    {
                        result = T._("Error en SAP ") + strRespuesta;
                    }

                }
                else
                    result = result + T._("Error en SAP ") + strRespuesta;

            }
            catch (Exception e)
            {
                return T._("Error en SAP ") + e.Message;
            }
            return result;
        }

        /// <summary>
        /// Converts a list into a DataTable with one column per public property. Nullable types are
        /// unwrapped to their base type, so an int? property becomes an Int32 column, and null
        /// values are stored as DBNull. An empty list gives the columns with no rows.
        /// </summary>
        public static DataTable ConvertToDataTable<T>(List<T> list)
        {
            DataTable table = new DataTable();

            PropertyInfo[] properties = typeof(T).GetProperties();
            foreach (var prop in properties)
            {
                table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
            }

            foreach (var item in list)
            {
                DataRow row = table.NewRow();
                foreach (var prop in properties)
                {
                    row[prop.Name] = prop.GetValue(item) ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }

            return table;
        }

    }
}
