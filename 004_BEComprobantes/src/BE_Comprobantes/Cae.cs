/*
 * Obtains electronic authorizations and related data from the tax authority's web services, and
 * assigns pre-obtained CAEA codes to vouchers. The request entry points (SolicitarCAE,
 * SolicitarUltNro, ValidarInscripcionPersona) follow the same sequence: CargoPFX decodes the
 * stored certificate, a per-point-of-sale parameter record chooses the service, debug flag and URL
 * overrides, PidoTokenYSing obtains a token and sign, and then a service-specific call is made.
 * EN.PH is shared: each Setear reloads it with another record, so the order of Setear calls
 * decides which fields later reads see. Setting Modo or Servicio reruns CambiaUrl, which
 * overwrites both endpoint URLs. Failures are reported through the HayError event and surface as
 * false, -1 or null.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using BE_Comprobantes;
using SylaVel;
using BE_Ws_Afip;
using BE_Ws_Afip.WSAFIPFE;
using Comunes;
using WSFEv1;
namespace BE_Comprobantes;

public partial class Cae: ICAE
{
    #region privadas


    /// <summary>
    /// Field initializers bypass the Servicio and Modo setters, so CambiaUrl does not run at
    /// construction and both URLs stay empty until one of those properties is assigned.
    /// </summary>
    private ServiciosCAE _service = ServiciosCAE.wsfe;
    private string _urlAuth = "";
    private string _urlServ = "";
    /// <summary>
    /// Outside Produccion, CUIT returns a fixed value instead of the company's or OtroCUIT.
    /// </summary>
    private ModosCAE _modo = ModosCAE.Testing;
    /// <summary>
    /// Filled by PidoTokenYSing. After a failed authentication the token holds character 2 followed
    /// by "-1", and the sign holds the exception message.
    /// </summary>
    private string _strTokenAut = "";
    private string _strSignAut = "";
    /// <summary>
    /// When not empty, this CUIT replaces the company CUIT in production and selects its own
    /// certificate key through ClavePFX.
    /// </summary>
    private string _otroCuit = "";
    private bool _conDebug;

    private BEComproCon _cCon;
    private BEComproNoCon _cNoc;
    /// <summary>
    /// Replaced on every PidoTokenYSing call. ConectoConsultas reads its generation and expiration
    /// times after a successful call.
    /// </summary>
    private LoginTicket _objTicketRespuesta;

    /// <summary>
    /// Taken from NUMER1_ of whichever emitter record SolicitarCAE loaded.
    /// </summary>
    private long _nroRuca;
    /// <summary>
    /// Raw PFX bytes decoded by CargoPFX. PidoTokenYSing reads its Length when debugging, so
    /// CargoPFX has to run first.
    /// </summary>
    private byte[] _pfxCert;
    private string _clave;
    /// <summary>
    /// The last LSP, poultry LSP and remito responses are kept so that LastPDF and LastPNG can
    /// return their attachments after a request.
    /// </summary>
    private WSLSP.LiquidacionDetalleRespuesta _respLsp;
    private WSLSP.LiquidacionAvicolaDetalleRespuesta _respLspAvicola;
    private WSREMCARNE.ConsultarRemitoReturnType _respNro;
    private int MaxRegCAEA = 100;
    private const string CuitSeldetia = "30715541854";
    #endregion
    #region Propiedades
    public SylaVel.Entorno EN;
    /// <summary>
    /// Written by the consult-last-number calls. SolicitarUltNro reads it back for the LSP and
    /// remito services.
    /// </summary>
    public long UltimoNroConsultado;
    public BEComproCon CCon
    {
        get => _cCon;
        set => _cCon = value;
    }
    /// <summary>
    /// The setter reruns CambiaUrl, which throws InvalidOperationException for a service that has
    /// no URL entry in Testing or Produccion mode.
    /// </summary>
    public ServiciosCAE Servicio
    {
        get => _service;
        set {
            _service = value;
            CambiaUrl();
        }
    }
    public string CaracterizacionesAfip { get; private set; } = "";
    public string StrTokenAut
    {
        get => _strTokenAut;
        set => _strTokenAut = value;
    }
    public string StrSignAut
    {
        get => _strSignAut;
        set => _strSignAut = value;
    }
    /// <summary>
    /// Debug output from PidoTokenYSing is appended here, and so is the exception message when
    /// authentication fails.
    /// </summary>
    public string ArchLog = FuncionesComunes.LOCAL_PATH + "WS_CAE.LOG.txt";
    public bool ConDebug
    {
        get => _conDebug;
        set => _conDebug = value;
    }

    public bool EsProveedorMinero { get; private set; }
    /// <summary>
    /// The setter reruns CambiaUrl, so any UrlAuth or UrlService assigned earlier is replaced by
    /// the defaults for the mode and service.
    /// </summary>
    public ModosCAE Modo
    {
        get => _modo;
        set {
            _modo = value;
            CambiaUrl();
        }
    }
    public string UrlAuth
    {
        get => _urlAuth;
        set => _urlAuth = value;
    }
    public string UrlService
    {
        get => _urlServ;
        set => _urlServ = value;
    }
    /// <summary>
    /// The getter turns a null value into "", so the comparisons with "" in CUIT and ClavePFX still
    /// work after null is assigned.
    /// </summary>
    public string OtroCUIT
    {
        get => _otroCuit ??= "";
        set => _otroCuit = value;
    }

    public event ICAE.HayAvisoEventHandler HayAviso;
    public event ICAE.HayErrorEventHandler HayError;
    public const int CaracterizacionProveedorMinero = 209;

    /// <summary>
    /// Loads the certificate record for ClavePFX into EN.PH and checks whether its stored subject
    /// contains a fixed delegated-company CN. This replaces the record EN.PH held before.
    /// </summary>
    public bool EsDelegadoASeldetia
	{
		get
		{
			var x = EN.PH.Setear(ClavePFX);
			var r = x && EN.PH.TEXTO1_.Contains("CN=EMPRESA DELEGADA EJEMPLO");
            return r;
		}
	}

	/// <summary>
	/// Devuelve el CUIT a ser usado para la autentificación en las transacciones del CAE.
	/// Puede devolver el CUIT de la empresa donde se está logeado.
		/// </summary>
	public long CUIT
    {
        // In Produccion, OtroCUIT wins over the company CUIT. Either value is stripped of dashes
        // before conversion, so "30-12345678-9" becomes 30123456789.
        get
        {
            if (Modo == ModosCAE.Produccion)
            {
                if (OtroCUIT!="")
                    return FuncionesComunes.NNInt64(OtroCUIT.Trim().Replace("-", ""));
                return FuncionesComunes.NNInt64(EN.Empresa.CUIT_.Replace("-", ""));
            }
            return 20251416088L;
        }
    }
    /// <summary>
    /// Key of the parameter record that holds the certificate. It is looked up per OtroCUIT when
    /// one is set, and is "PFX2" otherwise.
    /// </summary>
    public string ClavePFX { get { if (OtroCUIT != "") return new SylaVel.Sistema(EN).GetClavePFX(OtroCUIT); return "PFX2"; } }
    /// <summary>
    /// Parses the last two characters of the system's next key and adds one. For example, a
    /// returned "PFX07" yields 7 and then "PFX8". It is "PFX2" when no OtroCUIT is set.
    /// </summary>
    public string ProximaClavePFX { get { if (OtroCUIT == "") return "PFX2"; var x = FuncionesComunes.NNInt32(FuncionesComunes.Right(new SylaVel.Sistema(EN).GetProximaClavePFX(), 2)) + 1; return $"PFX{x}"; } }
    /// <summary>
    /// Returns the PDF of the standard LSP response first, then the poultry one, and null when
    /// neither response carries a PDF.
    /// </summary>
    public byte[] LastPDF
    {
        get
        {
            if (_respLsp != null)
                if (_respLsp.pdf != null)
                    return _respLsp.pdf;


            if (_respLspAvicola != null)
                if (_respLspAvicola.pdf != null)
                    return _respLspAvicola.pdf;

            return null;
        }
    }
    /// <summary>
    /// QR image bytes from the last remito response, or null when there was no response or no QR.
    /// </summary>
    public byte[] LastPNG
    {
        get
        {
            if (_respNro == null || _respNro.qr == null) return null;
            return _respNro.qr;
        }
    }
    #endregion
    #region Inirializaciones
    /// <param name="valEn">Entorno para Base de Datos</param>
    public Cae(ref SylaVel.Entorno valEn)
    {
        EN = valEn;
    }
    public BEComproNoCon CNoC
    {
        get => _cNoc;
        set => _cNoc = value;
    }
    #endregion
    /// <summary>
    /// Reads the file, opens it with argPass only to get the subject and validity dates, and stores
    /// the whole original file as base64 in MEMO1_ of the current company's certificate record. The
    /// record is updated when it exists and inserted otherwise. A missing file returns without any
    /// event.
    /// </summary>
    public void SubePFX(string file, string argPass = "")
    {
        if (!File.Exists(file)) return;
        var bytesOrigen = File.ReadAllBytes(file);
        var certificadoX509 =
            CertificadosX509Lib.ObtieneCertificado(bytesOrigen, argPass);
        var pParam = new PARAMETROS(EN)
        {
            EMPRES_ = EN.Empresa.NUMERO_,
            CODIGO_ = ClavePFX
        };
        // An empty key means the per-CUIT lookup found no record, so a new sequential key is
        // allocated.
        if (pParam.CODIGO_ == "") pParam.CODIGO_ = ProximaClavePFX;
        if (pParam.Validar())
        {
            pParam.TEXTO1_ = certificadoX509.Subject;
            pParam.FECHA1_ = FuncionesComunes.NNDateTime(certificadoX509.GetEffectiveDateString());
            pParam.FECHA2_ = FuncionesComunes.NNDateTime(certificadoX509.GetExpirationDateString());
            pParam.MEMO1_ = Convert.ToBase64String(bytesOrigen);
            // The existing record keeps its description, and only the certificate data and dates
            // are rewritten.
            pParam.Modificar();
        }
        else
        {
            pParam.DESCRI_ = "Certificado y Clave privada Firma Digital";
            pParam.TEXTO1_ = certificadoX509.Subject;
            pParam.FECHA1_ = FuncionesComunes.NNDateTime(certificadoX509.GetEffectiveDateString());
            pParam.FECHA2_ = FuncionesComunes.NNDateTime(certificadoX509.GetExpirationDateString());
            pParam.MEMO1_ = Convert.ToBase64String(bytesOrigen);
            pParam.Agregar();
        }
        // EN.PH is reset after the write, before any later Setear reads the certificate record.
        EN.PH.Reset();
    }
    /// <summary>
    /// Loads the ClavePFX record into EN.PH and decodes MEMO1_ into _pfxCert. It returns false with
    /// an error event when the record is missing or MEMO1_ is empty. Malformed base64 throws, which
    /// the callers' catch blocks handle.
    /// </summary>
    public bool CargoPFX()
    {
        if (!EN.PH.Setear(ClavePFX) || string.IsNullOrEmpty(EN.PH.MEMO1_))
        {
            HayError?.Invoke("No se pudo obtener el certificado de la base de datos", "No existe el certificado con clave: " + _clave);
            return false;
        }
        _pfxCert = Convert.FromBase64String(EN.PH.MEMO1_);
        return true;
    }
    /// <summary>
    /// Authorizes the current voucher. soloXml forces debug logging and is passed to the LSP
    /// senders. Any exception is logged, reported and turned into false.
    /// </summary>
    public bool SolicitarCAE(bool soloXml = false)
    {

        try
        {
            // The point of sale comes from CCon when it is set, otherwise from CNoC. With neither
            // it stays -1, so the emitter key becomes "EMI-1".
            var nroEmisor = -1;
            if (CCon != null)
                nroEmisor = CCon.PtoVta;
            else if (CNoC != null)
                nroEmisor = CNoC.PtoVta;

            // This must run before the emitter lookup, because both use EN.PH. Afterwards EN.PH
            // holds the emitter record, whose fields are read below.
            if (!CargoPFX()) return false;

            // Point of sale 3 gives key "EMI3". Without that record the "PFX2" record is used, and
            // it then supplies the service, flags and URLs.
            _clave = $"EMI{nroEmisor}";
            if (!EN.PH.Setear(_clave))
            {
                _clave = "PFX2";
                if (!EN.PH.Setear(_clave))
                {
                    HayError?.Invoke("Mo se pudo obtener el certificado de la base de datos", $"No existe el certificado con clave: EMI{nroEmisor}");
                    return false;
                }
            }
            _nroRuca = FuncionesComunes.NNInt64(EN.PH.NUMER1_);
            // TEXTO1_ names the service, compared case-insensitively. Empty or unknown text
            // selects wsfe. Assigning Servicio resets both URLs to the defaults for the current
            // mode.
            switch (EN.PH.TEXTO1_.ToLower())
            {
                case "wsfex":
                    Servicio = ServiciosCAE.wsfex;
                    break;
                case "wslsp":
                    Servicio = ServiciosCAE.wslsp;
                    break;
                case "wsmtxca":
                    Servicio = ServiciosCAE.wsmtxca;
                    break;
                case "wsremcarne":
                    Servicio = ServiciosCAE.wsremcarne;
                    break;
                default:
                    Servicio = ServiciosCAE.wsfe;
                    break;
            }
            // Debug is on when the record's BOOLE1_ flag is set, in Testing mode, or when only XML
            // is requested.
            ConDebug = (EN.PH.BOOLE1_ || Modo == ModosCAE.Testing) | soloXml;

            // The overrides are applied only after Servicio has been assigned, because that setter
            // would otherwise replace them. Only values starting with "http" count as URLs.
            if (EN.PH.MEMO1_.StartsWith("http"))
                UrlAuth = EN.PH.MEMO1_;
            if (EN.PH.MEMO2_.StartsWith("http"))
                UrlService = EN.PH.MEMO2_;

            if (!PidoTokenYSing())
            {
                HayError?.Invoke("No se pudo obtener el token", "Error al autenticar: " + StrTokenAut);
                return false;
            }
            switch (Servicio)
            {
                case ServiciosCAE.wsfe:
                    return WSFE_SendCAERequest_V1(false);
                case ServiciosCAE.wsfex:
                    return WSFEX_SendCAERequest_V1(false);
                case ServiciosCAE.wslsp:
                    // An AFIP voucher code of 186 or higher is sent per article. Otherwise a
                    // poultry liquidation uses the poultry request, and anything else uses the
                    // standard LSP request. CCon must be set on this path.
                    if (CCon.GetCodComAFIP() >= 186)
                        return WSLSP_SendCAERequestXArt(soloXml);
                    if (CCon.EsLiquidacionDePOLLO)
                        return WSLSP_SendCAERequestAvicola(soloXml);
                    return WSLSP_SendCAERequest(soloXml);
                case ServiciosCAE.wsremcarne:
                    return WSREMCARNE_GenerarRemito();
                case ServiciosCAE.wsmtxca:
                    break;
                default:
                    HayError?.Invoke("Servicio no implementado",
                        $"No se implementó el servicio {Servicio}. Consulte con el soporte.");
                    break;
            }
            return false;
        }
        catch (Exception ex)
        {
            FuncionesComunes.WriteLog(ex, "SolicitarCAE");
            HayError?.Invoke("Error al solicitar CAE", "Ocurrió un error en el proceso de solicitud de CAE: " + ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Assigns an already stored CAEA to CCon's voucher without calling any web service. It returns
    /// false when CCon is null or any check or save fails.
    /// </summary>
    public bool SolicitarCAEA()
    {
        try
        {
            if (CCon != null)
            {
                //reviso que no exista un CAEA para el periodo/orden y que asiento ya no lo tenga
                var periodo = FuncionesComunes.NNInt32(
                        $"{CCon.Cab.FECHA_.Year}{CCon.Cab.FECHA_.Month.ToString("00")}"
                    );//yyyyMM
                // Days 1 to 15 fall in order 1 and day 16 onward in order 2; for example, day 15
                // gives 1 and day 16 gives 2.
                var orden = (short)(CCon.Cab.FECHA_.Day < 16 ? 1 : 2);
                var caea1 = new CAEA(EN)
                {
                    PERIODO_ = periodo,
                    ORDEN_ = orden
                };
                // Validar fails when no CAEA is stored for that period and order.
                if (!caea1.Validar())
                {
                    HayError?.Invoke("No se pudo obtener el CAEA",
                        $"No existe la autorización para el periodo {periodo} y orden {orden}");
                    return false;
                }
                // Both bounds are inclusive, so vouchers dated exactly on FECDESDE_ or FECHASTA_
                // pass.
                if (CCon.Cab.FECHA_ < caea1.FECDESDE_ || CCon.Cab.FECHA_ > caea1.FECHASTA_)
                {
                    HayError?.Invoke("No se pudo obtener el CAEA",
                        $"La fecha del comprobante no está dentro del rango de fechas para el cual está autorizado ({caea1.FECDESDE_} - {caea1.FECHASTA_})");
                    return false;
                }
                var sSql = "SELECT COUNT(*) FROM CAEA_X_MOVCONTABLES " +
                           "WHERE PERIODO_=@PERIODO_ " +
                           "AND ORDEN_=@ORDEN_";

                // These parameters bind @PERIODO_ and @ORDEN_ in the count query that follows.
                EN.AddParameter("@PERIODO_", periodo);
                EN.AddParameter("@ORDEN_", orden);

                if (EN.GetNumber(sSql) > 0)
                {
                    //no debería devolver mas de uno o falso. Se podría no validar
                    HayError?.Invoke("No se agregó el CAEA",
                        $"Ya existe un CAEA para el periodo {periodo} y orden {orden}");
                }

                var caeaXMov = new CAEA_X_MOVCONTABLES(EN)
                {
                    PERIODO_ = periodo,
                    ORDEN_ = orden,
                    ASIENT_ = CCon.Cab.ASIENT_,
                    ESTADO_ = 0,
                    OBSERV_ = ""
                };
                //Actualizo Ficha
                CCon.Cab.NROCAE_ = caea1.CAEA_;
                // The CAE date is set to the last day of the CAEA's validity, not to the voucher
                // date.
                CCon.Cab.FECCAE_ = caea1.FECHASTA_;
                var sError = "";
                // The voucher header is saved before the link row is added. A failure while
                // linking therefore leaves the header already holding the CAEA.
                if (!CCon.Cab.Modificar("", ref sError))
                {
                    //falló el movimiento
                    HayError?.Invoke("No se agregó el CAEA", "Falló al guardar el CAEA: " + sError);
                    return false;
                }
                //vínculo
                if (!caeaXMov.Agregar(true, ref sError))
                {
                    //falló el movimiento
                    HayError?.Invoke("No se agregó el CAEA", "Falló al vincular el CAEA: " + sError);
                    return false;
                }
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            FuncionesComunes.WriteLog(ex, "SolicitarCAEA");
            HayError?.Invoke("No se agregó el CAEA", "Falló al guardar el CAEA: " + ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Follows the same certificate, emitter-record and token sequence as SolicitarCAE, but keyed
    /// by ptoVta and without the soloXml override. It returns the last authorized number, or -1 on
    /// any failure or unsupported service.
    /// </summary>
    public int SolicitarUltNro(short ptoVta, string letra, string sCom)
    {
        try
        {
            if (!CargoPFX()) return -1;

            var clave = $"EMI{ptoVta}";
            if (!EN.PH.Setear(clave))
            {
                clave = "PFX2";
                if (!EN.PH.Setear(clave))
                {
                    HayError?.Invoke("Mo se pudo obtener el certificado de la base de datos", $"No existe el certificado con clave: EMI{ptoVta}");
                    return -1;
                }
            }
            _nroRuca = FuncionesComunes.NNInt64(EN.PH.NUMER1_);
            switch (EN.PH.TEXTO1_.ToLower())
            {
                case "wsfex":
                    Servicio = ServiciosCAE.wsfex;
                    break;
                case "wslsp":
                    Servicio = ServiciosCAE.wslsp;
                    break;
                case "wsmtxca":
                    Servicio = ServiciosCAE.wsmtxca;
                    break;
                case "wsremcarne":
                    Servicio = ServiciosCAE.wsremcarne;
                    break;
                default:
                    Servicio = ServiciosCAE.wsfe;
                    break;
            }
            ConDebug = EN.PH.BOOLE1_ || Modo == ModosCAE.Testing;

            if (EN.PH.MEMO1_.StartsWith("http"))
                UrlAuth = EN.PH.MEMO1_;
            if (EN.PH.MEMO2_.StartsWith("http"))
                UrlService = EN.PH.MEMO2_;

            if (!PidoTokenYSing())
            {
                HayError?.Invoke("No se pudo obtener el token", "Error al autenticar: " + StrTokenAut);
                return -1;
            }
            switch (Servicio)
            {
                case ServiciosCAE.wsfe:
                    {
                        // Maps the voucher code and letter to the AFIP code through
                        // TBL_COMPRO_IVA. A missing mapping passes -1 on to the query.
                        var codCom = GetCodCompro(sCom, letra);
                        var nro = WSFE_UltimoNumero(codCom, ptoVta);
                        return nro;
                    }
                case ServiciosCAE.wslsp:
                    {
                        // Uses CCon's AFIP code and falls back to 180 when it is 0. CCon must be
                        // set here, and CNoC in the remito branch.
                        var codCom = CCon.GetCodComAFIP();
                        if (codCom == 0) codCom = 180;
                        WSLSP_ConsultaUltimo(ptoVta, codCom);
                        return FuncionesComunes.NNInt32(UltimoNroConsultado);
                    }
                case ServiciosCAE.wsremcarne:
                    {
                        var codCom = CNoC.GetCodComAFIP();
                        WSREMCARNE_ConsultarUltimo(ptoVta, codCom);
                        return FuncionesComunes.NNInt32(UltimoNroConsultado);
                    }
                // These services have no last-number query, so they return -1 without raising an
                // error event.
                case ServiciosCAE.wsfex:
                case ServiciosCAE.wsmtxca:
                    return -1;
                default:
                    HayError?.Invoke("Servicio no implementado",
                        $"No se implementó el servicio {Servicio}. Consulte con el soporte.");
                    break;
            }
            return -1;
        }
        catch (Exception ex)
        {
            FuncionesComunes.WriteLog(ex, "SolicitarUltNro");
            HayError?.Invoke("Error al solicitar CAE", "Ocurrió un error en el proceso de solicitud de último número: " + ex.Message);
            return -1;
        }
    }
    /// <summary>
    /// Requests a fresh login ticket for the current Servicio, UrlAuth, certificate bytes and CUIT,
    /// then copies its Token and Sign. It either returns true or rethrows after reporting, so
    /// callers see failures as exceptions.
    /// </summary>
    public bool PidoTokenYSing()
    {
        try
        {
            if (ConDebug)
            {
                FuncionesComunes.AppendStrFile(ArchLog, $"{FuncionesComunes.Now()} : SERVICE: {Servicio}", 512);
                FuncionesComunes.AppendStrFile(ArchLog, $"{FuncionesComunes.Now()} : AUTH: {UrlAuth}", 512);
                FuncionesComunes.AppendStrFile(ArchLog, $"{FuncionesComunes.Now()} : Cert: {_pfxCert.Length}", 512);
                HayAviso?.Invoke("Pidiendo Token", $"SERVICE: {Servicio}");
                HayAviso?.Invoke("Pidiendo Token", "URL: " + UrlAuth);
                HayAviso?.Invoke("Pidiendo Token", $"Cert: {_pfxCert.Length}");

            }
            _objTicketRespuesta = new LoginTicket()
            {
                ArchLog = ArchLog
            };
            if (ConDebug)
            {
                FuncionesComunes.AppendStrFile(ArchLog,
                    $"{FuncionesComunes.Now()} : Pidiendo información de la URL de autenticación...", 512);
                HayAviso?.Invoke("Pidiendo Token", "Pidiendo información de la URL de autenticación...");
            }

            // The return value is discarded, and the token and sign are read from the ticket's
            // properties afterwards.
            _ = _objTicketRespuesta.ObtenerLoginTicketResponse($"{Servicio}", UrlAuth, _pfxCert, ConDebug, $"{CUIT}", "");
            if (ConDebug)
            {
                FuncionesComunes.AppendStrFile(ArchLog,
                    $"{FuncionesComunes.Now()} : Respuesta de autenticación recibida...", 512);
                FuncionesComunes.AppendStrFile(ArchLog,
                    $"{FuncionesComunes.Now()} : Token: ({_objTicketRespuesta.Token?.Length ?? 0} caracteres)", 512);
                FuncionesComunes.AppendStrFile(ArchLog,
                    $"{FuncionesComunes.Now()} : Sign: ({_objTicketRespuesta.Sign?.Length ?? 0} caracteres)", 512);
                FuncionesComunes.AppendStrFile(ArchLog,
                    $"{FuncionesComunes.Now()} : GenerationTime: {_objTicketRespuesta.GenerationTime}", 512);
                FuncionesComunes.AppendStrFile(ArchLog,
                    $"{FuncionesComunes.Now()} : ExpirationTime: {_objTicketRespuesta.ExpirationTime}", 512);
                FuncionesComunes.AppendStrFile(ArchLog,
                    $"{FuncionesComunes.Now()} : Service: {_objTicketRespuesta.Service}", 512);
                FuncionesComunes.AppendStrFile(ArchLog,
                    $"{FuncionesComunes.Now()} : UniqueId: {_objTicketRespuesta.UniqueId}", 512);

                HayAviso?.Invoke("Pidiendo Token", $"Token obtenido, válido hasta {_objTicketRespuesta.ExpirationTime}");

            }
            StrTokenAut = _objTicketRespuesta.Token;
            StrSignAut = _objTicketRespuesta.Sign;
            return true;
        }
        catch (Exception ex)
        {
            FuncionesComunes.AppendStrFile(ArchLog, $"{FuncionesComunes.Now()} : Exception: {ex.Message}", 512);
            HayError?.Invoke("No se pudo obtener el token", "Error al autenticar: " + ex.Message);

            // Marker values are set before rethrowing, so a caller that reports StrTokenAut or
            // StrSignAut shows the failure instead of a stale token.
            StrTokenAut = ((char)2) + "-1";
            StrSignAut = ex.Message;
            throw;
        }
    }

    /// <summary>
    /// Scans every row of the VAT rate table and returns CODAFIP of the first row whose CODIGO
    /// equals ali. Decimal equality ignores scale, so 21 matches 21.00. It returns 0 when no row
    /// matches or the query fails.
    /// </summary>
    public short CodigoAfipIva(decimal ali)
    {
        try
        {
            foreach (DataRow row in EN.Query(
                         "SELECT CODIGO,CODAFIP FROM TBL_ALICUOTA_IVA").Rows)
            {
                if (FuncionesComunes.NNDecimal(row["CODIGO"]) == ali)
                    return FuncionesComunes.NNInt16(row["CODAFIP"]);
            }
            return 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Serializes with the runtime type of obj. Because StringWriter reports UTF-16, the XML
    /// declaration names utf-16.
    /// </summary>
    public static string ReturnSerializedXml(object obj)
    {
        var xmlserializer = new XmlSerializer(obj.GetType());
        var stringWriter = new StringBuilder();
        using (var textWriter = new StringWriter(stringWriter))
        {
            xmlserializer.Serialize(textWriter, obj);
        }
        return stringWriter.ToString();
    }

    /// <summary>
    /// Wraps the auth and the request in an object array so that both come out as one XML document.
    /// </summary>
    public static string ReturnSerializedObject(WSLSP.Auth auth, WSLSP.GenerarLiquidacionAvicolaSolicitud solicitud)
    {
        var objetos = new object[] { auth, solicitud };
        var xmlserializer = new XmlSerializer(objetos.GetType());
        var stringWriter = new StringBuilder();
        using (var textWriter = new StringWriter(stringWriter))
        {
            xmlserializer.Serialize(textWriter, objetos);
        }
        return stringWriter.ToString();
    }

    /// <summary>
    /// Returns the AFIP code for the local voucher code and letter, or -1 when TBL_COMPRO_IVA has
    /// no such pair.
    /// </summary>
    public short GetCodCompro(string sCom, string sLetra)
    {
        var comprobanteActual = new TBL_COMPRO_IVA(EN)
        {
            CODCOM_ = sCom,
            LETRA_ = sLetra
        };
        if (!comprobanteActual.Validar()) return -1;
        return comprobanteActual.CODIGO_;
    }
	/// <summary>
	/// Convenience overload that discards the error text.
	/// </summary>
	public CUENTAS ValidarInscripcionPersona(long cuitPersona)
    {
        var strErr = "";
        return ValidarInscripcionPersona(cuitPersona, ref strErr);
    }
	/// <summary>
	/// Switches the instance to Produccion and to the constancia service. Both setters rewrite the
	/// URLs, and the change persists for later calls on this instance. It returns null when the
	/// certificate or token is unavailable.
	/// </summary>
	public CUENTAS ValidarInscripcionPersona(long cuitPersona, ref string strErr)
	{
		try
		{
			if (!CargoPFX()) return null;
			Modo = ModosCAE.Produccion;
			Servicio = ServiciosCAE.ws_sr_constancia_inscripcion;
			
			if (PidoTokenYSing())
			{
				return WSPCI_ConsultarPersona(cuitPersona, ref strErr);
			}

			HayError?.Invoke("No se pudo obtener el token", $"Error al autenticar: {StrTokenAut}");
			return null;
		}
		catch (Exception ex)
		{
		    // Timeouts and not-found replies become strErr and return null quietly. Any non-empty
		    // strErr, including one set before the exception, also returns null. Other exceptions
		    // are logged, reported and rethrown.
		    if (ex.Message.Contains("408 (Request Time-out)"))
		        strErr = "El servidor AFIP no pudo procesar la solicitud en los tiempos especificados";

		    if (ex.Message.Contains("Not found"))
		        strErr = "Not found";

			if (strErr != "") return null;
			
            FuncionesComunes.WriteLog(ex, "ValidarInscripcionPersona");
			HayError?.Invoke("No se pudo obtener la inscripción de la persona", $"Error consultando información: {ex.Message}");
			throw;
		}
	}
    /// <summary>
    /// Sets UrlAuth and the service URL for the current mode and service pair. An unmapped service
    /// throws InvalidOperationException, and a mode outside Testing and Produccion leaves both URLs
    /// unchanged.
    /// </summary>
    private void CambiaUrl()
	{
		switch (Modo)
		{
			case ModosCAE.Testing:
				UrlAuth = "https://wsaahomo.afip.gov.ar/ws/services/LoginCms?WSDL";
				switch (Servicio)
				{
					case ServiciosCAE.wsfe:
						_urlServ = "https://wswhomo.afip.gov.ar/wsfev1/service.asmx";
						break;
					case ServiciosCAE.wsfex:
						_urlServ = "https://wswhomo.afip.gov.ar/wsfexv1/service.asmx";
						break;
					case ServiciosCAE.wslsp:
						_urlServ = "https://awshomo.afip.gov.ar/wslsp/LspService.asmx";
						break;
					case ServiciosCAE.wsmtxca:
						_urlServ = "https://fwshomo.afip.gov.ar/wsmtxca/services/MTXCAService";
						break;
					case ServiciosCAE.wsremcarne:
						_urlServ = "https://wswhomo.afip.gov.ar/wsremcarne/RemesaCarne";
						break;
					case ServiciosCAE.ws_sr_constancia_inscripcion:
						_urlServ = "https://awshomo.afip.gov.ar/sr-padron/webservices/personaServiceA5";
						break;
					default:
						throw new InvalidOperationException();

				}
				break;
			case ModosCAE.Produccion:
				UrlAuth = "https://wsaa.afip.gov.ar/ws/services/LoginCms?wsdl";
				switch (Servicio)
				{
					case ServiciosCAE.wsfe:
						_urlServ = "https://servicios1.afip.gov.ar/wsfev1/service.asmx";
						break;
					case ServiciosCAE.wsfex:
						_urlServ = "https://servicios1.afip.gov.ar/wsfexv1/service.asmx";
						break;
					case ServiciosCAE.wslsp:
						_urlServ = "https://serviciosjava.afip.gov.ar/wslsp/LspService.asmx";
						break;
					case ServiciosCAE.wsmtxca:
						_urlServ = "https://serviciosjava3.afip.gov.ar/wsmtxca/services/MTXCAService";
						break;
					case ServiciosCAE.wsremcarne:
						_urlServ = "https://serviciosjava.afip.gov.ar/wsremcarne/RemesaCarne";
						break;
					case ServiciosCAE.ws_sr_constancia_inscripcion:
						_urlServ = " https://aws.afip.gov.ar/sr-padron/webservices/personaServiceA5";
						break;
					default:
						throw new InvalidOperationException();
				}
				break;
		}
	}

    /// <summary>
    /// Loads the certificate, opens it with an empty password, authenticates, and returns a text
    /// summary of the certificate dates, endpoints and token lifetime. It throws when the
    /// certificate or token cannot be obtained.
    /// </summary>
    private string ConectoConsultas()
    {
        if (!CargoPFX()) throw new Exception("Ocurrió un error al obtener el PFX");
        var certificadoX509 = CertificadosX509Lib.ObtieneCertificado(_pfxCert, "");
        var cRetorno = new StringBuilder();
        cRetorno.AppendLine("Datos del certificado");
        cRetorno.AppendLine(certificadoX509.Subject);
        cRetorno.AppendLine($"{certificadoX509.GetEffectiveDateString()}");
        cRetorno.AppendLine($"{certificadoX509.GetExpirationDateString()}");
        cRetorno.AppendLine("-------------------------------------------");
        if (!PidoTokenYSing())
        {
            throw new Exception("Ocurrió un error al obtener el token: " + StrSignAut);
        }//si no falló, analizo
        cRetorno.AppendLine("Datos de comunicación");
        cRetorno.AppendLine($"SERVICE: {Servicio}");
        cRetorno.AppendLine("AUTH: " + UrlAuth);
        cRetorno.AppendLine("SERV: " + UrlService);
        cRetorno.AppendLine($"Token Gen {_objTicketRespuesta.GenerationTime}");
        cRetorno.AppendLine($"Token Exp {_objTicketRespuesta.ExpirationTime}");
        cRetorno.AppendLine("-------------------------------------------");
        return cRetorno.ToString();
    }
    /// <summary>
    /// TLS callback that accepts the server certificate only when the platform reported no policy
    /// errors.
    /// </summary>
    private static bool ValidarCertificado(object sender, X509Certificate certificate, X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == SslPolicyErrors.None;
    }
    /// <summary>
    /// Uses reflection to find the public instance properties Code and Msg, caching each type's
    /// property list in the shared _typesCache. It writes one "Código - Mensaje" line per element.
    /// An empty array gives "", and a missing property throws NullReferenceException.
    /// </summary>
    private static string AnalizarRespuesta<T>(T[] listado) where T : class
    {
        var type = typeof(T);
        System.Reflection.PropertyInfo[] properties;
        if (_typesCache.ContainsKey(type))
            properties = _typesCache[type];
        else
        {
            properties = type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            _typesCache.Add(type, properties);
        }
        var codeProperty = properties.FirstOrDefault(p => p.Name == "Code");
        if (codeProperty == null)
        {
            throw new NullReferenceException("No se encontró la propiedad 'Code'.");
        }

        var messageProperty = properties.FirstOrDefault(p => p.Name == "Msg");
        if (messageProperty == null)
        {
            throw new NullReferenceException("No se encontró la propiedad 'Msg'.");
        }

        var resultado = new StringBuilder();

        foreach (var events in listado)
        {
            var code = codeProperty.GetValue(events);
            var message = messageProperty.GetValue(events);
            resultado.AppendLine($"Código: {code} - Mensaje: {message}");
        }

        return resultado.ToString();
    }

    /// <summary>
    /// Builds a readable report of one wsfe voucher: the connection summary, then errors, events
    /// and the main amounts from FECompConsultar. Any exception is returned as its message text
    /// instead of being thrown.
    /// </summary>
    public string WSFE_ConsultaCompro(short ptoVta, int nro, short codCom)
    {
        try
        {
            var cRetorno = new StringBuilder();
            cRetorno.AppendLine("=== SIMULACIÓN DE CONSULTA DE COMPROBANTE ===");
            cRetorno.Append(ConectoConsultas());
            // ServicePointManager's callback is static, so this assignment applies to the whole
            // process, not just this client.
            ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
            
            var serviceSoapClient = new ServiceSoapClient(ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);
            
            var fEAuthRequestA = new WSFEv1.FEAuthRequest
            {
                Token = StrTokenAut,
                Sign = StrSignAut,
                Cuit = CUIT
            };
            var fECompConsultaReqA = new WSFEv1.FECompConsultaReq()
            {
                CbteNro = nro,
                CbteTipo = codCom,
                PtoVta = ptoVta
            };
            
            // Blocks on the async call. GetAwaiter().GetResult() rethrows the original exception
            // rather than an AggregateException, and the catch below turns it into text.
            var fECCAResponse = serviceSoapClient.FECompConsultarAsync(fEAuthRequestA, fECompConsultaReqA).GetAwaiter().GetResult();
            if (fECCAResponse == null)
               return "Error obteniendo los datos de la consulta...";
            var fECCAResult = fECCAResponse.Body.FECompConsultarResult;
            if (fECCAResult.Errors != null)
            {
                foreach (var error in fECCAResult.Errors)
                {
                    cRetorno.AppendLine($"{error.Code}-{error.Msg}");
                }
            }

            if (fECCAResult.Events != null)
            {
                foreach (var evento in fECCAResult.Events)
                {
                    cRetorno.AppendLine($"{evento.Code}-{evento.Msg}");
                }
            }

            if (fECCAResult .ResultGet != null)
            {
                cRetorno.AppendLine($"Fecha: {fECCAResult.ResultGet.CbteFch}");
                cRetorno.AppendLine($"Nro: {fECCAResult.ResultGet.DocNro}");
                cRetorno.AppendLine($"CAE: {fECCAResult.ResultGet.CodAutorizacion}");
                cRetorno.AppendLine($"IVA: {fECCAResult.ResultGet.ImpIVA}");
                cRetorno.AppendLine($"Neto: {fECCAResult.ResultGet.ImpNeto}");
                cRetorno.AppendLine($"Trib: {fECCAResult.ResultGet.ImpTrib}");
                cRetorno.AppendLine($"Total: {fECCAResult.ResultGet.ImpTotal}");
            }
            return cRetorno.ToString();
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
