/*
 * Defines the contract for requesting authorisation codes and querying remote voucher services.
 * Warnings and errors are also raised through the HayAviso and HayError events as code and
 * description pairs. SolicitarCAE and SolicitarCAEA take no voucher argument, so the data they
 * send comes from state on the implementing object, which callers set through the properties.
 */
using System;
using System.Data;
using SylaVel;

namespace BE_Comprobantes;

/// <summary>
/// Authorisation-code (CAE/CAEA) client as the vouchers use it (BEComprobantes.CAEHelper, BECuentas.ValidarCuentaAFIP); Cae implements it.
/// </summary>
public interface ICAE
{
    delegate void HayAvisoEventHandler(string cod, string descri);
    delegate void HayErrorEventHandler(string cod, string descri);

    event HayAvisoEventHandler HayAviso;
    event HayErrorEventHandler HayError;

    BEComproCon CCon { get; set; }
    BEComproNoCon CNoC { get; set; }
    bool ConDebug { get; set; }
    ModosCAE Modo { get; set; }
    ServiciosCAE Servicio { get; set; }
    string OtroCUIT { get; set; }

    short GetCodCompro(string sCom, string sLetra);
    /// <summary>
    /// When the call goes through ICAE, the default false comes from this declaration, because C#
    /// takes optional values from the static type at the call site.
    /// </summary>
    bool SolicitarCAE(bool soloXml = false);
    bool SolicitarCAEA();
    int SolicitarUltNro(short ptoVta, string letra, string sCom);
    CUENTAS ValidarInscripcionPersona(long cuitPersona);
    /// <summary>
    /// The caller must initialise each ref parameter, and the implementer may both read and
    /// overwrite it; the same applies to text and aceptado below.
    /// </summary>
    CUENTAS ValidarInscripcionPersona(long cuitPersona, ref string strErr);
    bool SePuedeAjustarLSP(ref string text);
    bool SePuedeAjustarLSPAvicola(ref string text);
    string WSLSP_ConsultaCompro(short ptoVta, int nro, short codCom);
    bool WSLSP_SendAjusteDeCredito();
    bool WSLSP_SendAjusteDeCreditoAvicola();
    string WSREMCARNE_ConsultaCompro(short ptoVta, int nro, short codCom, long nCuitEmisor, DataTable dtArt, long idReq, long codRem);
    string WSREMCARNE_RegistrarRecepcion(long codRem, string newEstado, ref bool aceptado);
    string WSREMCARNE_ConsultaRecibidos(long cuitEmisor, DateTime desde, DateTime hasta, int nroPag, int estado, DataTable dtRem);
}
