/*
 * Records a batch of readings as a voucher for the caller's environment. SubirLecturasAsync
 * resolves the Entorno from the current HTTP context, sets its parameter helper PH with
 * "APIPOSTLEC", then routes on usertype: 0 builds a stock voucher (BEComproStock), any other value
 * a non-accounting voucher (BEComproNoCon). Both builders take the voucher code, use case and
 * letter from PH, request the next number, add one article per detail line and call Grabar.
 * Failures are returned as a ResponseModelDTO carrying an ErrorModelDTO with an HTTP-style status
 * code; exceptions inside the builders are caught and mapped to 500.
 */
using System.Text.Json;
using BE_Comprobantes;
using SylaVel;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Lecturas;


namespace SabioAPI.Services
{
    public class LecturasService : ILecturasService
    {

        /// <summary>
        /// Supplies the per-request Entorno used by every method; it is resolved from the
        /// HttpContext obtained through _contextAccessor.
        /// </summary>
        private readonly IEntornoManager _entornoManager;
        private readonly IHttpContextAccessor _contextAccessor;

        public LecturasService(IEntornoManager entornoManager, IHttpContextAccessor httpContextAccessor)
        {
            _entornoManager = entornoManager;
            _contextAccessor = httpContextAccessor;
        }

        public async Task<ResponseModelDTO> SubirLecturasAsync(LecturaDTO dto, int usertype)
        {

            ResponseModelDTO response = new ResponseModelDTO();
            // A null environment means the request could not be tied to a user, so the method
            // stops with 401 before any parameter or voucher work.
            Entorno? _entorno = await _entornoManager.ObtenerEntornoAsync(_contextAccessor.HttpContext);
            if (_entorno == null)
            {
                response.Error = new ErrorModelDTO
                {
                    ErrorTitle = "Unauthorized",
                    StatusCode = 401,
                    Detail = "No se pudo obtener el entorno del usuario. Asegúrese de que el usuario esté autenticado."
                };
                return response;
            }

            // The builders read TEXTO1_, TEXTO2_, MEMO1_ and NUMER1_ from PH, so a failed Setear
            // ends the request here with 500.
            if (!_entorno.PH.Setear("APIPOSTLEC"))
            {
                response.Success = false;
                response.Error = new ErrorModelDTO
                {
                    ErrorTitle = "Internal Server Error",
                    StatusCode = 500,
                    Detail = "No se pudo setear el parametro."
                };
                MyLogger.logger.Error("No se pudo setear el Helper de Parametros.");
                return response;
            }

            // Only exactly 0 selects the stock voucher; every other value, negatives included,
            // goes to the non-accounting voucher.
            if (usertype == 0)
            {
                response = GrabarAjusteDeStock(_entorno, dto);

            }else
            {
                response = GrabarNoContable(_entorno, dto);
            }
            return response;
        }

        /// <summary>
        /// Builds and saves a stock voucher; the header values are read from PH before the detail
        /// loop because that loop calls Setear with another key.
        /// </summary>
        internal ResponseModelDTO GrabarAjusteDeStock(Entorno _entorno, LecturaDTO dto)
        {
            try
            {
                ResponseModelDTO response = new ResponseModelDTO();
                BEComproStock comproStock = new BEComproStock(_entorno);
                // Keeps the last three characters, so "XYZ123" gives "123"; a value shorter than
                // three characters makes Substring throw, which the catch turns into 500.
                comproStock.Codigo = _entorno.PH.TEXTO2_.Substring(_entorno.PH.TEXTO2_.Length - 3);
                _entorno.UseCase = _entorno.PH.TEXTO1_;
                // Uses the date sent by the client; a null FECHA throws on Value and ends in the
                // 500 branch.
                comproStock.MovArticulos.FECHA_ = dto.FECHA.Value;
                comproStock.MovArticulos.COMPRO_ = comproStock.Codigo;
                comproStock.MovArticulos.DEPOSI_ = _entorno.Usuario.DEPOSI_;
                comproStock.MovArticulos.OBSERV_ = dto.OBSERV;
                // A user point of sale of 0 falls back to PH.NUMER1_ cast to short, so PTOVTA_ 0
                // with NUMER1_ 5 gives 5.
                comproStock.PtoVta = _entorno.Usuario.PTOVTA_ == 0 ? (short)_entorno.PH.NUMER1_ : _entorno.Usuario.PTOVTA_;
                comproStock.Letra = _entorno.PH.MEMO1_;
                // A Numero of 0 after this call is treated as a failed numbering series and
                // answered with 404.
                comproStock.GetProximoNro();
                if (comproStock.Numero == 0)
                {
                    response.Success = false;
                    response.Error = new ErrorModelDTO
                    {
                        ErrorTitle = "Not Found",
                        StatusCode = 404,
                        Detail = "No se pudo setear el talonario."
                    };
                    MyLogger.logger.Error("No se pudo setear el talonario.");
                    return response;
                }
                comproStock.MovArticulos.NROCOM_ = comproStock.NroComGrabacion;

                // An empty detail list skips the loop but still calls Grabar; a null list makes
                // Any throw and ends in 500.
                if (dto.DetalleLectura.Any())
                {
                    foreach (var item in dto.DetalleLectura)
                    {
                        string codigobarra = item.CODABR;
                        // Missing quantity or weight are sent as 0 rather than rejected.
                        int quantity = item.QUANTITY ?? 0;
                        decimal weight = item.WEIGHT ?? 0.0m;
                        // Setear runs once per item, and because of short-circuiting BOOLE1_ is
                        // only read when it succeeds; the barcode is used only with the flag on
                        // and a non-empty CODABR, otherwise PRODUCTID.
                        if (_entorno.PH.Setear("MAESTROAPI") && _entorno.PH.BOOLE1_ && !string.IsNullOrEmpty(codigobarra))
                        {
                            comproStock.AddArtFromAPI(item.SERIALID, quantity, weight, codigobarra);
                        }
                        else
                        {
                            comproStock.AddArtFromAPI(item.SERIALID, quantity, weight, item.PRODUCTID);
                        }
                    }
                }

                // Grabar returning 0 is treated as a failed save.
                if (comproStock.Grabar() == 0)
                {
                    MyLogger.logger.Error("No se pudo grabar el movimiento de stock.");
                    response.Success = false;
                    response.Error = new ErrorModelDTO
                    {
                        ErrorTitle = "Not Found",
                        StatusCode = 404,
                        Detail = "No se pudo grabar el movimiento de stock."
                    };
                }

                return response;
            }
            catch (Exception ex)
            {
                // The log keeps the exception and inner messages, while the caller gets only the
                // generic detail.
                MyLogger.logger.Error(ex, "Error al grabar el movimiento de stock." + ex.Message + ex.InnerException?.Message);
                ResponseModelDTO response = new ResponseModelDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        ErrorTitle = "Internal Server Error",
                        StatusCode = 500,
                        Detail = "Error al grabar el movimiento de stock."
                    }
                };
                return response;
            }

        }

        /// <summary>
        /// Builds and saves a non-accounting voucher dated today, tied to the environment's B2B
        /// account.
        /// </summary>
        internal ResponseModelDTO GrabarNoContable(Entorno _entorno, LecturaDTO dto)
        {
            try
            {
                ResponseModelDTO response = new ResponseModelDTO();
                BEComproNoCon comproNoCon = new BEComproNoCon(_entorno);
                comproNoCon.Codigo = _entorno.PH.TEXTO2_.Substring(_entorno.PH.TEXTO2_.Length - 3);
                _entorno.UseCase = _entorno.PH.TEXTO1_;
                // Unlike the stock path, the user's point of sale is used as is, with no fallback
                // when it is 0.
                comproNoCon.PtoVta = _entorno.Usuario.PTOVTA_;
                comproNoCon.Letra = _entorno.PH.MEMO1_;
                comproNoCon.Cab.FECHA_ = DateTime.Today;
                comproNoCon.Cab.MONEDA_ = comproNoCon.MonedaXDefecto;
                comproNoCon.Cab.OBSERV_ = dto.OBSERV;
                comproNoCon.Cab.COMPRO_ = comproNoCon.Codigo;
                comproNoCon.Cab.DEPOSI_ = _entorno.Usuario.DEPOSI_;
                comproNoCon.NroCuenta = _entorno.CuentaB2B.NUMINT_;
                comproNoCon.GetProximoNro();
                // NROCOM_ is copied before the Numero check, so a 0 number is already in the
                // header when the 404 is returned.
                comproNoCon.Cab.NROCOM_ = comproNoCon.NroComGrabacion;
                if (comproNoCon.Numero == 0)
                {
                    response.Success = false;
                    response.Error = new ErrorModelDTO
                    {
                        ErrorTitle = "Not Found",
                        StatusCode = 404,
                        Detail = "No se pudo setear el talonario."
                    };
                    MyLogger.logger.Error("No se pudo setear el talonario.");
                    return response;
                }

                if (dto.DetalleLectura.Any())
                {
                    foreach (var item in dto.DetalleLectura)
                    {
                        // The single StockHelper.Article is reused, so each item overwrites the
                        // previous code before Validar loads the unit compared below.
                        comproNoCon.StockHelper.Article.CODIGO_ = item.PRODUCTID;
                        comproNoCon.StockHelper.Article.Validar();
                        decimal? cantidadArticulo = 0.0m;
                        // When the article's unit matches MuestraColumnaEnUnidad the weight is the
                        // quantity; otherwise QUANTITY is converted to decimal, or left null.
                        if (comproNoCon.StockHelper.Article.UNIDAD_ == comproNoCon.MuestraColumnaEnUnidad)
                        {
                            cantidadArticulo = item.WEIGHT;
                        }
                        else
                        {
                            cantidadArticulo = item.QUANTITY != null ? item.QUANTITY.Value : (decimal?)null;
                        }

                        string codigoBarra = "";
                        if (_entorno.PH.Setear("MAESTROAPI") && _entorno.PH.BOOLE1_ && !string.IsNullOrEmpty(item.CODABR))
                        {
                            codigoBarra = item.CODABR;
                        }
                        else
                        {
                            codigoBarra = item.PRODUCTID;
                        }

                        // A null quantity makes the decimal cast throw, and a null WEIGHT throws
                        // on Value; both end in the catch with 500.
                        comproNoCon.AddArt(codigoBarra, (decimal)cantidadArticulo, 0, 0, 0, "", 0, 0, 0, false, 0, -999, comproNoCon.MuestraColumnaEnUnidad, 0, 0, 0, item.WEIGHT.Value, 0, 0);
                    }
                }
                // As in the stock path, a 0 result from Grabar is reported as 404 with the same
                // message.
                if (comproNoCon.Grabar() == 0)
                {
                    MyLogger.logger.Error("No se pudo grabar el movimiento de stock.");
                    response.Success = false;
                    response.Error = new ErrorModelDTO
                    {
                        ErrorTitle = "Not Found",
                        StatusCode = 404,
                        Detail = "No se pudo grabar el movimiento de stock."
                    };
                }

                return response;
            }
            catch (Exception ex)
            {
                // Only the fixed text is added to the log entry here; the exception details travel
                // in the exception argument.
                MyLogger.logger.Error(ex, "Error al grabar el movimiento de stock.");
                ResponseModelDTO response = new ResponseModelDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        ErrorTitle = "Internal Server Error",
                        StatusCode = 500,
                        Detail = "Error al grabar el movimiento de stock."
                    }
                };
                return response;
            }
        }
    }
}
