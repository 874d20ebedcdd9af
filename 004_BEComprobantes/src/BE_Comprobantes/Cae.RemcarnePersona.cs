/*
 * Wraps two remote SOAP clients: a set of WSREMCARNE calls that list reference tables or register
 * a remittance's reception, and a WSPCI lookup that turns one CUIT's registration data into a
 * CUENTAS record. Each WSREMCARNE method follows the same path: start a text report, append
 * ConectoConsultas output, install ValidarCertificado, build a client on UrlService with
 * StrTokenAut, StrSignAut and CUIT, block on the async call, then append AnalizarRespuesta text
 * for each non-null array. Failures in those methods come back as the exception message instead of
 * being thrown. The WSPCI lookup resets and then fills the shared CaracterizacionesAfip and
 * EsProveedorMinero state through CargarCaracterizaciones.
 */
using Comunes;
using Comunes.Models.Contables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;

namespace BE_Comprobantes
{
    public partial class Cae : ICAE
        {
        #region WSREMCARNE

        /// <summary>
        /// Returns a report string on success and the exception text on failure, so callers can
        /// only tell the two apart by the content.
        /// </summary>
        public string WSREMCARNE_GetProvincias()
        {
            try
            {
                var strRet = new System.Text.StringBuilder();
                strRet.AppendLine("** delegacion SELDETIA");
                strRet.Append(ConectoConsultas());
                // This assigns the process-wide ServicePointManager callback before the client is
                // created, replacing any callback installed elsewhere.
                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                var objRemCarne = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarnePort, UrlService);
                var ar = new WSREMCARNE.AuthRequestType { token = StrTokenAut, sign = StrSignAut, cuitRepresentada = this.CUIT };
                // GetAwaiter().GetResult() blocks the calling thread until the reply arrives and
                // rethrows a fault as the original exception, not wrapped, so the catch below sees
                // its own message.
                var res = objRemCarne.consultarProvinciasAsync(ar).GetAwaiter().GetResult().consultarProvinciasReturn;
                // The report appends format errors, then service errors, then the data list, each
                // only when its array is non-null.
                if (res.arrayErroresFormato != null)
                    strRet.Append(AnalizarRespuesta(res.arrayErroresFormato));
                if (res.arrayErrores != null)
                    strRet.Append(AnalizarRespuesta(res.arrayErrores));
                if (res.arrayProvincias != null)
                    strRet.Append(AnalizarRespuesta(res.arrayProvincias));
                return strRet.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Same sequence as the provinces query, reading arrayPuntosEmision from the
        /// consultarPuntosEmision reply.
        /// </summary>
        public string WSREMCARNE_GetPtosEmision()
        {
            try
            {
                var strRet = new System.Text.StringBuilder();
                strRet.AppendLine("** delegacion SELDETIA");
                strRet.Append(ConectoConsultas());
                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                var objRemCarne = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarnePort, UrlService);
                var ar = new WSREMCARNE.AuthRequestType { token = StrTokenAut, sign = StrSignAut, cuitRepresentada = this.CUIT };
                var res = objRemCarne.consultarPuntosEmisionAsync(ar).GetAwaiter().GetResult().consultarPuntosEmisionReturn;
                if (res.arrayErroresFormato != null)
                    strRet.Append(AnalizarRespuesta(res.arrayErroresFormato));
                if (res.arrayErrores != null)
                    strRet.Append(AnalizarRespuesta(res.arrayErrores));
                if (res.arrayPuntosEmision != null)
                    strRet.Append(AnalizarRespuesta(res.arrayPuntosEmision));
                return strRet.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Only the format-error array and the comprobante-type array are read from this reply.
        /// </summary>
        public string WSREMCARNE_GetTiposComp()
        {
            try
            {
                var strRet = new System.Text.StringBuilder();
                strRet.AppendLine("** delegacion SELDETIA");
                strRet.Append(ConectoConsultas());
                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                var objRemCarne = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarnePort, UrlService);
                var ar = new WSREMCARNE.AuthRequestType { token = StrTokenAut, sign = StrSignAut, cuitRepresentada = this.CUIT };
                var res = objRemCarne.consultarTiposComprobanteAsync(ar).GetAwaiter().GetResult().consultarTiposComprobanteReturn;
                if (res.arrayErroresFormato != null)
                    strRet.Append(AnalizarRespuesta(res.arrayErroresFormato));
                if (res.arrayTiposComprobante != null)
                    strRet.Append(AnalizarRespuesta(res.arrayTiposComprobante));
                return strRet.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Reads the format-error array and the contingency-type array from the reply, following
        /// the same sequence as the other queries.
        /// </summary>
        public string WSREMCARNE_GetTiposContingencia()
        {
            try
            {
                var strRet = new System.Text.StringBuilder();
                strRet.AppendLine("** delegacion SELDETIA");
                strRet.Append(ConectoConsultas());
                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                var objRemCarne = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarnePort, UrlService);
                var ar = new WSREMCARNE.AuthRequestType { token = StrTokenAut, sign = StrSignAut, cuitRepresentada = this.CUIT };
                var res = objRemCarne.consultarTiposContingenciaAsync(ar).GetAwaiter().GetResult().consultarTiposContingenciaReturn;
                if (res.arrayErroresFormato != null)
                    strRet.Append(AnalizarRespuesta(res.arrayErroresFormato));
                if (res.arrayTiposContingencia != null)
                    strRet.Append(AnalizarRespuesta(res.arrayTiposContingencia));
                return strRet.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Runs the full registration but discards the acceptance flag.
        /// </summary>
        public string WSREMCARNE_RegistrarRecepcion(long codRem, string newEstado)
        {
            var aceptado = false;
            return WSREMCARNE_RegistrarRecepcion(codRem, newEstado, ref aceptado);
        }

        /// <summary>
        /// Defaults the new state to "I".
        /// </summary>
        public string WSREMCARNE_RegistrarRecepcion(long codRem)
        {
            return WSREMCARNE_RegistrarRecepcion(codRem, "I");
        }

        /// <summary>
        /// aceptado is written only after a reply is parsed; if anything throws, the caller's value
        /// is left unchanged and the exception text is returned.
        /// </summary>
        public string WSREMCARNE_RegistrarRecepcion(long codRem, string newEstado, ref bool aceptado)
        {
            try
            {
                var strRet = new System.Text.StringBuilder();
                strRet.AppendLine("** delegacion SELDETIA, COD. REMITO: " + codRem);
                strRet.Append(ConectoConsultas());

                // Starts at 5 and is replaced by EN.PH.NUMER1_, converted with NNInt16, when the
                // "AFIP_CARNE_NUMER1_" setting is found.
                var tipoProceso = (short)5;
                if (EN.PH.Setear("AFIP_CARNE_NUMER1_"))
                    tipoProceso = Comunes.FuncionesComunes.NNInt16(EN.PH.NUMER1_);
                // "I" maps to Item0 and "T" to Item2; any other value, null included, throws
                // before any remote call, and the caller gets that exception's message as the
                // result.
                var estadoRecepcion = newEstado == "I" ? WSREMCARNE.EstadoRecepcionSimpleType.Item0 :
                    newEstado == "T" ? WSREMCARNE.EstadoRecepcionSimpleType.Item2 :
                    throw new InvalidOperationException();

                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                var objRemCarne = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarnePort, UrlService);
                var ar = new WSREMCARNE.AuthRequestType { token = StrTokenAut, sign = StrSignAut, cuitRepresentada = this.CUIT };
                var res = objRemCarne.registrarRecepcionAsync(ar, codRem, estadoRecepcion, null, tipoProceso).GetAwaiter().GetResult().registrarRecepcionReturn;
                if (res.arrayErroresFormato != null)
                    strRet.Append(AnalizarRespuesta(res.arrayErroresFormato));
                if (res.arrayErrores != null)
                    strRet.Append(AnalizarRespuesta(res.arrayErrores));
                // Observations come after format errors and service errors in the report.
                if (res.arrayObsolmedornes != null)
                    strRet.Append(AnalizarRespuesta(res.arrayObsolmedornes));
                // Written as "Evento: " followed by code, a dash and description.
                if (res.evento != null)
                    strRet.AppendLine("Evento: " + res.evento.codigo + '-' + res.evento.descripcion);
                // The result value is always printed; aceptado is true only when it equals
                // Aprobado.
                strRet.AppendLine(res.resultado.ToString());
                aceptado = (res.resultado == WSREMCARNE.ResultadoSimpleType.Aprobado);
                return strRet.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #endregion WSREMCARNE

        #region Simple Consulta PCI

        public void WSPCI_Dummy()
        {
        }

        /// <summary>
        /// Discards the error text; a null return then gives no reason.
        /// </summary>
        public CUENTAS WSPCI_ConsultarPersona(long cuitPersona)
        {
            var strErr = "";
            return WSPCI_ConsultarPersona(cuitPersona, ref strErr);
        }

        /// <summary>
        /// Both shared fields are cleared first, so a failed lookup never leaves the previous
        /// person's characterizations in place.
        /// </summary>
        public CUENTAS WSPCI_ConsultarPersona(long cuitPersona, ref string strErr)
        {
            CaracterizacionesAfip = "";
            EsProveedorMinero = false;
            try
            {
                // Unlike the WSREMCARNE calls, no certificate callback is assigned here, and
                // authentication comes from _objTicketRespuesta rather than StrTokenAut and
                // StrSignAut.
                var ws = new WSPCI.PersonaServiceA5Client(WSPCI.PersonaServiceA5Client.EndpointConfiguration.PersonaServiceA5Port, UrlService);
                WSPCI.datosGenerales datosGenerales;
                WSPCI.datosMonotributo datosMonotributo;
                WSPCI.datosRegimenGeneral datosRegimenGeneral;
                WSPCI.errorConstancia errorConstancia;
                WSPCI.errorMonotributo errorMonotributo;
                WSPCI.errorRegimenGeneral errorRegimenGeneral;
                // Which represented CUIT is sent depends on EsDelegadoASeldetia; the token and
                // sign always come from _objTicketRespuesta, so a ticket must already be loaded
                // before this call.
                var datos = !EsDelegadoASeldetia ? ws.getPersona_v2Async(_objTicketRespuesta.Token, _objTicketRespuesta.Sign, Comunes.FuncionesComunes.NNInt64(this.CUIT), cuitPersona).GetAwaiter().GetResult().personaReturn :
                                                 ws.getPersona_v2Async(_objTicketRespuesta.Token, _objTicketRespuesta.Sign, Comunes.FuncionesComunes.NNInt64("00000000000"), cuitPersona).GetAwaiter().GetResult().personaReturn;

                datosGenerales = datos.datosGenerales;
                datosMonotributo = datos.datosMonotributo;
                datosRegimenGeneral = datos.datosRegimenGeneral;
                errorConstancia = datos.errorConstancia;
                errorMonotributo = datos.errorMonotributo;
                errorRegimenGeneral = datos.errorRegimenGeneral;
                // Blocks are checked in the order constancia, monotributo, regimen general, and
                // the first non-null one wins: each error line gets a "-" prefix on its own line,
                // for example errors a and b give "-a" and "-b", stored in strErr and thrown so
                // the catch returns null.
                if (errorConstancia != null)
                {
                    var strIIBB = new System.Text.StringBuilder();
                    foreach (string strColumn in errorConstancia.error)
                        strIIBB.AppendLine("-" + strColumn);
                    strErr = strIIBB.ToString();
                    throw new System.Exception(strErr);
                }
                if (errorMonotributo != null)
                {
                    var strIIBB = new System.Text.StringBuilder();
                    foreach (string strColumn in errorMonotributo.error)
                        strIIBB.AppendLine("-" + strColumn);
                    strErr = strIIBB.ToString();
                    throw new System.Exception(strErr);
                }
                if (errorRegimenGeneral != null)
                {
                    var strIIBB = new System.Text.StringBuilder();
                    foreach (string strColumn in errorRegimenGeneral.error)
                        strIIBB.AppendLine("-" + strColumn);
                    strErr = strIIBB.ToString();
                    throw new System.Exception(strErr);
                }

                // The record is built with the same EN context this class holds.
                var eCliente = new CUENTAS(EN);
                if (datosGenerales != null)
                {
                    // An inactive key sets strErr and throws, which the catch turns into a null
                    // return.
                    if (datosGenerales.estadoClave == "INACTIVO")
                    {
                        strErr = "Este contribuyente no tiene asignado un número de CUIT activo.";
                        throw new System.Exception(strErr);
                    }
                    // Name is the company name if present, else apellido plus a space plus nombre,
                    // else apellido alone, all uppercased; apellido "X" and nombre "Y" give "X Y".
                    eCliente.NOMBRE_ = (datosGenerales.razonSocial != null) ? datosGenerales.razonSocial.ToUpper() :
                        (datosGenerales.nombre != null) ? datosGenerales.apellido.ToUpper() + " " + datosGenerales.nombre.ToUpper() :
                        datosGenerales.apellido.ToUpper();
                    eCliente.DOMICI_ = datosGenerales.domicilioFiscal.direccion;
                    eCliente.CODPOS_ = datosGenerales.domicilioFiscal.codPostal;
                    // Called only when general data exists; otherwise the resets at the top leave
                    // both fields empty.
                    CargarCaracterizaciones(datosGenerales);
                }
                if (datosMonotributo != null) eCliente.REGIVA_ = 6;
                if (datosRegimenGeneral != null)
                {
                    if (datosMonotributo == null) eCliente.REGIVA_ = 1;
                    // Each activity, tax and regime is appended as " ~ " plus its description and
                    // a CR LF pair, to TEXTO1_, TEXTO2_ and OBSERV_ respectively, after any text
                    // already there.
                    if (datosRegimenGeneral.actividad != null)
                        foreach (WSPCI.actividad ac in datosRegimenGeneral.actividad)
                            eCliente.TEXTO1_ += (" ~ " + ac.descripcionActividad + ((char)13) + ((char)10));
                    if (datosRegimenGeneral.impuesto != null)
                        foreach (WSPCI.impuesto im in datosRegimenGeneral.impuesto)
                            eCliente.TEXTO2_ += (" ~ " + im.descripcionImpuesto + ((char)13) + ((char)10));
                    if (datosRegimenGeneral.regimen != null)
                        foreach (WSPCI.regimen re in datosRegimenGeneral.regimen)
                            eCliente.OBSERV_ += (" ~ " + re.descripcionRegimen + ((char)13) + ((char)10));
                }
                if (eCliente.REGIVA_ == 0) eCliente.REGIVA_ = 3;
                // Only uppercase Ñ is replaced, so a lowercase ñ in the address, which is not
                // uppercased, stays.
                eCliente.NOMBRE_ = eCliente.NOMBRE_.Replace('Ñ', 'N');
                eCliente.DOMICI_ = eCliente.DOMICI_.Replace('Ñ', 'N');
                return eCliente;
            }
            catch (System.Exception ex)
            {
                // Two known service messages and one transport message are mapped to fixed texts.
                // Any non-empty strErr, whether from these mappings, from the throws above, or
                // from a value the caller passed in, turns the exception into a null return. An
                // exception with an empty strErr is rethrown with its original stack.
                if (ex.Message == "Mensaje recibido desde el destino." || ex.Message.Contains("Los datos suministrados no se corresponden con los registrados en el sistema."))
                    strErr = "Los datos suministrados no se corresponden con los registrados en el sistema.";
                if (ex.Message == "Error al leer la solicitud HTTP.")
                    strErr = "No puede comunicarse con el Organismo AFIP.";
                if (strErr != "")
                    return null;
                else
                    throw;
            }
        }

        /// <summary>
        /// Rebuilds CaracterizacionesAfip as one line per characterization and sets
        /// EsProveedorMinero if any entry matches CaracterizacionProveedorMinero.
        /// </summary>
        private void CargarCaracterizaciones(WSPCI.datosGenerales datosGenerales)
        {
            CaracterizacionesAfip = "";
            EsProveedorMinero = false;
            // With no general data or no list, both fields stay at their cleared values.
            if (datosGenerales?.caracterizacion == null)
                return;

            var strCaracterizaciones = new System.Text.StringBuilder();
            foreach (WSPCI.caracterizacion caracterizacion in datosGenerales.caracterizacion)
            {
                if (caracterizacion == null)
                    continue;

                var idCaracterizacion = caracterizacion.idCaracterizacion;
                var descripcionCaracterizacion = Comunes.FuncionesComunes.NNString(caracterizacion.descripcionCaracterizacion);
                // Entries with id 0 and a blank description add nothing.
                if (idCaracterizacion == 0 && string.IsNullOrWhiteSpace(descripcionCaracterizacion))
                    continue;

                if (idCaracterizacion == CaracterizacionProveedorMinero)
                    EsProveedorMinero = true;

                // Each line reads " ~ ", the id when non-zero, the description, and " (periodo N)"
                // only when the period is specified and non-zero; id 7, description ABC and
                // periodo 3 give " ~ 7 ABC (periodo 3)".
                strCaracterizaciones.Append(" ~ ");
                if (idCaracterizacion != 0)
                    strCaracterizaciones.Append(idCaracterizacion).Append(' ');

                strCaracterizaciones.Append(descripcionCaracterizacion);
                if (caracterizacion.periodoSpecified && caracterizacion.periodo != 0)
                    strCaracterizaciones.Append(" (periodo ").Append(caracterizacion.periodo).Append(')');

                strCaracterizaciones.AppendLine();
            }

            // TrimEnd drops the final line break but keeps the leading " ~ " of the first line.
            CaracterizacionesAfip = strCaracterizaciones.ToString().TrimEnd();
        }
        #endregion Simple Consulta PCI

        private static Dictionary<Type, PropertyInfo[]> _typesCache = new Dictionary<Type, PropertyInfo[]>();
    }
}
