using Microsoft.AspNetCore.Http;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Estadisticas.Mov;
using System.Data;
using System.Globalization;

namespace SabioAPI.Services
{
    /// <summary>
    /// Estadísticas sobre movimientos históricos de ventas (<c>gen_movimi</c>): consulta agregada
    /// por dimensión (totalizada o mensualizada), detalle de líneas por grupo, opciones de filtro
    /// y ranking de artículos vendidos.
    /// </summary>
    public partial class EstadisticasMovService : ServiceErrorBase, IEstadisticasMovService
    {
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IHttpContextAccessor _contextAccessor;

        private const int TopeTurnos = 500;

        public EstadisticasMovService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _contextAccessor = httpContextAccessor;
        }

        public async Task<EstadisticasMovConsultaResponseDTO> ConsultarAsync(EstadisticasMovConsultaRequestDTO request)
        {
            try
            {
                EstadisticasMovModoFilas modoFilas = request.ModoFilas;
                // The top/bottom modes are refused for ItemMovimientoWMS. The exception is caught
                // below and comes back as a failure response, so the caller gets a message rather
                // than an HTTP error.
                if (modoFilas == EstadisticasMovModoFilas.MayorAMenor || modoFilas == EstadisticasMovModoFilas.MenorAMayor)
                {
                    if (request.Dimension == EstadisticasMovDimension.ItemMovimientoWMS)
                        throw new ArgumentException("No se puede utilizar el modo 'topN' o 'bottomN' en la dimensión ItemMovimientoWMS.");
                }

                // With no sales receipt codes, or no translated codes, there is nothing to filter
                // by, so the method answers "no data" before opening a connection.
                string? codcom = EstadisticasMovAnclaService.ObtenerCodComprobanteVentasPipeSeparado();
                if (string.IsNullOrWhiteSpace(codcom))
                    return new EstadisticasMovConsultaResponseDTO { Success = false, Message = "No hay datos para el periodo consultado." };

                string? codcomCruzado = EstadisticasMovService.TraducirCodComprobanteParaGenComGrupo(codcom);
                if (string.IsNullOrWhiteSpace(codcomCruzado))
                    return new EstadisticasMovConsultaResponseDTO { Success = false, Message = "No hay datos para el periodo consultado." };

                string? warning = null;
                List<string>? rubrosRequeridos = null;

                // Rubros pedidos por el filtro, si los hay.
                if (request.FiltrosRubro?.Codrub?.Length > 0)
                {
                    // The requested category codes are copied into a new list.
                    rubrosRequeridos = new List<string>(request.FiltrosRubro.Codrub);
                }

                using ISabioDbContext sabioDbContext = _sabioDbContextFactory.CreateUsingFactory("GEN");
                IDbConnection connection = sabioDbContext.GetConnection();

                List<MovProjection>? rows;
                rows = await ObtenerMovProjectionsAsync(
                                    connection,
                                    request.Periodos,
                                    codcomCruzado,
                                    request.NumeroComprobante,
                                    request.NumeroSucursal,
                                    rubrosRequeridos,
                                    request.FiltrosRubro?.Excluir,
                                    request.FiltrosVendedor?.Ids,
                                    request.FiltrosVendedor?.Etiquetas,
                                    tipoSerieVendedor: request.FiltrosVendedor?.TipoSerie);
                

                EstadisticasMovConsultaResponseDTO data;

                string? nombreArchivo = ModoArchivoLog.IsEnabled()
                ? Path.GetFileName(ModoArchivoLog.Current) : null;
    
                // An empty result is reported as Success = false, but the log file name is still
                // returned so the screen can show it.
                if (rows.Count == 0)
                {
                    data = new EstadisticasMovConsultaResponseDTO { Success = false, Message = $"No hay datos para el periodo consultado.", NumeroArchivo = nombreArchivo };
                    return data;
                }

                // When a receipt number is given, this branch wins over Mensualizado and the
                // totalized view, and no separate totals are queried.
                if (request.NumeroComprobante != null)
                {
                    data = RespuestaConNumeroComprobante(request, rows, warning);
                    if ((data.Filas == null || data.Filas.Count == 0) && (data.FilasMensualizado == null || data.FilasMensualizado.Count == 0))
                        data.Message = "No hay datos para el periodo consultado.";
                    data.NumeroArchivo = nombreArchivo;
                    return data;
                }

                if (request.Mensualizado)
                {
                    data = RespuestaMensualizadaDesdeProjection(request, rows, warning);
                    if (data.FilasMensualizado == null || data.FilasMensualizado.Count == 0)
                        data.Message = "No hay datos para el periodo consultado.";
                    else
                        data.Message = null;
                    data.NumeroArchivo = nombreArchivo;
                    return data;
                }

                // Totales calculados sin tope de filas.
                bool calcularRenta = request.TipoValor == EstadisticasMovTipoValor.ValorRentaBruta;
                // The gross amount is computed only when the value type is ValorRentaBruta, and it
                // is totalled as ValorTotalConIva; for every other value type MontoTotal ends up
                // as 0.
                decimal montoBruto = request.TipoValor == EstadisticasMovTipoValor.ValorRentaBruta
                    ? await TotalizarPorTipoValorAsync(
                        connection, request.Periodos, codcomCruzado, request.NumeroComprobante, request.NumeroSucursal, rubrosRequeridos, request.FiltrosRubro?.Excluir, request.FiltrosVendedor?.Ids, request.FiltrosVendedor?.Etiquetas, EstadisticasMovTipoValor.ValorTotalConIva, tipoSerieVendedor: request.FiltrosVendedor?.TipoSerie)
                    : 0m;
                // For ValorNetoSinIva the net total is taken with ValorTotalConIva; every other
                // value type is totalled with the requested type itself. These totals come from
                // their own queries, so they do not depend on how many grouped rows are returned.
                decimal montoNeto = request.TipoValor == EstadisticasMovTipoValor.ValorNetoSinIva
                    ? await TotalizarPorTipoValorAsync(
                        connection, request.Periodos, codcomCruzado, request.NumeroComprobante, request.NumeroSucursal, rubrosRequeridos, request.FiltrosRubro?.Excluir, request.FiltrosVendedor?.Ids, request.FiltrosVendedor?.Etiquetas, EstadisticasMovTipoValor.ValorTotalConIva, tipoSerieVendedor: request.FiltrosVendedor?.TipoSerie)
                    : await TotalizarPorTipoValorAsync(
                        connection, request.Periodos, codcomCruzado, request.NumeroComprobante, request.NumeroSucursal, rubrosRequeridos, request.FiltrosRubro?.Excluir, request.FiltrosVendedor?.Ids, request.FiltrosVendedor?.Etiquetas, request.TipoValor, tipoSerieVendedor: request.FiltrosVendedor?.TipoSerie);


                var data2 = RespuestaTotalizadaDesdeProjection(request, rows, warning, calcularRenta);

                // These assignments overwrite whatever totals the grouping produced, so the totals
                // block always reflects the separate totalling queries.
                data2.Totales.MontoTotal = montoBruto;
                data2.Totales.MontoNeto = montoNeto;

                if (data2.Filas == null || data2.Filas.Count == 0)
                    data2.Message = "No hay datos para el periodo consultado.";
                else
                    data2.Message = null;
                data2.NumeroArchivo = nombreArchivo;
                
                return data2;
            }
            catch (Exception ex)
            {
                return this.AddFailureException(new EstadisticasMovConsultaResponseDTO(), ex);
            }
        }

        /// <summary>
        /// Detalle de líneas de movimiento para el grupo elegido, con los mismos filtros
        /// (periodo, rubro, vendedor) que ConsultarAsync.
        /// </summary>
        public async Task<EstadisticasMovDetalleResponseDTO> ConsultarDetalleAsync(EstadisticasMovDetalleRequestDTO request)
        {
            try
            {
                string? codcom = EstadisticasMovAnclaService.ObtenerCodComprobanteVentasPipeSeparado();
                if (string.IsNullOrWhiteSpace(codcom))
                {
                    return new EstadisticasMovDetalleResponseDTO { Success = false, Message = "No hay datos para el periodo consultado." };
                }

                string? codcomCruzado = EstadisticasMovService.TraducirCodComprobanteParaGenComGrupo(codcom);
                if (string.IsNullOrWhiteSpace(codcomCruzado))
                {
                    return new EstadisticasMovDetalleResponseDTO { Success = false, Message = "No hay datos para el periodo consultado." };
                }

                List<string>? rubrosRequeridos = null;
                if (request.FiltrosRubro?.Codrub?.Length > 0)
                {
                    rubrosRequeridos = new List<string>(request.FiltrosRubro.Codrub);
                }

                List<MovProjection>? rows;
                string? datosIncompletos = null;


                using ISabioDbContext sabioDbContext = _sabioDbContextFactory.CreateUsingFactory("GEN");
                IDbConnection connection = sabioDbContext.GetConnection();

                rows = await ObtenerMovProjectionsAsync(
                                    connection,
                                    request.Periodos,
                                    codcomCruzado,
                                    request.NumeroComprobante,
                                    request.NumeroSucursal,
                                    rubrosRequeridos,
                                    request.FiltrosRubro?.Excluir,
                                    request.FiltrosVendedor?.Ids,
                                    request.FiltrosVendedor?.Etiquetas,
                                    tipoSerieVendedor: request.FiltrosVendedor?.TipoSerie);
            

                var detalle = FiltrarPorGrupoDetalle(rows, request);

                var data = new EstadisticasMovDetalleResponseDTO
                {
                    Success = true,
                    Lineas = detalle,
                    DatosIncompletos = datosIncompletos
                };

                if (data.Lineas == null || data.Lineas.Count == 0)
                    data.Message = "No hay datos para el periodo consultado.";
                else
                    data.Message = null;
                return data;
            }
            catch (Exception ex)
            {
                return this.AddFailureException(new EstadisticasMovDetalleResponseDTO(), ex);
            }
        }

        public async Task<EstadisticasMovOpcionesDTO> ObtenerOpcionesAsync()
        {
            var opciones = EstadisticasMovOpciones.Obtener();

            // Lista de nro_coddoc de comprobantes de venta, separada por '|'.
            string? nroCoddoc = EstadisticasMovService.ObtenerNroCoddocVentasPipeSeparado();

            // Códigos de artículos de venta (CSV) resueltos en el servidor.
            opciones.CodartVenta = await EstadisticasMovService.ObtenerCodigosArtVentaCsvAsync();

            // Without sales document codes, no sub-receipt options are built and the method
            // returns early. Sellers and seller types are then left as Obtener supplied them.
            if (string.IsNullOrWhiteSpace(nroCoddoc))
            {
                opciones.SubCompVentas = new List<EstadisticasMovSubCompItem>();
                return opciones;
            }

            try
            {
                using ISabioDbContext sabioDbContext = _sabioDbContextFactory.CreateUsingFactory("GEN");
                using NpgsqlCommand command = (NpgsqlCommand)sabioDbContext.GetConnection().CreateCommand();

                var parameters = new List<NpgsqlParameter>();
                // One typed parameter is created per code, as char(2), so the IN list has exactly
                // as many placeholders as tokens.
                string[] tokens = nroCoddoc.Split('|');
                for (int i = 0; i < tokens.Length; i++)
                {
                    string key = $"nrocoddoc{i}";
                    parameters.Add(new NpgsqlParameter { ParameterName = key, NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Char, Size = 2, Value = tokens[i] });
                }

                var placeholders = tokens.Select((_, i) => $"@nrocoddoc{i}");
                string query = $@"SELECT DISTINCT replace(nrocomori::text, ' ', '')::bigint AS nrocomori, nroremitor
                                      FROM gen_comprocoti
                                      WHERE tipo = 'M'
                                        AND nrocoddoc IN ({string.Join(",", placeholders)})
                                        AND (nroremitor) IS NOT NULL
                                        AND TRIM(CAST(nroremitor AS text)) IN ('142','144','150','153','156','176','181','183','417')";

                command.CommandText = query;
                // The timeout is in seconds: 600 allows up to ten minutes for this query.
                command.CommandTimeout = 600;
                command.Parameters.AddRange(parameters.ToArray());

                var comprobantesVentas = new List<long?>();
                using var sqlDataReader = await command.ExecuteReaderAsync();
                while (await sqlDataReader.ReadAsync())
                {
                    comprobantesVentas.Add(sqlDataReader.IsDBNull(0) ? null : sqlDataReader.GetInt64(0));
                }

                // Null origins are dropped. What remains are long values, so the interpolated list
                // holds only digits and commas.
                string joined = string.Join(",", comprobantesVentas.Where(c => c.HasValue));

                if (string.IsNullOrWhiteSpace(joined))
                {
                    opciones.SubCompVentas = new List<EstadisticasMovSubCompItem>();
                    return opciones;
                }

                var subComps = await EstadisticasMovService.ObtenerSubComposPorNroCoddocAsync(sabioDbContext.GetConnection());
                // First() throws when there are no sub-receipts. That exception lands in the catch
                // below, which empties the option lists.
                nroCoddoc = subComps.First().Nromovcont;
                // A non-numeric code becomes SQL NULL. IN (NULL) matches no row, which leads to
                // the fallback at the end of this block.
                string nroCoddocSql = long.TryParse(nroCoddoc, NumberStyles.Integer, CultureInfo.InvariantCulture, out long nroCoddocNum)
                    ? nroCoddocNum.ToString(CultureInfo.InvariantCulture)
                    : "NULL";
                        
                NpgsqlCommand command2 = (NpgsqlCommand)sabioDbContext.GetConnection().CreateCommand();
                command2.CommandTimeout = 600;
                command2.CommandText = $@"SELECT DISTINCT id, nrocoddoc FROM gen_genefac_doc 
                                        WHERE id IN ({joined}) AND nrocoddoc IN ({nroCoddocSql})";

                var jsonResult = await EjecutarStoredProcedureAsync(command2);
                var items = new List<EstadisticasMovSubCompItem>();
                foreach (var jsonText in jsonResult)
                {
                    if (jsonText == null) continue;
                    using var doc = System.Text.Json.JsonDocument.Parse(jsonText);
                    foreach (var doc2 in doc.RootElement.EnumerateArray())
                    {
                        // A missing or non-numeric id becomes 0.
                        long nromovcont = doc2.TryGetProperty("id", out var idProp) && idProp.ValueKind == System.Text.Json.JsonValueKind.Number ? idProp.GetInt64() : 0L;
                        items.Add(new EstadisticasMovSubCompItem
                        {
                            Nromovcont = nromovcont,
                            Desmovcont = subComps.Where(x => x.Nromovcont == nroCoddoc).First().Desmovcont ?? "",
                            Esuopering = subComps.Where(x => x.Nromovcont == nroCoddoc).First().Esuopering == true
                        });
                    }
                }
                // When the cross query yields nothing, every sub-receipt is offered with its own
                // number, description and flag. Any number that does not parse becomes 0.
                if (items.Count == 0)
                {
                    items = subComps.Select(x => new EstadisticasMovSubCompItem
                    {
                        Nromovcont = long.TryParse(x.Nromovcont, out long num) ? num : 0L,
                        Desmovcont = x.Desmovcont ?? "",
                        Esuopering = x.Esuopering == true
                    }).ToList();
                }
                opciones.SubCompVentas = items;

                // Lista completa de vendedores activos de la empresa.
                var vendedores = await EstadisticasMovService.ObtenerTodosLosVendedoresActivosAsync(sabioDbContext.GetConnection());
                // Duplicate seller ids are collapsed, keeping the first occurrence, and the list
                // is then sorted by description.
                opciones.VendedoresVentas = vendedores
                    .Select(v => new EstadisticasMovVendedorItem
                    {
                        Id = v.Numeric,
                        Descripcion = v.Descripcion ?? "",
                        Legajo = v.Legajo
                    })
                    .GroupBy(v => v.Id)
                    .Select(g => g.First())
                    .OrderBy(v => v.Descripcion)
                    .ToList();


                QueryUtils.ObjetoRetorno retorno = new QueryUtils.ObjetoRetorno();
                List<TipoVendedorItem> items3 = await retorno.ObtenerTipoVendedoresAsync();
                opciones.TipoVendedores = items3;
            }
            catch (Exception ex)
            {
                // On any failure the three lists are emptied, but CodartVenta, already loaded, is
                // kept and the options are still returned rather than an error.
                opciones.SubCompVentas = new List<EstadisticasMovSubCompItem>();
                opciones.VendedoresVentas = new List<EstadisticasMovVendedorItem>();
                opciones.TipoVendedores = new List<TipoVendedorItem>();
            }

            return opciones;
        }

        /// <summary>
        /// Ranking de los primeros <paramref name="top"/> grupos por monto total con IVA, con
        /// filtros opcionales y resta opcional de notas de crédito.
        /// </summary>
        public async Task<EstadisticasMovConsultaResponseDTO> ObtenerTopArticulosVendidosAsync(
            int? vendedorId,
            int top = 20,
            DateTime? fechaDesde = null,
            DateTime? fechaHasta = null,
            int? rubroId = null,
            int? marcaId = null,
            int? clienteId = null,
            bool restarNotasCredito = false,
            string? compExcluidos = null)
        {
            // Se mantiene la firma pública por compatibilidad con quien lo use.
            try
            {
                // The dimension here is fixed to Cliente.
                var dimensionAnterior = EstadisticasMovDimension.Cliente;

                var request = new EstadisticasMovConsultaRequestDTO
                {
                    Dimension = dimensionAnterior,
                    MetricaPrincipal = EstadisticasMovMetricaPrincipal.MontoTotalConIva,
                    RankingPor = EstadisticasMovRankingPor.TopTurnosPorFecha,
                    Turnos = top,
                    FormatoSalida = EstadisticasMovFormatoSalida.Plano,
                    Periodos = new PeriodoFiltroDTO
                    {
                        Fecha = fechaDesde.HasValue ? fechaDesde.Value.ToString("yyyyMMdd") : null,
                        FechaHasta = fechaHasta.HasValue ? fechaHasta.Value.ToString("yyyyMMdd") : null
                    },
                    FiltrosVendedor = vendedorId.HasValue
                        ? new FiltrosVendedorDTO { Ids = new List<int> { vendedorId.Value } }
                        : null,
                    FiltrosRubro = rubroId.HasValue
                        ? new FiltroCondicionDTO { Condicion = "=", Codrub = new[] { rubroId.Value.ToString() } }
                        : null,
                    FiltrosMarca = marcaId.HasValue
                        ? new FiltroCondicionDTO { Condicion = "=", Nummar = marcaId.Value }
                        : null,
                    FiltrosCliente = clienteId.HasValue
                        ? new FiltroCondicionDTO { Condicion = "=", Codcta = clienteId.Value.ToString() }
                        : null
                };

                // compExcluidos no se aplica a la dimensión cliente.
                string? compExcluidosEfectivo = dimensionAnterior == EstadisticasMovDimension.Cliente ? null : compExcluidos;
                (Dictionary<string, (int, string?, SqlValue)>? where, List<SqlValue>? parameters, string warn, List<string>? rubs) = await ProcesarFiltrosAsync(request, "gm", null);

                if (restarNotasCredito)
                {
                    decimal sumaSp = 0;
                    decimal sumaSpConIva = 0;
                    if (request.TipoValor == EstadisticasMovTipoValor.ValorRentaBruta)
                    {
                        sumaSp = await BelriZa.Daos.Repos.EstadisticasMovRepository.TotalizarPorTipoValorAsync(
                            _sabioDbContextFactory, request.Periodos, request.NumeroComprobante,
                            request.FiltrosVendedor?.Ids, where, EstadisticasMovTipoValor.ValorTotalConIva);
                        sumaSpConIva = sumaSp;
                    }
                    else
                    {
                        sumaSp = await BelriZa.Daos.Repos.EstadisticasMovRepository.TotalizarPorTipoValorAsync(
                            _sabioDbContextFactory, request.Periodos, request.NumeroComprobante,
                            request.FiltrosVendedor?.Ids, where, request.TipoValor);
                    }

                    decimal validacionConNota = request.TipoValor == EstadisticasMovTipoValor.ValorRentaBruta
                        ? sumaSpConIva
                        : sumaSp;
                    List<string> rubrosParaNC = rubs?.ToList() ?? new List<string>();
                    EstadisticasMovConsultaResponseDTO? respCNC = null;
                    bool calcularRentaParaNC = request.TipoValor == EstadisticasMovTipoValor.ValorRentaBruta;

                    // Credit notes are only queried, and only subtracted further down, when the
                    // reference total from the totalling query is exactly 0; any other value skips
                    // the subtraction.
                    if (validacionConNota == 0)
                    {
                        respCNC = await BelriZa.Daos.Repos.EstadisticasMovRepository.ConsultarAsync(
                            _sabioDbContextFactory, request, where, parameters ?? new List<SqlValue>(),
                            warn, rubrosParaNC, codcomNc: true, compExcluidos: compExcluidosEfectivo);
                    }

                    EstadisticasMovConsultaResponseDTO respSp = request.TipoValor == EstadisticasMovTipoValor.ValorRentaBruta
                        ? await BelriZa.Daos.Repos.EstadisticasMovRepository.ConsultarAsync(
                            _sabioDbContextFactory, request, where, parameters ?? new List<SqlValue>(), warn,
                            EstadisticasMovTipoValor.ValorTotalConIva, request.BonifiRaw)
                        : await BelriZa.Daos.Repos.EstadisticasMovRepository.ConsultarAsync(
                            _sabioDbContextFactory, request, where, parameters ?? new List<SqlValue>(), warn, request.TipoValor);

                    var filasSp = respSp.Filas ?? new List<EstadisticasMovFilaDTO>();

                    if (validacionConNota == 0)
                    {
                        Dictionary<long, decimal> dicCNC = new Dictionary<long, decimal>();
                        Dictionary<long, decimal> dicCNCconIVA = new Dictionary<long, decimal>();
                        if (respCNC?.Filas != null)
                        {
                            foreach (EstadisticasMovFilaDTO fila in respCNC.Filas)
                            {
                                long key = long.TryParse(fila.Numero, out long n) ? n : 0L;
                                // For ValorRentaBruta with a known nonzero cost, the credit note
                                // value is its absolute total minus that cost. For example, Total
                                // -150 with TotCos 100 gives 50. Otherwise it is just the absolute
                                // total. A non-numeric Numero maps to key 0, and a repeated key
                                // keeps the last row.
                                dicCNC[key] = (request.TipoValor != EstadisticasMovTipoValor.ValorRentaBruta || fila.TotCos == null || fila.TotCos == 0)
                                    ? Math.Abs(fila.Total)
                                    : Math.Abs(fila.Total) - fila.TotCos.Value;
                                dicCNCconIVA[key] = Math.Abs(fila.Total);
                            }
                        }

                        var filasFinales = new List<EstadisticasMovFilaDTO>();
                        foreach (EstadisticasMovFilaDTO filaSp in filasSp)
                        {
                            long key = long.TryParse(filaSp.Numero, out long n) ? n : 0L;
                            decimal valorCNC = dicCNC.TryGetValue(key, out decimal v) ? v : 0m;
                            decimal valorSp = filaSp.Total;
                            decimal restado = valorSp - valorCNC;

                            // Groups whose credit notes cancel or exceed the sale are dropped. For
                            // example, 1000 - 300 = 700 is kept, while 300 - 300 is not.
                            if (restado <= 0) continue;

                            filasFinales.Add(new EstadisticasMovFilaDTO
                            {
                                Numero = filaSp.Numero,
                                Nombre = filaSp.Nombre,
                                Total = Math.Round(restado, 2),
                                TotCos = filaSp.TotCos,
                                Rentab = calcularRentaParaNC
                                    ? (restado == 0 || filaSp.TotCos == null || filaSp.TotCos == 0
                                        ? filaSp.Rentab
                                        : Math.Round((restado / filaSp.TotCos.Value - 1m) * 100m, 2))
                                    : filaSp.Rentab,
                                Accion = filaSp.Accion,
                                CanCom = filaSp.CanCom,
                                CanArt = filaSp.CanArt,
                                TotalNc = dicCNCconIVA.TryGetValue(key, out decimal tncc) ? tncc : (decimal?)null
                            });
                        }

                        filasSp = filasFinales
                            .OrderByDescending(f => f.Total)
                            .Take(Math.Max(1, top))
                            .ToList();
                    }
                    else
                    {
                        filasSp = filasSp
                            .OrderByDescending(f => f.Total)
                            .Take(Math.Max(1, top))
                            .ToList();
                    }

                    // If subtraction or trimming leaves no rows, a "no data" failure is returned
                    // instead of an empty success.
                    if (filasSp.Count == 0)
                        return new EstadisticasMovConsultaResponseDTO { Success = false, Message = "No hay datos para el periodo consultado." };

                    respSp.Filas = filasSp;
                    // Totals are rebuilt from the trimmed rows, so they match only what is
                    // returned, not the whole period.
                    respSp.Totales = EstadisticasMovAgregador.RecalcularTotales(filasSp, calcularRentaParaNC);
                    return respSp;
                }

                return await BelriZa.Daos.Repos.EstadisticasMovRepository.ConsultarAsync(
                    _sabioDbContextFactory, request, where, parameters ?? new List<SqlValue>(), warn, request.TipoValor, request.BonifiRaw, compExcluidos: compExcluidosEfectivo);
            }
            catch (Exception ex)
            {
                var data = new EstadisticasMovConsultaResponseDTO();
                this.AddFailureException(data, ex);
                return data;
            }
        }

        /// <summary>
        /// Clave de agrupación en memoria por dimensión; en modo mensual incluye además el año y
        /// el mes de la fila.
        /// </summary>
        private static GrupoKey ObtenerGrupoKey(MovProjection r, EstadisticasMovDimension dim, bool mensual)
        {
            string numero;
            string nombre;
            switch (dim)
            {
                case EstadisticasMovDimension.Cliente:
                    (numero, nombre) = (r.Numcta?.ToString() ?? "0", r.Nomcta ?? "");
                    break;
                case EstadisticasMovDimension.Categoria:
                    (numero, nombre) = (r.Numcat?.ToString() ?? "0", r.Nomcat ?? "");
                    break;
                case EstadisticasMovDimension.Localidad:
                    (numero, nombre) = (r.Numloc?.ToString() ?? "0", r.Nomloc ?? "");
                    break;
                // Provider, currency and branch are used directly without a "0" fallback. Every
                // other dimension maps a null number to "0" and a null name to "".
                case EstadisticasMovDimension.Proveedor:
                    (numero, nombre) = (r.Numpro.ToString(), r.Nompro ?? "");
                    break;
                case EstadisticasMovDimension.Zona:
                    (numero, nombre) = (r.Numzon?.ToString() ?? "0", r.Nomzon ?? "");
                    break;
                case EstadisticasMovDimension.Actividad:
                    (numero, nombre) = (r.Numact?.ToString() ?? "0", r.Nomact ?? "");
                    break;
                case EstadisticasMovDimension.FormaPago:
                    (numero, nombre) = (r.Numfor?.ToString() ?? "0", r.Nomfor ?? "");
                    break;
                case EstadisticasMovDimension.Moneda:
                    (numero, nombre) = (r.Nummon.ToString(), r.Nommon ?? "");
                    break;
                case EstadisticasMovDimension.Vendedor:
                    (numero, nombre) = (r.Numven?.ToString() ?? "0", r.Nomven ?? "");
                    break;
                case EstadisticasMovDimension.Montador:
                    (numero, nombre) = (r.Numvpe?.ToString() ?? "0", r.Nomvpe ?? "");
                    break;
                case EstadisticasMovDimension.Articulo:
                    (numero, nombre) = (r.Codart, r.Desart ?? "");
                    break;
                case EstadisticasMovDimension.Rubro:
                    (numero, nombre) = (r.Numrub?.ToString() ?? "0", r.Nomrub ?? "");
                    break;
                case EstadisticasMovDimension.Subrubro:
                    (numero, nombre) = (r.Numsub?.ToString() ?? "0", r.Nomsub ?? "");
                    break;
                case EstadisticasMovDimension.TipoItem:
                    (numero, nombre) = (r.Numtim?.ToString() ?? "0", r.Nomtim ?? "");
                    break;
                case EstadisticasMovDimension.Responsabilidad:
                    (numero, nombre) = (r.Numres?.ToString() ?? "0", r.Nomres ?? "");
                    break;
                case EstadisticasMovDimension.Comprobante:
                    (numero, nombre) = (r.Codcom, r.Descom ?? "");
                    break;
                case EstadisticasMovDimension.Sucursal:
                    (numero, nombre) = (r.Numsuc.ToString(), r.Nomsuc ?? "");
                    break;
                case EstadisticasMovDimension.Depósito:
                    (numero, nombre) = (r.Numdep?.ToString() ?? "0", r.Nomdep ?? "");
                    break;
                case EstadisticasMovDimension.Marca:
                    (numero, nombre) = (r.Nummar?.ToString() ?? "0", r.Nommar ?? "");
                    break;
                case EstadisticasMovDimension.Modelo:
                    (numero, nombre) = (r.Nummod?.ToString() ?? "0", r.Nommod ?? "");
                    break;
                // Dimensions not listed here all fall into one group, "0", with an empty name.
                default:
                    (numero, nombre) = ("0", "");
                    break;
            }

            // Outside monthly mode Anio and Mes stay unset, so rows group by number and name
            // alone.
            if (!mensual)
                return new GrupoKey { Numero = numero, Nombre = nombre };

            return new GrupoKey { Numero = numero, Nombre = nombre, Anio = r.Fecha.Year, Mes = r.Fecha.Month };
        }

        /// <summary>
        /// Agrupación en memoria para la vista TOTALIZADA: cantidad de comprobantes, cantidad de
        /// artículos, total de la métrica y, si corresponde, costo y rentabilidad por grupo.
        /// </summary>
        private static List<EstadisticasMovFilaDTO> AgruparTotalizado(List<MovProjection> rows, EstadisticasMovDimension dim, EstadisticasMovValorMetrica metrica, bool calcularRenta)
        {
            return rows
                .GroupBy(r => ObtenerGrupoKey(r, dim, false))
                .Select(g =>
                {
                    // CanCom counts distinct Asient values in the group, so several lines of one
                    // receipt count once.
                    int canCom = g.Select(x => x.Asient).Distinct().Count();
                    decimal canArt = g.Sum(x => (decimal)(x.Cantid ?? 0));
                    decimal valor = g.Sum(x => ValorMetricaFila(x, metrica));
                    // Cost is summed only for VentaNetaConIva; other metrics leave TotCos null and
                    // Rentab null. Profitability example: value 1200 over cost 1000 gives (1.2 -
                    // 1) * 100 = 20.00.
                    decimal totCosParaRentabilidad = metrica == EstadisticasMovValorMetrica.VentaNetaConIva ? g.Sum(x => (decimal)(x.Totcos ?? 0)) : 0m;
                    // Rentab is null whenever rent calculation is off or the summed cost is 0,
                    // which avoids dividing by zero.
                    decimal? rentab = calcularRenta && totCosParaRentabilidad != 0
                        ? Math.Round((valor / totCosParaRentabilidad - 1m) * 100m, 2)
                        : (decimal?)null;
                    return new EstadisticasMovFilaDTO
                    {
                        Numero = g.Key.Numero,
                        Nombre = g.Key.Nombre,
                        CanCom = canCom,
                        CanArt = Math.Round(canArt, 2),
                        Total = Math.Round(valor, 2),
                        TotCos = metrica == EstadisticasMovValorMetrica.VentaNetaConIva ? Math.Round(totCosParaRentabilidad, 2) : (decimal?)null,
                        Rentab = rentab
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Arma la respuesta MENSUALIZADA agrupando en memoria por grupo/año/mes: valores por mes,
        /// total por grupo, totales por mes y orden por el total del grupo.
        /// </summary>
        private static EstadisticasMovConsultaResponseDTO ConstruirRespuestaMensualizado(
            EstadisticasMovConsultaRequestDTO request,
            List<MovProjection> rows,
            string? subtitulo)
        {
            var filas = rows
                .GroupBy(r => ObtenerGrupoKey(r, request.Dimension, true))
                .Select(g => new
                {
                    Numero = g.Key.Numero,
                    Nombre = g.Key.Nombre,
                    MesKey = FormatearMesKey(g.Key.Anio!.Value, g.Key.Mes!.Value),
                    Valor = g.Sum(x => ValorMetricaFila(x, request.ValorMetrica))
                })
                .ToList();

            // Month keys carry a four-digit year and a two-digit month, so ordering them as text
            // is chronological. For example, P_2024_09 sorts before P_2024_10.
            var columnasMes = filas.Select(g => g.MesKey).Distinct().OrderBy(k => k).ToList();

            var dicFilas = new Dictionary<(string Numero, string Nombre), EstadisticasMovMensualFilaDTO>();
            foreach (var fila in filas)
            {
                var key = (fila.Numero, fila.Nombre);
                if (!dicFilas.TryGetValue(key, out var dto))
                {
                    dto = new EstadisticasMovMensualFilaDTO { Numero = fila.Numero, Nombre = fila.Nombre };
                    dicFilas[key] = dto;
                }
                dto.ValoresPorMes[fila.MesKey] = Math.Round(fila.Valor, 2);
                // The group total is re-added from the rounded monthly values each time a month is
                // added, so it equals the sum of what is shown.
                dto.Total = Math.Round(dto.ValoresPorMes.Values.Sum(), 2);
            }

            var filasMensualizadas = dicFilas.Values.ToList();
            filasMensualizadas = OrdenarYLimitarMensual(filasMensualizadas, request.ModoFilas, request.CantidadFilas);

            // Monthly totals are taken after the row limit, so they cover only the rows kept.
            // Month columns still include months seen only in rows that were cut.
            var totalesPorMes = columnasMes.ToDictionary(k => k, k => filasMensualizadas.Sum(f => f.ValoresPorMes.TryGetValue(k, out var v) ? v : 0m));
            return new EstadisticasMovConsultaResponseDTO
            {
                Success = true,
                FilasMensualizado = filasMensualizadas,
                ColumnasMes = columnasMes,
                TotalesPorMes = totalesPorMes,
                Totales = new EstadisticasMovTotalesDTO { MontoTotal = filasMensualizadas.Sum(f => f.Total) },
                Subtitulo = subtitulo
            };
        }

        private static string FormatearMesKey(int anio, int mes)
        {
            // For example, year 2024 and month 3 give P_2024_03.
            return $"P_{anio}_{mes:D2}";
        }

        private static List<EstadisticasMovFilaDTO> OrdenarYLimitar(
            List<EstadisticasMovFilaDTO> filas,
            EstadisticasMovModoFilas modo,
            int cantidad)
        {
            IEnumerable<EstadisticasMovFilaDTO> q = modo == EstadisticasMovModoFilas.MenorAMayor
                ? filas.OrderBy(f => f.Total)
                : filas.OrderByDescending(f => f.Total);

            // Only the two ranked modes cut the list. Any other mode returns every row, ordered
            // from highest to lowest total.
            if (modo == EstadisticasMovModoFilas.MayorAMenor || modo == EstadisticasMovModoFilas.MenorAMayor)
            {
                q = q.Take(cantidad);
            }

            return q.ToList();
        }

        private static List<EstadisticasMovMensualFilaDTO> OrdenarYLimitarMensual(
            List<EstadisticasMovMensualFilaDTO> filas,
            EstadisticasMovModoFilas modo,
            int cantidad)
        {
            IEnumerable<EstadisticasMovMensualFilaDTO> q = modo == EstadisticasMovModoFilas.MenorAMayor
                ? filas.OrderBy(f => f.Total)
                : filas.OrderByDescending(f => f.Total);

            if (modo == EstadisticasMovModoFilas.MayorAMenor || modo == EstadisticasMovModoFilas.MenorAMayor)
            {
                q = q.Take(cantidad);
            }

            return q.ToList();
        }

        private static decimal ValorMetricaFila(MovProjection r, EstadisticasMovValorMetrica metrica)
        {
            // Total is used when it is present and nonzero, otherwise Monto. For example, Total
            // null and Monto 80 give 80. A missing quantity or net counts as 0.
            return ValorMetrica((decimal)(r.Cantid ?? 0), (decimal)(r.Neto ?? 0), (decimal)((r.Total is not null && r.Total != 0) ? r.Total : (r.Monto ?? 0)), metrica);
        }

        private static decimal ValorMetrica(decimal cantid, decimal neto, decimal total, EstadisticasMovValorMetrica metrica)
        {
            return metrica switch
            {
                EstadisticasMovValorMetrica.VentaNetaConIva => neto,
                EstadisticasMovValorMetrica.CantidadIngresadaEnComprobante => cantid,
                EstadisticasMovValorMetrica.Total => total,
                _ => total
            };
        }
    }
}
