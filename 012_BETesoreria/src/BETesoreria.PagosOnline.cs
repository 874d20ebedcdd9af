using Comunes;
using System;
using System.Collections.Generic;
using SylaVel;
using System.Net;
using Newtonsoft.Json;

namespace BE_Tesoreria
{
    public partial class BETesoreria
    {

        /// <summary>
        /// Sends one request and returns true only when the reply's "status" entry, passed through
        /// NNString, equals "SUCCESS" exactly. The == comparison is case-sensitive, so "success"
        /// returns false.
        /// </summary>
        public bool EfectuarPagoPayU() 
        {     
            // Stays false on every path except the matching-status branch, so any other reply
            // returns false.
            Boolean blnControla=false;
            // The generic arguments on each type fix the shape of the serialized payload. The
            // values give one item of 100 in "ARS", one installment, and true as the last
            // argument. It is typed as object because PeticionHttp receives it as-is.
            object req = new PayUPaymentCall<string, string, KeyValuePair<string, string>, PayUPaymentPayload<PayUPaymentHeader<string, string, string, string, string, string, PayUPaymentItems<PayUPaymentItem<int, string>>, PayUPaymentCustomer<string, string, string, string, string, PayUPaymentAddress<string, string, string, string, string, string, string>>, PayUPaymentAddress<string, string, string, string, string, string, string>>, PayUPaymentShipping<string, string, string, string, string, PayUPaymentAddress<string, string, string, string, string, string, string>>, PayUPaymentCard<string, string, string, string>, PayUPaymentInstallments<int>, string, string, string, string, string, string, string>, bool>(
                "testSup", "API_KEY", new KeyValuePair<string, string>("REPLACED", "AR"),
                new PayUPaymentPayload<PayUPaymentHeader<string, string, string, string, string, string, PayUPaymentItems<PayUPaymentItem<int, string>>, PayUPaymentCustomer<string, string, string, string, string, PayUPaymentAddress<string, string, string, string, string, string, string>>, PayUPaymentAddress<string, string, string, string, string, string, string>>, PayUPaymentShipping<string, string, string, string, string, PayUPaymentAddress<string, string, string, string, string, string, string>>, PayUPaymentCard<string, string, string, string>, PayUPaymentInstallments<int>, string, string, string, string, string, string, string>(
                    new PayUPaymentHeader<string, string, string, string, string, string, PayUPaymentItems<PayUPaymentItem<int, string>>, PayUPaymentCustomer<string, string, string, string, string, PayUPaymentAddress<string, string, string, string, string, string, string>>, PayUPaymentAddress<string, string, string, string, string, string, string>>("512321", "Test PAYU API", "REPLACED", "testSup", "REPLACED", "REPLACED",
                        new PayUPaymentItems<PayUPaymentItem<int, string>>(new PayUPaymentItem<int, string>(100, "ARS")),
                        new PayUPaymentCustomer<string, string, string, string, string, PayUPaymentAddress<string, string, string, string, string, string, string>>("02", "apiTest@payulatam.com", "1000000000", "REPLACED", "REPLACED", new PayUPaymentAddress<string, string, string, string, string, string, string>("REPLACED", "REPLACED", "BlaBla", "BlaBla", "REPLACED", "REPLACED", "REPLACED")),
                        new PayUPaymentAddress<string, string, string, string, string, string, string>("REPLACED", "REPLACED", "BlaBla", "BlaBla", "REPLACED", "REPLACED", "REPLACED")),
                    new PayUPaymentShipping<string, string, string, string, string, PayUPaymentAddress<string, string, string, string, string, string, string>>("02", "REPLACED", "REPLACED", "REPLACED", "REPLACED", new PayUPaymentAddress<string, string, string, string, string, string, string>("REPLACED", "Buenos Aires", "Ciudad de BS AS", "BlaBla", "REPLACED", "01", "REPLACED")),
                    new PayUPaymentCard<string, string, string, string>("REPLACED", "REPLACED", "REPLACED", "REPLACED"),
                    new PayUPaymentInstallments<int>(1),
                    "REPLACED", "REPLACED", "REPLACED", "REPLACED", "REPLACED", "REPLACED", "REPLACED"),
                true);
            try
            {
                // Any exception here is caught below, whether it comes from the HTTP call, from
                // indexing "status", or from the conversion.
                if (FuncionesComunes.NNString(Environment.PeticionHttp(this.PayUTestURL, "POST", req)["status"]) == "SUCCESS")
                 {
             blnControla = true;
         }
            }
            catch (Exception ex)
             {
                 // Replaces every failure with the same fixed message, so the caller cannot tell a
                 // network error from a malformed reply.
                 throw new Exception("Error al intentar ejecutar el pago por Credito por PayU");
             }
             return blnControla;
        }


        public bool EfectuarPagoTodoPago() 
        {       
            bool blnControla=false;
            string mode = "test";
            Dictionary<string,string> http_header = new Dictionary<string,string>(){{"Authorization", "PRISMA API_KEY"}};
            // The connector is built in "test" mode with a fixed Authorization header; the
            // credentials fetched below replace that authorization.
            TodoPagoConnector.TPConnector connector = new TodoPagoConnector.TPConnector(mode, http_header);
            TodoPagoConnector.Model.User u = new TodoPagoConnector.Model.User("usuario@tienda.example", "PASSWORD");
            try
            {
                // Must run before setAuthorize and before both option dictionaries, because each
                // of them reads the API key or merchant from the returned user.
                u = connector.getCredentials(u);
                connector.setAuthorize(u.getApiKey());
                // "security" is the part of the API key after its last underscore. For key
                // "abc_123", LastIndexOf gives 3, so Substring(4) yields "123". With no
                // underscore, LastIndexOf gives -1, so Substring(0) yields the whole key.
                Dictionary<string,string> optionsSAR_comercio = new Dictionary<string,string>(){{"security", u.getApiKey().Substring(u.getApiKey().LastIndexOf("_") + 1)}, {"session", "REPLACED"}, {"MERCHANT", u.getMerchant()}, {"EncodingMethod", "XML"}, {"URL_OK", "CALLBACK_URL_OK"}, {"URL_ERROR", "CALLBACK_URL_ERROR"}};
                // Every operation field is a string, including the amount "300.00" and the
                // currency code "032"; the connector receives them unconverted.
                Dictionary<string,string> optionsSAR_operacion = new Dictionary<string,string>(){{"MERCHANT", u.getMerchant()}, {"OPERATIONID", "BLAID_3"}, {"CURRENCYCODE", "032"}, {"AMOUNT", "300.00"},
{"EMAILCLIENTE", "cliente@correo.example"}, {"CSBTCITY", "BlaBlaCity"}, {"CSBTCOUNTRY", "blaCountry"}, {"CSBTCUSTOMERID", "REPLACED"}, {"CSBTIPADDRESS", "192.0.0.4"}, {"CSBTDOCUMENT", "30111222"}, {"CSBTEMAIL", "cliente@correo.example"}, {"CSBTFIRSTNAME", "blaFirstNameCF"}, {"CSBTLASTNAME", "blaLastNameCF"}, {"CSBTPHONENUMBER", "01155550100"}, {"CSBTPOSTALCODE", "1234"}, {"CSBTSTATE", "blaSTate"}, {"CSBTSTREET1", "blaAddress1"}, {"CSBTSTREET2", "blaAddress2"}, {"CSBTTYPEDOCUMENT", "ARS"}, {"CSITPRODUCTCODE", "electronic_good"}, {"CSITPRODUCTDESCRIPTION", "0"}, {"CSITPRODUCTNAME", "Some product"}, {"CSITPRODUCTSKU", "0"}, {"CSITTOTALAMOUNT", "0"}, {"CSITQUANTITY", "0"}, {"CSPTCITY", "blaCity"}, {"CSPTCOUNTRY", "REPLACED"}, {"CSPTEMAIL", "cliente@correo.example"}, {"CSPTFIRSTNAME", "blaFirstNameCF"}, {"CSPTLASTNAME", "blaLastNameCF"}, {"CSPTPHONENUMBER", "01155550100"}, {"CSPTPOSTALCODE", "1234"}, {"CSPTSTATE", "blaSTate"}, {"CSPTSTREET1", "blaAddress1"}, {"CSITUNITPRICE", "0"}, {"CSITTAXAMOUNT", "0"}, {"CSITNETUNITPRICE", "0"}, {"CSITPRODUCTTYPE", "0"}, {"CSITIGV", "0"}, {"CSHTTYPEDOC", "0"}, {"CSHDOCTEXT", "blatype"}, {"CSHNUMINTERNALORDER", "12345"}, {"CSHGIFT", "False"}, {"CSHREQMESSAGE", "No message available"}, {"CSP01APCH", "blaContract"}, {"CRMFPAYMENT", "02"}, {"CSP01ADNIT", "blaContract"}};
                // The reply is a Dictionary<string,object>. Reading a key it lacks throws
                // KeyNotFoundException, which neither catch clause handles.
                Dictionary<string,object> answer = connector.SendAuthorizeRequest(optionsSAR_comercio, optionsSAR_operacion);
                // Any status other than -1 skips the answer step and leaves the result false.
                if (FuncionesComunes.NNInt32(answer["StatusCode"]) ==  -1) 
                {
            // The result is set to true before the answer is fetched, then replaced by whether the
            // answer's own status code is also -1.
            blnControla = true;
            Dictionary<string,string> optionsGAA = new Dictionary<string,string>(){{"security", u.getApiKey().Substring(u.getApiKey().LastIndexOf("_") + 1)}, {"session", null}, {"MERCHANT", u.getMerchant()}, {"RequestKey", FuncionesComunes.NNString(answer["RequestKey"])}, {"AuthorizationKey", FuncionesComunes.NNString(answer["REPLACED"])}};
           // The cast throws InvalidCastException if the connector returns any other type.
           answer = (Dictionary<string,object>)connector.GetAuthorizeAnswer(optionsGAA);
           string statusCode = answer["StatusCode"].ToString();
           blnControla = FuncionesComunes.NNInt32(answer["StatusCode"]) == -1;
       }
            }
            catch (TodoPagoConnector.Exceptions.EmptyFieldException e)
            {
                // Keeps the connector's exception as the inner exception and adds a message saying
                // the operation lacks required fields.
                throw new TodoPagoConnector.Exceptions.EmptyFieldException("La operacion no posee los campos necesarios", e);
            }
            catch (TodoPagoConnector.Exceptions.ResponseException e)
            {
                // Keeps the connector's exception as the inner exception and adds a message
                // telling the caller to check the credentials and retry.
                throw new TodoPagoConnector.Exceptions.ResponseException("Ocurrio un error. Revise sus credenciales y reintente efectuar la operacion", e);
            }
            return blnControla;
        }


    }
}
