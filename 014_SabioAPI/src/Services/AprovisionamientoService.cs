/*
 * Records a stock provisioning movement that takes the read articles from a starting location and
 * sends them to a final one, within the session's company environment. AprovisionarAsync loads the
 * environment and sets the APIPOSTAPR parameter, whose fields give the movement voucher code, use
 * case, default point of sale and letter. It then validates the origin location to get its depot,
 * obtains the next voucher number, validates the destination, adds every read detail and saves
 * through Grabar. Each failing step logs, fills a ResponseModelDTO with Success false and an
 * ErrorModelDTO, and returns at once. Any exception becomes a 500.
 */
using BE_Comprobantes;
using SylaVel;
using Comunes;
using SabioAPI.Interfaces;
using QuataTia.DTOs.AprovisionamientoStock;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services
{
    /// <summary>
    /// Generador de aprovisionamiento de stock.
    /// </summary>
    public class AprovisionamientoService : IAprovisionamientoService
    {
        private readonly IEntornoManager _entornoManager;

        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _contextAccessor;

        public AprovisionamientoService(IEntornoManager entornoManager, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
        {
            _entornoManager = entornoManager;

            _contextAccessor = httpContextAccessor;
        }

        public async Task<ResponseModelDTO> AprovisionarAsync(EnviarAprovisionamientoRequestDTO dto)
        {

            ResponseModelDTO response = new();

            try
            {
                Entorno? entorno = await _entornoManager.ObtenerEntornoAsync(_contextAccessor.HttpContext);

                if(entorno is null)
                {
                    response.Success = false;

                    response.Error = new ErrorModelDTO { ErrorTitle = "Not Found", StatusCode = 404, Detail = "No se pudo obtener el entorno." };

                    MyLogger.logger.Error("No se pudo obtener el entorno del usuario.");

                    return response;
                }

                //apiPostAprovisionamiento
                if (!entorno.PH.Setear("APIPOSTAPR"))
                {
                    response.Success = false;

                    response.Error = new ErrorModelDTO { ErrorTitle = "Internal Server Error", StatusCode = 500, Detail = "No se pudo setear el parametro." };

                    MyLogger.logger.Error("No se pudo setear el Helper de Parametros.");

                    return response;
                }

                BEComproStock stockHelper = new(entorno);

                //codigo comprobante de movimiento de depósito
                stockHelper.Codigo = entorno.PH.TEXTO2_[^ 3..];

                entorno.UseCase = entorno.PH.TEXTO1_;

                // A missing FECHA makes this cast throw, which ends in the 500 branch.
                stockHelper.MovArticulos.FECHA_ = (DateTime)dto.aprovision.articulos.FECHA!;
                stockHelper.MovArticulos.COMPRO_ = stockHelper.Codigo;
                //contra comprobante tipo Remito
                stockHelper.ContraCom.Codigo = stockHelper.Com.CONTRA_;

                UBICACIONES_ART ubic = new(entorno)
                {
                    NUMERO_ = dto.aprovision.ubicacionInicial
                };

                //para agregar y grabar el movimiento se debe tener seleccionado el deposito original (si se hacen movimientos desde distintos depositos se deberan realizar dos llamadas del POST)
                if (ubic.Validar())
                {
                    stockHelper.MovArticulos.DEPOSI_ = ubic.DEPOSI_;
                }
                else
                {
                    response.Success = false;

                    response.Error = new ErrorModelDTO { ErrorTitle = "Not Found", StatusCode = 404, Detail = "No se pudo validar la ubicacion de origen."};

                    MyLogger.logger.Error("No se pudo validar la ubicacion de origen en AprovisionamientoService.");

                    return response;
                }

                stockHelper.MovArticulos.OBSERV_ = dto.aprovision.articulos.OBSERV;

                //punto de venta
                stockHelper.PtoVta = (entorno.Usuario.PTOVTA_ == 0) ? (short)entorno.PH.NUMER1_ : entorno.Usuario.PTOVTA_;

                stockHelper.Letra = entorno.PH.MEMO1_;

                // Runs once Codigo, PtoVta and Letra are assigned. A Numero still at 0 afterwards
                // is taken to mean there is no usable voucher book.
                stockHelper.GetProximoNro();

                if (stockHelper.Numero == 0)
                {
                    response.Success = false;

                    response.Error = new ErrorModelDTO { ErrorTitle = "Internal Server Error", StatusCode = 500, Detail = "No se pudo setear el talonario." };

                    MyLogger.logger.Error("No se pudo setear el talonario.");

                    return response;
                }
                
                // The same NroComGrabacion numbers this movement and, further below, the contra
                // voucher.
                stockHelper.MovArticulos.NROCOM_ = stockHelper.NroComGrabacion;

                UBICACIONES_ART ubi = new(entorno)
                {
                    NUMERO_ = dto.aprovision.ubicacionFinal
                };

                if (ubi.Validar())
                {
                    // The destination depot and location come from the final location, while the
                    // origin depot was set from the initial one above.
                    stockHelper.NroDepDest = (int)ubi.DEPOSI_;

                    stockHelper.UbicacionDestino = dto.aprovision.ubicacionFinal;

                    stockHelper.NroContraCom = stockHelper.NroComGrabacion;
                }
                else
                {
                    response.Success = false;

                    response.Error = new ErrorModelDTO { ErrorTitle = "Not Found", StatusCode = 404, Detail = "No se pudo validar la ubicacion de destino." };

                    MyLogger.logger.Error("No se pudo validar la ubicacion de destino en AprovisionamientoService.");

                    return response;
                }

                // With an empty detail list, nothing is added or saved and the response is
                // returned as first created.
                if (dto.aprovision.articulos.DetalleLectura?.Count != 0)
                {
                    foreach (var detalle in dto.aprovision.articulos.DetalleLectura!)
                    {
                        string? codigoArticulo = detalle.CODABR;
                        // Every detail is taken from the initial location, and a missing quantity
                        // or weight counts as 0.
                        int ubicacion = dto.aprovision.ubicacionInicial;
                        int cantidad = detalle.QUANTITY ?? default;
                        decimal peso = detalle.WEIGHT ?? default;

                        // Parametro Maestros Web Api setear codigo Interno CONSIDERE USO DE SERIE
                        if (entorno.PH.Setear("MAESTROAPI") && entorno.PH.BOOLE1_ && !string.IsNullOrEmpty(codigoArticulo))
                        {
                            stockHelper.AddArtFromAPI(
                                detalle.SERIALID,
                                cantidad,
                                peso,
                                codigoArticulo!,
                                ubicacion,
                                true
                            );
                        }
                        else
                        {
                            stockHelper.AddArtFromAPI(
                                detalle.SERIALID,
                                cantidad,
                                peso,
                                detalle.PRODUCTID!,
                                ubicacion,
                                true
                            );
                        }
                    }

                    response = Grabar(stockHelper);
                }
            }
            catch (Exception e)
            {
                // Any exception, including those from the casts and ranges above, is logged and
                // answered as a 500.
                MyLogger.logger.Error(e, "Error en AprovisionarAsync.");

                response.Success = false;

                response.Error = new ErrorModelDTO { ErrorTitle = "Internal Server Error", StatusCode = 500, Detail = "Error en AprovisionarAsync." };
            }

            return response;
        }

        private static ResponseModelDTO Grabar(BEComproStock stockHelper)
        {
            ResponseModelDTO response = new();

            // A Grabar result of 0 is reported as a failure with status 404. Any other result
            // leaves the response as newly created.
            if (stockHelper.Grabar() == 0)
            {
                MyLogger.logger.Error("No se pudo grabar el movimiento de stock.");

                response.Success = false;

                response.Error = new ErrorModelDTO { ErrorTitle = "Not Found", StatusCode = 404, Detail = "No se pudo grabar el movimiento de stock." };
            }

            return response;
        }
    }
}
