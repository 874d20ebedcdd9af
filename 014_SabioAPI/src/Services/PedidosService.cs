/*
 * Runs the order-picking operations for the user behind the current HTTP request. It lists order
 * headers in a configured state and date window, checks that an order can be taken, loads and
 * claims an order's lines, sets line and header states, reads serials, and releases claimed lines.
 * Most methods resolve an Entorno from the request, build a BEStock on it, make one query or
 * update call, and map any DataTable result into DTO lists through the private converters at the
 * end. CheckearPedidoAsync instead reads configuration by the user's alias and queries the
 * database context directly. Each public method catches exceptions and reports failure inside its
 * response object instead of throwing.
 */
using System.Data;
using SylaVel;
using BE_Stock;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Pedidos;
using SabioDbContext;
using MyLogger = Comunes.MyLogger;

namespace SabioAPI.Services
{
    public class PedidosService : ServiceErrorBase, IPedidosService, IDisposable
    {
        /// <summary>
        /// Injected collaborators. The HTTP context accessor is read on every call, so each method
        /// works against the identity of the request in progress rather than anything stored on the
        /// service.
        /// </summary>
        private readonly IHttpContextAccessor httpContextAccessor;
        private readonly IEntornoManager _entornoManager;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly ISistemaConfigService _sistemaConfigService;
        /// <summary>
        /// Set once by Dispose(true) so that repeated Dispose calls do nothing further.
        /// </summary>
        private bool _disposed = false;

        public PedidosService(IHttpContextAccessor _httpContextAccessor, IEntornoManager entornoManager, ISabioDbContextFactory sabioDbContextFactory, ISistemaConfigService sistemaConfigService)
        {
            httpContextAccessor = _httpContextAccessor;
            _entornoManager = entornoManager;
            _sabioDbContextFactory = sabioDbContextFactory;
            _sistemaConfigService = sistemaConfigService;
        }

        /// <summary>
        /// Returns the order headers whose state and date range come from the PEDPICKING
        /// environment parameter. If the environment is missing, the parameter can't be set, no row
        /// comes back, or an exception occurs, the response carries an error instead of Pedidos.
        /// </summary>
        public async Task<ObtenerCabeceraPedidosResponseDTO> ObtenerCabeceraPedidosAsync()
        {
            ObtenerCabeceraPedidosResponseDTO response = new ObtenerCabeceraPedidosResponseDTO();
            BEStock? be = null;
            DataTable? dt = null;
            try
            {
                // A null environment means the request could not be tied to a user environment.
                // The method stops with an unauthorized error before any BEStock is built.
                Entorno? entorno = await _entornoManager.ObtenerEntornoAsync(httpContextAccessor.HttpContext);

                if (entorno == null)
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateUnauthorizedError(null);
                    return response;
                }

                be = new BEStock(entorno);
                // PH must be loaded with PEDPICKING before NUMER1_, NUMER2_ and TEXTO1_ are read
                // below. If Setear fails, the method logs the failure and returns a parameter
                // error.
                if (!entorno.PH.Setear("PEDPICKING"))
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateParameterError("Error al setear los parametros del entorno en el servicio de los pedidos(PedidosService)");
                    MyLogger.logger.Error("Error al setear los parametros del entorno en el servicio de los pedidos(PedidosService)");
                    return response;
                }

                // ESTADO filters by the configured state. The window runs from NUMER2_ days before
                // now to now, both in UTC. For example, NUMER2_ = 7 at 2024-01-10 12:00 UTC gives
                // FECDES = 2024-01-03 12:00 and FECHAS = 2024-01-10 12:00.
                Dictionary<string, object> parametros = new Dictionary<string, object>
                {
                    { "ESTADO", entorno.PH.NUMER1_ },
                    { "FECDES", DateTime.UtcNow.AddDays(-((double)entorno.PH.NUMER2_)) },
                    { "FECHAS", DateTime.UtcNow }
                };

                dt = be.ConsultarPedidos(parametros, false, entorno.PH.TEXTO1_, null, 0, 0);
                // A null table and an empty table both fall to the not-found branch, because the
                // null-conditional comparison is false for null.
                if (dt?.Rows.Count > 0)
                {
                    response.Pedidos = DataTableToPedidoDTOList(dt);
                    return response;
                }
                else
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateNotFoundError("el metodo de ConsultarPedidos() no devolvió ningun registro.");
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError("Se produjo una excepcion al intentar consumir el service de pedidos.", ex);
                MyLogger.logger.Error("Se produjo una excepcion al intentar obtener los pedidos en el servicio de los pedidos(PedidosService): " + ex.Message);
                return response;
            }
            finally
            {
                // Runs on every exit path, including the early returns. A failure while disposing
                // the table is only logged as a warning, so it can't replace the response already
                // being returned.
                try
                {
                    dt?.Dispose();
                    be = null;
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning("Error al liberar recursos en ObtenerCabeceraPedidosAsync: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Checks that an order exists with the internal number pedidoID and the state configured
        /// in PEDPICKING. Unlike the other methods, it uses the alias claim and the database
        /// context instead of the Entorno and BEStock.
        /// </summary>
        public async Task<QuataTia.DTOs.DTOModels.ResponseModelDTO> CheckearPedidoAsync(int pedidoID)
        {
            QuataTia.DTOs.DTOModels.ResponseModelDTO response = new QuataTia.DTOs.DTOModels.ResponseModelDTO();

            try
            {
                // The alias is taken from the "Alias" claim and lower-cased. The same lowered
                // value keys both the parameter lookup and the database context, so two aliases
                // that differ only in case resolve the same way.
                string? alias = httpContextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { ErrorTitle = "Unauthorized", StatusCode = 401, Detail = "No se pudo obtener el entorno del usuario. Asegúrese de que el usuario esté autenticado." };
                    return response;
                }

                var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
                // A missing PEDPICKING entry and a null entry are both treated as a configuration
                // error.
                if (!parametros.TryGetValue("PEDPICKING", out var pedPicking) || pedPicking == null)
                {
                    response.Success = false;
                    response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { ErrorTitle = "Error", StatusCode = 0, Detail = "Error al setear los parametros del entorno en el servicio de los pedidos(PedidosService)" };
                    MyLogger.logger.Error("Error al intentar setear los datos del parametro PEDPICKING en CheckPedidoAsync()-PedidosService().");
                    return response;
                }
                // A null Numer1 becomes state 0. The value is then narrowed to short to match the
                // Estado column it is compared with.
                short estado = (short)pedPicking.Numer1.GetValueOrDefault();

                // A context is created for this alias and disposed when the using block ends, so
                // no context outlives this call.
                using (var _dbContext = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // AsNoTracking with AnyAsync only tests for existence. No entity is loaded or
                    // tracked. The order must match both the number and the configured state.
                    bool existe = await _dbContext.Movnocontables.AsNoTracking()
                        .AnyAsync(x => x.Numint == pedidoID &&
                                (x.Estado == estado));

                    if (existe)
                    {
                        // On success the response is returned as constructed, with no fields set
                        // here.
                        return response;
                    }
                    else
                    {
                        response.Success = false;
                        response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { ErrorTitle = "Not Found", StatusCode = 404, Detail = "El pedido no existe o no esta disponible para tomar." };
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { ErrorTitle = "Error", StatusCode = 0, Detail = "Se produjo una excepcion al intentar consumir el service de pedidos." };
                MyLogger.logger.Error("Se produjo una excepcion al intentar chequear el pedido en el servicio de los pedidos(PedidosService)" + ex.Message);
                return response;
            }
        }

        /// <summary>
        /// Loads an order's lines and moves each one to EnProceso on behalf of the current user.
        /// When the WMSPREPAR flag is on, each line's requested quantity is first replaced with its
        /// quantity to prepare.
        /// </summary>
        public async Task<ObtenerDetallePedidoResponseDTO> ObtenerDetallePedidoAsync(int pedidoID)
        {
            ObtenerDetallePedidoResponseDTO response = new ObtenerDetallePedidoResponseDTO();
            BEStock? be = null;
            DataTable? dt = null;

            try
            {
                Entorno? entorno = await _entornoManager.ObtenerEntornoAsync(httpContextAccessor.HttpContext);

                if (entorno == null)
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateUnauthorizedError(null);
                    return response;
                }

                bool wmspreparFlag = false;
                string? alias = httpContextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                // Without an alias, the parameter lookup is skipped and the flag stays false. The
                // method still continues, because the environment was already resolved.
                if (!string.IsNullOrEmpty(alias))
                {
                    var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
                    if (parametros.TryGetValue("WMSPREPAR", out var wmsPrepar) && wmsPrepar?.Boole1 == true)
                        wmspreparFlag = true;
                }

                be = new BEStock(entorno);

                // Reads the lines of pedidoID. The returned rows are what
                // DataTableToDetallePedidoDTOList expects, since it reads columns such as PREPAR,
                // POSICION and HILO.
                dt = be.ConsultarDetallePedidos(pedidoID, "", 0, 0, 0, true);
                if (dt?.Rows.Count > 0)
                {
                    response.DetallePedido = DataTableToDetallePedidoDTOList(dt);

                    var lineasNoTomadas = new List<DetallePedidoDTO>();
                    foreach (var detalle in response.DetallePedido)
                    {
                        // CantAPreparar may be null, and in that case CantPedida becomes null too.
                        if (wmspreparFlag)
                            detalle.CantPedida = detalle.CantAPreparar;
                        // Every line is attempted even after a failure. Failed lines are collected
                        // instead of stopping the loop, so some lines can already be EnProceso
                        // when the error response is returned. A quantity of 0 is passed because
                        // nothing has been prepared yet.
                        if (!be.CambiarEstadoLineasTomadas(detalle.Numint, (short)EstadosLineas.EnProceso, entorno.Usuario.NUMERO_, 0))
                            lineasNoTomadas.Add(detalle);
                    }

                    // Any failed line turns the whole response into a 500 error. DetallePedido is
                    // left filled with all the lines, including those that were claimed.
                    if (lineasNoTomadas.Any())
                    {
                        response.Success = false;
                        response.Error = ServiceErrorBase.CreateGenericError("Error al cambiar el estado de las lineas del pedido.", null, 500);
                        MyLogger.logger.Error($"Error al cambiar el estado de {lineasNoTomadas.Count} líneas del pedido {pedidoID} en ObtenerDetallePedidoAsync()-PedidosService().");
                        return response;
                    }

                    return response;

                }
                else
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateNotFoundError("el metodo de ConsultarDetallePedidos() no devolvió ningun registro.");
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError("Se produjo una excepcion al intentar consumir el service de pedidos.", ex);
                MyLogger.logger.Error($"Se produjo una excepcion al intentar obtener los detalles del pedido {pedidoID}: {ex.Message}");
                return response;
            }
            finally
            {
                try
                {
                    dt?.Dispose();
                    be = null;
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning("Error al liberar recursos en ObtenerDetallePedidoAsync: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Records the outcome of one picked line. specialState selects the final line state, and
        /// CantPreparada is passed as the prepared quantity together with the line's serialized
        /// products.
        /// </summary>
        public async Task<QuataTia.DTOs.DTOModels.ResponseModelDTO> CambiarEstadoLinea(DetallePedidoDTO lineaPreparada, int specialState = 0)
        {
            QuataTia.DTOs.DTOModels.ResponseModelDTO response = new QuataTia.DTOs.DTOModels.ResponseModelDTO();
            BEStock? be = null;

            try
            {
                Entorno? entorno = await _entornoManager.ObtenerEntornoAsync(httpContextAccessor.HttpContext);

                if (entorno == null)
                {
                    return new() 
                    { 
                        Success = false, 
                        Error = ServiceErrorBase.CreateUnauthorizedError("No se pudo obtener el entorno. Token inválido o sesión expirada.")
                    };
                }

                be = new BEStock(entorno);

                // Here 1 maps to Skipeado (3) and 2 maps to SinStock (4). Every other value,
                // including the default 0, maps to Terminado (2). For example, specialState = 2
                // stores 4.
                short estado = specialState switch
                {
                    1 => (short)EstadosLineas.Skipeado,
                    2 => (short)EstadosLineas.SinStock,
                    _ => (short)EstadosLineas.Terminado
                };

                // A null prepared quantity is sent as 0.
                int req = lineaPreparada.CantPreparada.GetValueOrDefault();

                if (!be.CambiarEstadoLineasTomadas(lineaPreparada.Numint, estado, entorno.Usuario.NUMERO_, req, lineaPreparada.productosSerializados))
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateGenericError("Error al cambiar el estado de las lineas del pedido.", null, 500);
                    // The log line carries the line number, order, product code and the raw
                    // specialState, not the mapped state, so the failing call can be traced.
                    MyLogger.logger.Error($"Error al intentar cambiar el estado de la linea {lineaPreparada.Numint} " +
                        $"Pedido: {lineaPreparada.Pedido}, Código: {lineaPreparada.Codigo}, " +
                        $"Estado: {specialState} en CambiarEstadoLinea()-PedidosService().");
                    return response;
                }

                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError("Se produjo una excepcion al intentar consumir el service de pedidos.", ex);
                MyLogger.logger.Error($"Se produjo una excepcion al intentar cambiar el estado de las lineas del pedido {lineaPreparada.Pedido}: {ex.Message}");
                return response;
            }
            finally
            {
                be = null;
            }
        }

        /// <summary>
        /// Returns the serial rows that BEStock reports for pedidoID, mapped to SerialDTO. When
        /// there are no rows, the response carries a not-found error instead.
        /// </summary>
        public async Task<ObtenerSerialesResponseDTO> ObtenerSeriales(int pedidoID)
        {
            ObtenerSerialesResponseDTO response = new ObtenerSerialesResponseDTO();
            BEStock? be = null;
            DataTable? dt = null;

            try
            {
                Entorno? entorno = await _entornoManager.ObtenerEntornoAsync(httpContextAccessor.HttpContext);

                if (entorno == null)
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateUnauthorizedError(null);
                    return response;
                }

                be = new BEStock(entorno);
                dt = be.ConsultarConSeriales(pedidoID);
                if (dt?.Rows.Count > 0)
                {
                    response.Seriales = DataTableToSerialDTOList(dt);
                    return response;
                }
                else
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateNotFoundError("el metodo de ConsultarConSeriales() no devolvió ningun registro.");
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError("Se produjo una excepcion al intentar consumir el service de pedidos.", ex);
                MyLogger.logger.Error($"Se produjo una excepcion al intentar obtener los seriales del pedido {pedidoID}: {ex.Message}");
                return response;
            }
            finally
            {
                try
                {
                    // The table is cleared before it is disposed. Both calls sit inside the
                    // guarded block, so a failure in either one only produces a warning.
                    dt?.Clear();
                    dt?.Dispose();
                    be = null;
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning("Error al liberar recursos en ObtenerSeriales: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Asks BEStock to change the state of the order header for pedidoid. The target state is
        /// not chosen here, only the order number is passed, and a false result becomes a 500
        /// error.
        /// </summary>
        public async Task<QuataTia.DTOs.DTOModels.ResponseModelDTO> CambioEstadoCabecera(int pedidoid)
        {
            QuataTia.DTOs.DTOModels.ResponseModelDTO response = new QuataTia.DTOs.DTOModels.ResponseModelDTO();
            BEStock? be = null;

            try
            {
                Entorno? entorno = await _entornoManager.ObtenerEntornoAsync(httpContextAccessor.HttpContext);

                if (entorno == null)
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateUnauthorizedError(null);
                    return response;
                }

                be = new BEStock(entorno);

                if (!be.CambiarEstadoPedido(pedidoid))
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateGenericError("Error al cambiar el estado de la cabecera del pedido.", null, 500);
                    MyLogger.logger.Error($"Error al intentar cambiar el estado de la cabecera del pedido {pedidoid} en CambioEstadoCabecera()-PedidosService().");
                    return response;
                }

                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError("Se produjo una excepcion al intentar consumir el service de pedidos.", ex);
                MyLogger.logger.Error($"Se produjo una excepcion al intentar cambiar el estado de la cabecera del pedido {pedidoid}: {ex.Message}");
                return response;
            }
            finally
            {
                be = null;
            }
        }

        /// <summary>
        /// Returns each given line to Pendiente with quantity 0 and no serial list, releasing lines
        /// that were claimed as EnProceso.
        /// </summary>
        public async Task<QuataTia.DTOs.DTOModels.ResponseModelDTO> CancelarLineasTomadas(List<DetallePedidoDTO> lineasCanceladas)
        {
            QuataTia.DTOs.DTOModels.ResponseModelDTO response = new QuataTia.DTOs.DTOModels.ResponseModelDTO();
            BEStock? be = null;

            try
            {
                // A null or empty list is rejected before the environment is resolved, so such a
                // call never builds a BEStock.
                if (lineasCanceladas == null || !lineasCanceladas.Any())
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateGenericError("No se proporcionaron líneas para cancelar.", null, 500);
                    return response;
                }

                Entorno? entorno = await _entornoManager.ObtenerEntornoAsync(httpContextAccessor.HttpContext);

                if (entorno == null)
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateUnauthorizedError(null);
                    return response;
                }

                be = new BEStock(entorno);

                var lineasFallidas = new List<DetallePedidoDTO>();
                // All lines are attempted even after a failure, so a partial result leaves the
                // successful lines in Pendiente.
                foreach (var linea in lineasCanceladas)
                {
                    if (!be.CambiarEstadoLineasTomadas(linea.Numint, (short)EstadosLineas.Pendiente, entorno.Usuario.NUMERO_, 0, null))
                        lineasFallidas.Add(linea);
                }

                if (lineasFallidas.Any())
                {
                    response.Success = false;
                    // The message counts failures against the total. For example, 2 failures out
                    // of 5 lines yields "Error al cambiar el estado de 2 de 5 lineas del pedido.",
                    // and the log lists the failing Numint values separated by commas.
                    response.Error = ServiceErrorBase.CreateGenericError($"Error al cambiar el estado de {lineasFallidas.Count} de {lineasCanceladas.Count} lineas del pedido.", null, 500);
                    MyLogger.logger.Error($"Error al intentar cambiar el estado de {lineasFallidas.Count} líneas en CancelarLineasTomadas()-PedidosService(). " +
                        $"Líneas fallidas: {string.Join(", ", lineasFallidas.Select(l => l.Numint))}");
                    return response;
                }

                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError("Se produjo una excepcion al intentar consumir el service de pedidos.", ex);
                MyLogger.logger.Error("Se produjo una excepcion al intentar cancelar las lineas del pedido: " + ex.Message);
                return response;
            }
            finally
            {
                be = null;
            }
        }

        /// <summary>
        /// Maps each header row to a PedidoDTO in table order. Numeric and date columns map DBNull
        /// to null. Text columns go through ToString, which turns DBNull into an empty string. A
        /// missing column throws, and the calling method's catch turns that into a generic error.
        /// </summary>
        private static List<PedidoDTO> DataTableToPedidoDTOList(DataTable dt)
        {
            List<PedidoDTO> retVal = new List<PedidoDTO>();
            foreach (DataRow row in dt.Rows)
            {
                retVal.Add(new PedidoDTO
                {
                    Numint = row["NUMINT"] != DBNull.Value ? Convert.ToInt32(row["NUMINT"]) : null,
                    Fecha = row["FECHA"] != DBNull.Value ? Convert.ToDateTime(row["FECHA"]) : null,
                    Hora = row["HORA"] != DBNull.Value ? Convert.ToDateTime(row["HORA"]) : null,
                    Compro = row["COMPRO"]?.ToString() ?? "",
                    Nrocom = row["NROCOM"]?.ToString() ?? "",
                    Lineas = row["LINEAS"] != DBNull.Value ? Convert.ToInt32(row["LINEAS"]) : null,
                    Productos = row["PRODUCTOS"] != DBNull.Value ? Convert.ToInt32(row["PRODUCTOS"]) : null,
                    Estado = row["ESTADO"]?.ToString()
                });
            }

            return retVal;
        }

        /// <summary>
        /// Maps detail rows in table order. Orden is the 1-based position of the row, so the first
        /// row gets 1 and the third gets 3. Unlike the other nullable numbers, a DBNull NUMINT
        /// becomes 0, so a line with no number would still be sent to the state-change calls with
        /// Numint 0.
        /// </summary>
        private static List<DetallePedidoDTO> DataTableToDetallePedidoDTOList(DataTable dt)
        {
            List<DetallePedidoDTO> retVal = new List<DetallePedidoDTO>();
            int orden = 0;
            foreach (DataRow row in dt.Rows)
            {
                retVal.Add(new DetallePedidoDTO
                {
                    Numint = row["NUMINT"] != DBNull.Value ? Convert.ToInt32(row["NUMINT"]) : 0,
                    Orden = ++orden,
                    CantPedida = row["CANTID"] != DBNull.Value ? Convert.ToInt32(row["CANTID"]) : null,
                    CantAPreparar = row["PREPAR"] != DBNull.Value ? Convert.ToInt32(row["PREPAR"]) : null,
                    Serial = row["SERIAL"]?.ToString() ?? "",
                    Codigo = row["CODART"]?.ToString() ?? "",
                    Descri = row["DESCRI"]?.ToString() ?? "",
                    UbiProducto = row["POSICION"]?.ToString() ?? "",
                    Pedido = row["NUMERO"] != DBNull.Value ? Convert.ToInt32(row["NUMERO"]) : null,
                    Estado = row["ESTADO"]?.ToString() ?? "",
                    CodigoUbi = row["UBICOD"]?.ToString() ?? "",
                    Hilo = row["HILO"] != DBNull.Value ? Convert.ToInt32(row["HILO"]) : null,
                });
            }

            return retVal;
        }

        /// <summary>
        /// Maps serial rows. A DBNull NROSER becomes 0 and a DBNull STKFIS becomes 0 as a decimal,
        /// so no field of the DTO is ever null.
        /// </summary>
        private static List<SerialDTO> DataTableToSerialDTOList(DataTable dt)
        {
            List<SerialDTO> retVal = new List<SerialDTO>();
            foreach (DataRow row in dt.Rows)
            {
                retVal.Add(new SerialDTO
                {
                    NROSER = row["NROSER"] != DBNull.Value ? Convert.ToInt32(row["NROSER"]) : 0,
                    CODART = row["CODART"]?.ToString() ?? "",
                    SERIAL = row["SERIAL"]?.ToString() ?? "",
                    STKFIS = row["STKFIS"] != DBNull.Value ? Convert.ToDecimal(row["STKFIS"]) : 0
                });
            }

            return retVal;
        }

        /// <summary>
        /// Only records that disposal happened. No field is released here, and a call with
        /// disposing false changes nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    this._disposed = true;
                }
            }
        }

        /// <summary>
        /// Follows the standard dispose pattern. SuppressFinalize tells the runtime that no
        /// finalization is needed once Dispose has run.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Line states as they are stored. Each value is cast to short before it is passed to
        /// CambiarEstadoLineasTomadas. Detail loading sets EnProceso, CambiarEstadoLinea sets
        /// Terminado, Skipeado or SinStock, and cancellation sets Pendiente.
        /// </summary>
        private enum EstadosLineas : int
        {
            Pendiente = 0,
            EnProceso = 1,
            Terminado = 2,
            Skipeado = 3,
            SinStock = 4,
        }
    }
}
