/*
 * Builds two sales statistics answers from movement data: the lines behind one chosen group, and a
 * ranking of the top groups by total with VAT. The detail path resolves the sales voucher codes
 * and translates them for the group query. It then loads movement projections from the "GEN"
 * context with the period, voucher, branch, rubro and vendedor filters, and narrows them to the
 * requested group. The ranking path builds a consultation request with a fixed Cliente dimension
 * and turns it into SQL conditions through ProcesarFiltrosAsync. It then either returns the
 * repository query directly, or merges a credit-note query into the sales rows by group number,
 * keeps the top N and rebuilds the totals. Both methods catch any exception and return it inside a
 * failure response instead of throwing.
 */
using Microsoft.AspNetCore.Http;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Estadisticas.Mov;
using System.Data;
using System.Globalization;

namespace SabioAPI.Services
{
    public partial class EstadisticasMovService
    {
        /// <summary>
        /// Detalle de líneas de movimiento para el grupo elegido, con los mismos filtros
        /// (periodo, rubro, vendedor) que ConsultarAsync.
        /// </summary>
        public async Task<EstadisticasMovDetalleResponseDTO> ConsultarDetalleAsync(EstadisticasMovDetalleRequestDTO request)
        {
            try
            {
                // The voucher codes arrive as one pipe-separated string. A null or blank result
                // means there is nothing to query, so it is reported as the no-data message with
                // Success false rather than as an error.
                string? codcom = EstadisticasMovAnclaService.ObtenerCodComprobanteVentasPipeSeparado();
                if (string.IsNullOrWhiteSpace(codcom))
                {
                    return new EstadisticasMovDetalleResponseDTO { Success = false, Message = "No hay datos para el periodo consultado." };
                }

                // The codes are translated into the form the group query expects. A blank
                // translation ends the same way as a blank source list.
                string? codcomCruzado = EstadisticasMovService.TraducirCodComprobanteParaGenComGrupo(codcom);
                if (string.IsNullOrWhiteSpace(codcomCruzado))
                {
                    return new EstadisticasMovDetalleResponseDTO { Success = false, Message = "No hay datos para el periodo consultado." };
                }

                // The list stays null unless at least one code was sent, so a null FiltrosRubro, a
                // null Codrub and an empty array all mean no rubro filter.
                List<string>? rubrosRequeridos = null;
                if (request.FiltrosRubro?.Codrub?.Length > 0)
                {
                    rubrosRequeridos = new List<string>(request.FiltrosRubro.Codrub);
                }

                List<MovProjection>? rows;
                string? datosIncompletos = null;


                using ISabioDbContext sabioDbContext = _sabioDbContextFactory.CreateUsingFactory("GEN");
                // The connection belongs to the context, which the using declaration disposes at
                // the end of the try block, so every read has to finish before the response is
                // built.
                IDbConnection connection = sabioDbContext.GetConnection();

                // Besides the period and the translated codes, the voucher number and branch
                // narrow the rows further. The rubro list is applied together with its Excluir
                // flag, and the vendedor filter by ids, labels and serie type.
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
            

                // The projections cover the whole filtered period; only this step reduces them to
                // the group chosen in the request.
                var detalle = FiltrarPorGrupoDetalle(rows, request);

                var data = new EstadisticasMovDetalleResponseDTO
                {
                    Success = true,
                    Lineas = detalle,
                    DatosIncompletos = datosIncompletos
                };

                // An empty detail is still Success true, but it carries the no-data message; a
                // non-empty one clears Message.
                if (data.Lineas == null || data.Lineas.Count == 0)
                    data.Message = "No hay datos para el periodo consultado.";
                else
                    data.Message = null;
                return data;
            }
            catch (Exception ex)
            {
                // Database and mapping errors alike end here and are turned into a failure
                // response by AddFailureException.
                return this.AddFailureException(new EstadisticasMovDetalleResponseDTO(), ex);
            }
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

                // The ranking asks for the top groups by total with VAT, limited to top turnos, in
                // plain output. Dates become eight-digit year-month-day text, and each optional id
                // becomes an "=" filter: rubro and cliente as strings, marca as a number. A
                // missing value leaves that filter null.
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

                // Without subtraction, the method skips this block and returns the repository
                // query at the end unchanged.
                if (restarNotasCredito)
                {
                    decimal sumaSp = 0;
                    decimal sumaSpConIva = 0;
                    // For ValorRentaBruta the reference total is taken as ValorTotalConIva instead
                    // of the margin. For any other type it uses the request's own value type.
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
                    // The rubro list from ProcesarFiltrosAsync is copied so the credit-note query
                    // gets its own list; a null list becomes an empty one.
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

                    // For ValorRentaBruta the sales rows are requested as total with VAT together
                    // with BonifiRaw, so Total holds the gross amount that the credit-note value
                    // is subtracted from. Other types query with their own type.
                    EstadisticasMovConsultaResponseDTO respSp = request.TipoValor == EstadisticasMovTipoValor.ValorRentaBruta
                        ? await BelriZa.Daos.Repos.EstadisticasMovRepository.ConsultarAsync(
                            _sabioDbContextFactory, request, where, parameters ?? new List<SqlValue>(), warn,
                            EstadisticasMovTipoValor.ValorTotalConIva, request.BonifiRaw)
                        : await BelriZa.Daos.Repos.EstadisticasMovRepository.ConsultarAsync(
                            _sabioDbContextFactory, request, where, parameters ?? new List<SqlValue>(), warn, request.TipoValor);

                    // A null Filas is treated as an empty list, so the steps below never work on
                    // null.
                    var filasSp = respSp.Filas ?? new List<EstadisticasMovFilaDTO>();

                    if (validacionConNota == 0)
                    {
                        // dicCNC holds the amount to subtract from each group, and dicCNCconIVA
                        // holds the gross credit-note total that is reported back as TotalNc.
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
                            // Sales rows use the same numeric parse as the credit notes, so a
                            // group with no credit note subtracts 0. All rows with a non-numeric
                            // Numero share key 0.
                            long key = long.TryParse(filaSp.Numero, out long n) ? n : 0L;
                            decimal valorCNC = dicCNC.TryGetValue(key, out decimal v) ? v : 0m;
                            decimal valorSp = filaSp.Total;
                            decimal restado = valorSp - valorCNC;

                            // Groups whose credit notes cancel or exceed the sale are dropped. For
                            // example, 1000 - 300 = 700 is kept, while 300 - 300 is not.
                            if (restado <= 0) continue;

                            // Rentab is recomputed from the net total over cost only for
                            // ValorRentaBruta with a nonzero cost. For example, net 700 with
                            // TotCos 500 gives (700 / 500 − 1) × 100 = 40. TotalNc stays null when
                            // the group had no credit note.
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

                        // Sorting happens after the subtraction, so the ranking reflects net
                        // totals. Math.Max(1, top) means a top of 0 or below still keeps one row.
                        filasSp = filasFinales
                            .OrderByDescending(f => f.Total)
                            .Take(Math.Max(1, top))
                            .ToList();
                    }
                    else
                    {
                        // When credit notes were not subtracted, the sales rows are only sorted
                        // and cut to the same size.
                        filasSp = filasSp
                            .OrderByDescending(f => f.Total)
                            .Take(Math.Max(1, top))
                            .ToList();
                    }

                    // If subtraction or trimming leaves no rows, a "no data" failure is returned
                    // instead of an empty success.
                    if (filasSp.Count == 0)
                        return new EstadisticasMovConsultaResponseDTO { Success = false, Message = "No hay datos para el periodo consultado." };

                    // The trimmed list replaces the repository rows, so Filas and Totales describe
                    // the same rows.
                    respSp.Filas = filasSp;
                    // Totals are rebuilt from the trimmed rows, so they match only what is
                    // returned, not the whole period.
                    respSp.Totales = EstadisticasMovAgregador.RecalcularTotales(filasSp, calcularRentaParaNC);
                    return respSp;
                }

                // This path leaves the sorting, the limit and the totals to the repository query
                // itself.
                return await BelriZa.Daos.Repos.EstadisticasMovRepository.ConsultarAsync(
                    _sabioDbContextFactory, request, where, parameters ?? new List<SqlValue>(), warn, request.TipoValor, request.BonifiRaw, compExcluidos: compExcluidosEfectivo);
            }
            catch (Exception ex)
            {
                // The empty response is filled with the exception details by AddFailureException
                // and returned, so callers always get a DTO.
                var data = new EstadisticasMovConsultaResponseDTO();
                this.AddFailureException(data, ex);
                return data;
            }
        }

    }
}
