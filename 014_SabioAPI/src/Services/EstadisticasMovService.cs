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
