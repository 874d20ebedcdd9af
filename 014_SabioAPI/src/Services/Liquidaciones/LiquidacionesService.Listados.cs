/*
 * Builds the printable PDF listings for consignment and non-consignment liquidations. Filter
 * helpers turn request values and use-case flags into ordered label/value pairs for the report
 * header. The print methods copy query results into a DataTable and pass it to
 * _reportesSistemaService.RenderizarTabularAsync, together with a matching column list. The public
 * ImprimirNoConsigAsync checks the listing name, resolves the alias, opens a context and loads the
 * use case before choosing a report. Every failure it catches comes back as an unsuccessful
 * ReporteArchivoDTO that keeps the file name, not as a thrown exception.
 */
using SabioAPI.Services.Domain;
using Comunes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Liquidaciones;
using QuataTia.DTOs.Reportes;
using SabioDbContext;
using System.Data;


namespace SabioAPI.Services.Liquidaciones
{
    /// <summary>
    /// Liquida/lista ventas de articulos consignados por negocio.
    /// </summary>
    public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
    {
        #region Listados PDF

        // ===== Impresión de los listados (PDF) =====

        private async Task<List<KeyValuePair<string, string>>> FiltrosConsigAsync(
            SabioDbContext.SabioDbContext db, LiquiCasoDeUso caso, LiquiConsigConsultaRequestDTO request)
        {
            // The list keeps insertion order, so the order of the Add calls below is the order in
            // which the filters reach the report.
            var filtros = new List<KeyValuePair<string, string>>
            {
                new("Ventas Desde", Fecha(request.Desde)),
                new("Negocios", await NombresNegociosAsync(db, caso))
            };
            // IVA is listed only when caso.IvaCero is 0. A fixed rate from IvaFijoAsync overrides
            // request.Iva, and when both are null Numero prints an empty string.
            if (caso.IvaCero == 0)
                filtros.Add(new KeyValuePair<string, string>("Iva", Numero(await IvaFijoAsync(db, caso) ?? request.Iva)));
            filtros.Add(new KeyValuePair<string, string>("Hasta", Fecha(request.Hasta)));
            // The pattern `is > 0` rejects null, zero and negative numbers, so the Value access
            // runs only for a positive liquidation number, printed with invariant culture.
            if (request.EnLiquidacion is > 0)
                filtros.Add(new KeyValuePair<string, string>("En NLP", request.EnLiquidacion!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));

            filtros.Add(new KeyValuePair<string, string>("Remitos Desde", Fecha(request.RemitosDesde)));
            filtros.Add(new KeyValuePair<string, string>("% Comisión", Numero(request.Comision)));
            // Blank or whitespace-only article filters are left out; any other value is trimmed
            // before it is listed.
            if (!string.IsNullOrWhiteSpace(request.ArticulosVenta))
                filtros.Add(new KeyValuePair<string, string>("Productos Vendidos", request.ArticulosVenta.Trim()));
            if (!string.IsNullOrWhiteSpace(request.ArticulosRemito))
                filtros.Add(new KeyValuePair<string, string>("Productos Remitados", request.ArticulosRemito.Trim()));

            // In the consignment case the percepciones range depends on InformaPercepciones, while
            // the non-consignment version checks the ConPerIBr and ConPerMun flags instead.
            if (caso.InformaPercepciones)
                AgregarPercepciones(filtros, request.PercepcionesDesde, request.PercepcionesHasta);

            return filtros;
        }

        private async Task<List<KeyValuePair<string, string>>> FiltrosNoConsigAsync(
            SabioDbContext.SabioDbContext db, LiquiCasoDeUso caso, LiquiNoConsigConsultaRequestDTO request, string? signo)
        {
            // Unlike the consignment filters, IVA is always listed here, whatever caso.IvaCero
            // holds.
            var filtros = new List<KeyValuePair<string, string>>
            {
                new("Desde", Fecha(request.Desde)),
                new("Negocios", await NombresNegociosAsync(db, caso)),
                new("Iva", Numero(await IvaFijoAsync(db, caso) ?? request.Iva)),
                new("Hasta", Fecha(request.Hasta))
            };
            if (request.EnLiquidacion is > 0)
                filtros.Add(new KeyValuePair<string, string>("En NLP", request.EnLiquidacion!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));

            // A null signo adds no line, "-" prints "RESTAN -", and any other non-null value, even
            // an empty string, prints "SUMAN +".
            if (signo is not null)
                filtros.Add(new KeyValuePair<string, string>("Signo", signo == "-" ? "RESTAN -" : "SUMAN +"));

            if (!string.IsNullOrWhiteSpace(request.ExcluyeCodigos))
                filtros.Add(new KeyValuePair<string, string>("Excluye Código", request.ExcluyeCodigos.Trim()));
            // Excluded cuts are shown only for use cases with ConCae set, even if the request
            // carries a value.
            if (caso.ConCae && !string.IsNullOrWhiteSpace(request.ExcluyeCortes))
                filtros.Add(new KeyValuePair<string, string>("Excluye Corte", request.ExcluyeCortes.Trim()));
            // Either percepción flag being nonzero is enough to list the range.
            if (caso.ConPerIBr != 0 || caso.ConPerMun != 0)
                AgregarPercepciones(filtros, request.PercepcionesDesde, request.PercepcionesHasta);

            return filtros;
        }

        private static void AgregarPercepciones(
            List<KeyValuePair<string, string>> filtros, DateTime? desde, DateTime? hasta)
        {
            // Each bound is checked on its own, so a range with only one end set produces a single
            // line.
            if (desde is not null)
                filtros.Add(new KeyValuePair<string, string>("Percep.Desde", Fecha(desde.Value)));
            if (hasta is not null)
                filtros.Add(new KeyValuePair<string, string>("Percep.Hasta", Fecha(hasta.Value)));
        }

        /// <summary>
        /// Uses the short date pattern ("d") of the EsAr culture.
        /// </summary>
        private static string Fecha(DateTime fecha) => fecha.ToString("d", EsAr);

        /// <summary>
        /// Keeps at most four decimals and drops trailing zeros: 21.0000 prints as 21, and 10.50
        /// prints as 10 and 5 joined by the EsAr decimal separator. Null gives an empty string.
        /// </summary>
        private static string Numero(decimal? valor) =>
            valor?.ToString("0.####", EsAr) ?? string.Empty;

        /// <summary>Ventas de artículos consignados (listado de <c>Ventas_Load</c>).</summary>
        private Task<ReporteArchivoDTO> ImprimirVentasConsigAsync(
            LiquiConsigConsultaResponseDTO consulta, IReadOnlyList<KeyValuePair<string, string>> filtros, string nombre)
        {
            // Column names here must match the Nombre values in the column list passed to
            // RenderizarTabularAsync.
            DataTable dt = new DataTable("dt");
            dt.Columns.Add("FECHA", typeof(DateTime));
            dt.Columns.Add("COMPRO", typeof(string));
            dt.Columns.Add("NROCOM", typeof(string));
            dt.Columns.Add("NOMBRE", typeof(string));
            dt.Columns.Add("ARTICULO", typeof(string));
            dt.Columns.Add("DESCRI", typeof(string));
            dt.Columns.Add("CANAPL", typeof(decimal));
            dt.Columns.Add("PREUNI", typeof(decimal));
            dt.Columns.Add("ALIQ", typeof(decimal));
            // The tenth column changes both its name and its type with ModoConsulta: NROREM as a
            // string in query mode, SALDO as a decimal otherwise. The row value and the column
            // definition below switch on the same flag.
            dt.Columns.Add(consulta.ModoConsulta ? "NROREM" : "SALDO", consulta.ModoConsulta ? typeof(string) : typeof(decimal));

            // Modo actualizar: sólo lo que se liquida. Consulta libre: todo lo del rango.
            IEnumerable<LiquiVentaConsigDTO> ventas = consulta.ModoConsulta
                ? consulta.Ventas
                : consulta.Ventas.Where(v => v.ALiquidar != 0 && !v.NoLiquida);
            // Row values are positional and must follow the column order above. A null Fecha is
            // stored as DBNull.Value, and the object cast is needed for `??` to mix DateTime and
            // DBNull. ALiquidar fills the ALIQ column, which is labelled "Neto".
            foreach (var v in ventas)
                dt.Rows.Add(
                    v.Fecha ?? (object)DBNull.Value,
                    v.Compro,
                    v.Nrocom,
                    v.Nombre,
                    v.Articulo,
                    v.Descri,
                    v.Cantidad,
                    v.Preuni,
                    v.ALiquidar,
                    consulta.ModoConsulta ? (object)(v.NroRemito ?? string.Empty) : v.Saldo);

            // The order of this list sets the printed column order, and Ancho and Formato are read
            // by the rendering service.
            return _reportesSistemaService.RenderizarTabularAsync(
                dt,
                new List<ColumnaReporteTabular>
                {
                    new() { Nombre = "FECHA",   Etiqueta = "Fecha",       Ancho = 8,  Formato = "dd/MM/yyyy" },
                    new() { Nombre = "COMPRO",  Etiqueta = "Com",         Ancho = 5  },
                    new() { Nombre = "NROCOM",  Etiqueta = "Número",      Ancho = 15 },
                    new() { Nombre = "NOMBRE",  Etiqueta = "Cliente",     Ancho = 14 },
                    new() { Nombre = "ARTICULO", Etiqueta = "Código",     Ancho = 7 },
                    new() { Nombre = "DESCRI",  Etiqueta = "Descripción", Ancho = 11 },
                    new() { Nombre = "CANAPL",  Etiqueta = "Cant.",       Ancho = 9,  Formato = "NUMERO" },
                    new() { Nombre = "PREUNI",  Etiqueta = "Pre.Uni",     Ancho = 9,  Formato = "NUMERO" },
                    new() { Nombre = "ALIQ",    Etiqueta = "Neto",        Ancho = 10, Formato = "NUMERO" },
                    consulta.ModoConsulta
                        ? new ColumnaReporteTabular { Nombre = "NROREM", Etiqueta = "Remito", Ancho = 12 }
                        : new ColumnaReporteTabular { Nombre = "SALDO",  Etiqueta = "Saldo",  Ancho = 12, Formato = "NUMERO" }
                },
                new OpcionesReporteTabular { Titulo = "Ventas consignadas", Filtros = filtros },
                FormatoPdf,
                nombre);
        }

        /// <summary>Remitos liquidados (listado de <c>Remitos_Load</c>).</summary>
        private Task<ReporteArchivoDTO> ImprimirRemitosConsigAsync(
            LiquiConsigConsultaResponseDTO consulta, IReadOnlyList<KeyValuePair<string, string>> filtros, string nombre)
        {
            // The column names again have to match the Nombre entries of the column list below.
            DataTable dt = new DataTable("dt");
            dt.Columns.Add("FECHA", typeof(DateTime));
            dt.Columns.Add("NROCOM", typeof(string));
            dt.Columns.Add("TIPO", typeof(string));
            dt.Columns.Add("CANTID", typeof(decimal));
            dt.Columns.Add("CODART", typeof(string));
            dt.Columns.Add("DESCRI", typeof(string));
            dt.Columns.Add("PREUNI", typeof(decimal));
            dt.Columns.Add("NETO", typeof(decimal));

            // Consulta libre: todos los remitos del rango; actualizar: los que se liquidan.
            IEnumerable<LiquiRemitoConsigDTO> remitos = consulta.ModoConsulta
                ? consulta.Remitos
                : consulta.Remitos.Where(r => r.Liquida);
            // Positional values in the order of the DataTable columns, with DBNull.Value in place
            // of a missing date.
            foreach (var r in remitos)
                dt.Rows.Add(r.Fecha ?? (object)DBNull.Value, r.Nrocom, r.Tipo, r.Cantid, r.Codart, r.Descri, r.Preuni, r.Neto);

            // Unlike the sales listing, CANTID uses the "0" format and NETO uses "c" rather than
            // "NUMERO".
            return _reportesSistemaService.RenderizarTabularAsync(
                dt,
                new List<ColumnaReporteTabular>
                {
                    new() { Nombre = "FECHA",  Etiqueta = "Fecha",       Ancho = 11, Formato = "dd/MM/yyyy" },
                    new() { Nombre = "NROCOM", Etiqueta = "Número",      Ancho = 16 },
                    new() { Nombre = "TIPO",   Etiqueta = "Tipo",        Ancho = 8  },
                    new() { Nombre = "CANTID", Etiqueta = "Cantidad",    Ancho = 12, Formato = "0" },
                    new() { Nombre = "CODART", Etiqueta = "Código",      Ancho = 10 },
                    new() { Nombre = "DESCRI", Etiqueta = "Descripción", Ancho = 18  },
                    new() { Nombre = "PREUNI", Etiqueta = "Pre.Uni",     Ancho = 10, Formato = "NUMERO" },
                    new() { Nombre = "NETO",   Etiqueta = "Neto",        Ancho = 15, Formato = "c" }
                },
                new OpcionesReporteTabular { Titulo = "Remitos Liquidados", Filtros = filtros },
                FormatoPdf,
                nombre);
        }

        /// <summary>
        /// Identifies a percepción by its asiento and numimp. Municipal separates municipal
        /// percepciones from the rest.
        /// </summary>
        private sealed record PercepcionALiquidar(int Asiento, int Numimp, bool Municipal);

        private sealed record ControlNoConsig(bool HayCodAfiEnCero, bool HayCodListaEnCero, bool HayCodEnNegativo);

        private sealed partial class ArmadoLiquidacion
        {
            /// <summary>
            /// Request and Config are required, so an initializer that omits either one does not
            /// compile. PorMonto and Renglones have only getters but are mutable lists, filled
            /// after construction.
            /// </summary>
            public required GrabarVenComRequest Request { get; init; }
            public required ComprobanteConfigDTO Config { get; init; }
            public bool NumeroEditable { get; init; }
            public short Talonario { get; init; }
            public short Boca { get; init; }
            /// <summary>Percepciones de las ventas que la liquidación informa y marca como liquidadas.</summary>
            public List<PercepcionALiquidar> Percepciones { get; init; } = [];
            /// <summary>Montos por remito aplicado: (remito, asiento, renglón, monto) para DET_LIQUIDACIONES_X_MONTO.</summary>
            public List<(int Detrem, int Asient, short Reglon, decimal Monto)> PorMonto { get; } = [];
            /// <summary>Renglones de venta (asiento, renglón) que quedan liquidados.</summary>
            public List<(int Asient, short Reglon)> Renglones { get; } = [];
        }

        #endregion

        /// <summary>Listado imprimible de ventas no consignadas.</summary>
        public async Task<ReporteArchivoDTO> ImprimirNoConsigAsync(string useCase, string listado, LiquiNoConsigConsultaRequestDTO request)
        {
            // The name is worked out before the try so that every error response carries it. Any
            // listing other than ListadoAgrupado, invalid ones included, gets the plain name.
            var nombre = listado == ListadoAgrupado
                ? "ventas-no-consignadas-agrupado"
                : "ventas-no-consignadas";

            try
            {
                // Only the two known listing constants get past this check; anything else returns
                // a parameter error.
                if (listado is not (ListadoVentas or ListadoAgrupado))
                    return FalloImpresion(CreateParameterError("Listado inexistente."), nombre);

                var alias = ObtenerAlias();
                // A null or empty alias means there is no tenant context to open, so the call is
                // answered as unauthorized.
                if (string.IsNullOrEmpty(alias)) return FalloImpresion(CreateUnauthorizedError(), nombre);

                // The `using` disposes the context when the method exits, after the awaited report
                // has finished with it.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // The call returns a tuple: a null caso means lookup failed, and errorCaso is then
                // taken to be set.
                var (caso, errorCaso) = await GetCasoDeUsoLiquidacionAsync(db, useCase, "frmLiquiNoConsig");
                if (caso is null) return FalloImpresion(errorCaso!, nombre);

                // The grouped listing goes to ReporteVentasNoConsigAsync, and ListadoVentas goes
                // to ReporteNoConsigEnAsync.
                return listado == ListadoAgrupado
                    ? await ReporteVentasNoConsigAsync(db, caso, request, nombre)
                    : await ReporteNoConsigEnAsync(db, caso, request, nombre);
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the listing and use case, then turned into a generic
                // error response that still carries the file name.
                MyLogger.logger.Error(ex, "Liquidaciones: listado {Listado} de no consignados {UseCase}", listado, useCase);
                return FalloImpresion(CreateGenericError("No se pudo armar el listado.", ex), nombre);
            }
        }

        /// <summary>Respuesta de error para un listado que no se pudo imprimir.</summary>
        private static ReporteArchivoDTO FalloImpresion(ErrorModelDTO error, string nombre) =>
            new()
            {
                Success = false,
                Error = error,
                NombreArchivo = nombre + ".pdf",
                ContentType = "application/pdf"
            };
    }
}
