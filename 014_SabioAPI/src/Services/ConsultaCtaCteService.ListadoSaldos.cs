/*
 * Builds the balances listing report from an existing query result without querying again,
 * optionally keeping only a chosen set of accounts in the chosen order. It loads the balances into
 * a typed DataTable and pairs it with column layout definitions. It then renders the table through
 * the shared report service in the requested format, under a title and a subtitle line of filters,
 * date and row count.
 */
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Reportes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services;

public partial class ConsultaCtaCteService : ServiceErrorBase, IConsultaCtaCteService
{
    /// <inheritdoc />
    public async Task<ReporteArchivoDTO> ListadoSaldosAsync(ConsultaCtaCteResponseDTO consulta, ConsultaCtaCteFiltrosDTO filtros, string formato)
    {
        // Ordena/limita la seleccion actual de la consulta (mismas filas que XLS, sin re-consultar).
        List<ConsultaCtaCteSaldoDTO> saldos = consulta.Saldos;
        if (filtros.Seleccion is not null)
        {
            // ToDictionary throws if two balances share the same CtaCte, so the query's balances
            // must have unique account numbers.
            Dictionary<int, ConsultaCtaCteSaldoDTO> porCuenta = saldos.ToDictionary(s => s.CtaCte);
            // Rows follow the selection's order, and selected accounts absent from the query are
            // dropped; for example, a selection of 7, 3, 9 against balances for 3 and 7 yields
            // rows 7 then 3.
            saldos = filtros.Seleccion.Where(porCuenta.ContainsKey).Select(c => porCuenta[c]).ToList();
        }

        // Each Nombre matches a DataTable column name added below.
        List<ColumnaReporteTabular> columnas = new()
        {
            new() { Nombre = "CTACTE", Etiqueta = "Número", Ancho = 8, NoSumar = true },
            new() { Nombre = "NOMBRE", Etiqueta = "Nombre", Ancho = 20 },
            new() { Nombre = "CUIT", Etiqueta = "CUIT", Ancho = MaxSucursalesExcluidas },
            new() { Nombre = "TELEFO", Etiqueta = "Teléfono", Ancho = 17 },
            new() { Nombre = "NOMLOC", Etiqueta = "Localidad", Ancho = 13 },
            new() { Nombre = "REPRES", Etiqueta = "Representante", Ancho = 7 },
            new() { Nombre = "CATEGO", Etiqueta = "Categoria", Ancho = 6 },
            new() { Nombre = "FECVEN", Etiqueta = "Desde", Ancho = 8, Formato = "dd/MM/yy", NoSumar = true },
            new() { Nombre = "SALDO", Etiqueta = "Saldo", Ancho = MaxSucursalesExcluidas, Formato = "n2" },
        };

        DataTable dt = new("dt");
        dt.Columns.Add("CTACTE", typeof(int));
        dt.Columns.Add("NOMBRE", typeof(string));
        dt.Columns.Add("CUIT", typeof(string));
        dt.Columns.Add("TELEFO", typeof(string));
        dt.Columns.Add("NOMLOC", typeof(string));
        dt.Columns.Add("REPRES", typeof(string));
        dt.Columns.Add("CATEGO", typeof(string));
        dt.Columns.Add("FECVEN", typeof(DateTime));
        dt.Columns.Add("SALDO", typeof(decimal));
        // Values are positional and must follow the column order above; a missing Desde is stored
        // as DBNull because the column is typed DateTime.
        foreach (ConsultaCtaCteSaldoDTO s in saldos)
            dt.Rows.Add(s.CtaCte, s.Nombre, s.Cuit, s.Telefono, s.Localidad, s.Representante, s.Categoria,
                (object?)s.Desde ?? DBNull.Value, s.Saldo);

        CultureInfo cultura = CultureInfo.GetCultureInfo("es-AR");
        // Blank parts, such as empty filter text, are removed when they are joined into the
        // subtitle.
        string[] partes =
        {
            ReporteTabularBuilder.TextoFiltros(filtros.FiltrosAplicados),
            "Fecha: " + DateTime.Today.ToString("d", cultura),
            "Total: " + saldos.Count.ToString(cultura),
        };

        return await _reportes.RenderizarTabularAsync(dt, columnas,
            new OpcionesReporteTabular
            {
                Titulo = "Listado de Saldos: " + await TituloTipoAsync(filtros.TipCta),
                Subtitulo = string.Join("  ", partes.Where(p => !string.IsNullOrWhiteSpace(p))),
                FontSize = 7,
            }, formato, "listado-saldos");
    }
}
