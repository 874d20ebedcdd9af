/*
 * Runs the query saved in a watch rule's config and turns its rows into a listing notice.
 * ArmarAsync checks that a query exists and executes it through the shared
 * AutomatizacionConsultas. It then types the columns with Columnas, builds a case-count summary
 * and hands the listing to AccionAvisoListado.Armar. The result is amended with a fingerprint of
 * the query result and, only when rows came back, a plain-text digest built by Texto.
 * CatalogoAsync and DescribirAsync work from the user's permission and the config alone, without
 * running the query.
 */
using QuataTia.DTOs.Agenda;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    // Vigía: un aviso armado con Selrovik. La consulta queda guardada en la config y cada corrida
    // la ejecuta; si hay casos, avisa con el detalle, y con la huella del resultado se sabe si
    // cambió desde la vez anterior.
    public sealed class AccionVigia : IAutomatizacionAccion
    {
        private readonly AutomatizacionConsultas consultas;

        /// <summary>
        /// Caps only the rows copied into the Selrovik text; the listing itself receives every row
        /// of the result.
        /// </summary>
        private const int FilasParaSelrovik = 25;

        public AccionVigia(AutomatizacionConsultas consultas) => this.consultas = consultas;

        public string Plantilla => "VIGIA";

        public Task<AutomatizacionPlantillaDTO> CatalogoAsync(string alias, AutomatizacionUsuario usuario)
        {
            // Without the permission the template is still returned, but marked as not applicable
            // with the reason in NoAplica.
            var aplica = usuario.Puede(AutomatizacionConsultas.Permiso);

            return Task.FromResult(new AutomatizacionPlantillaDTO
            {
                Codigo = Plantilla,
                Nombre = "Vigía",
                Descripcion =
                    "Le contás a Selrovik qué querés vigilar (stock bajo, clientes que se pasan de días, " +
                    "comprobantes trabados) y se revisa solo cada tanto: si encuentra algo, te avisa con el detalle.",
                Icono = "radar",
                Aplica = aplica,
                NoAplica = aplica ? null : "Hace falta el permiso «IA: ejecutar consultas SQL de solo lectura».",
                EsAviso = true,
                SoloConSelrovik = true
            });
        }

        public Task<AutomatizacionDescripcion> DescribirAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionUsuario usuario)
            => Task.FromResult(new AutomatizacionDescripcion(Titulo(config), Detalle(config), null, null));

        public async Task<AutomatizacionArmado> ArmarAsync(
            string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct)
        {
            // A missing query fails with paraSelrovik set, matching its message asking Selrovik to
            // build the query again; a query that errors below fails with it cleared.
            if (string.IsNullOrWhiteSpace(config.Consulta))
            {
                return AutomatizacionArmado.Falla(
                    "no tiene la consulta que vigila: pedile a Selrovik que la arme de nuevo.", paraSelrovik: true);
            }

            var r = await consultas.EjecutarAsync(alias, config.Consulta, ct);
            if (r.Error is not null)
            {
                return AutomatizacionArmado.Falla($"la consulta que vigila falló ({r.Error}). Pedile a Selrovik que la corrija.", paraSelrovik: false);
            }

            // Sin casos no se le manda nada a Selrovik.
            var n = r.Filas.Count;
            // With 3 rows and Recortada set the summary reads "encontró 3 casos (o más: se leyeron
            // los primeros 3)"; exactly 1 row uses the singular noun.
            var resumen = $"encontró {n:N0} {(n == 1 ? "caso" : "casos")}" +
                          (r.Recortada ? $" (o más: se leyeron los primeros {n:N0})" : string.Empty);

            var lista = new AvisoListado(Columnas(r), r.Filas, resumen);
            var armado = AccionAvisoListado.Armar(Titulo(config), Detalle(config), lista, config, turno, prueba);

            // The fingerprint is set on every run that reaches this point, empty ones included,
            // while ParaSelrovik stays null when no rows came back.
            return armado with
            {
                Huella = AutomatizacionConsultas.Huella(r),
                ParaSelrovik = n == 0 ? null : Texto(r, resumen)
            };
        }

        // Lo que se le manda a Selrovik: el resumen, las columnas y las primeras filas del resultado.
        internal static string Texto(AutomatizacionConsultas.Resultado r, string resumen)
        {
            var txt = new StringBuilder(resumen).Append(":\n");
            txt.Append(string.Join(" | ", r.Columnas.Select(c => c.Trim()))).Append('\n');
            foreach (var fila in r.Filas.Take(FilasParaSelrovik))
                txt.Append(string.Join(" | ", fila.Select(AutomatizacionConsultas.Texto))).Append('\n');
            // With 40 rows, 25 are written and the closing line reports the remaining 15.
            if (r.Filas.Count > FilasParaSelrovik)
                txt.Append($"(y {r.Filas.Count - FilasParaSelrovik:N0} filas más)\n");
            return txt.ToString();
        }

        private static string Titulo(AutomatizacionConfigDTO config)
            => string.IsNullOrWhiteSpace(config.Nombre) ? "Vigía" : config.Nombre.Trim();

        /// <summary>
        /// Event-driven rules get a fixed text; the other wording adds the only-if-changed clause
        /// when SoloSiCambia is set.
        /// </summary>
        private static string Detalle(AutomatizacionConfigDTO config)
            => config.Evento is null
                ? "Vigía armado con Selrovik: avisa si encuentra algo" + (config.SoloSiCambia ? ", y sólo si cambió desde la vez anterior" : string.Empty)
                : "Avisa en el momento en que pasa, con el detalle de lo que pasó";

        /// <summary>Tipo de cada columna por su primer valor; las que no traen nada quedan como «Texto».</summary>
        internal static List<AvisoColumna> Columnas(AutomatizacionConsultas.Resultado r)
        {
            var cols = new List<AvisoColumna>();
            for (var i = 0; i < r.Columnas.Count; i++)
            {
                // Scans down the rows for the first value at index i that is neither null nor
                // DBNull, treating rows too short to have index i as null. A column that is null
                // in row one but holds 12.5m in row two therefore becomes Importe.
                var v = r.Filas.Select(f => i < f.Length ? f[i] : null).FirstOrDefault(x => x is not null and not DBNull);
                // Only these runtime types are mapped; any other type, such as string or byte,
                // falls back to Texto, as does a column with no values.
                var tipo = v switch
                {
                    DateTime => AvisoTipoColumna.Fecha,
                    decimal or double or float => AvisoTipoColumna.Importe,
                    int or long or short => AvisoTipoColumna.Numero,
                    _ => AvisoTipoColumna.Texto
                };
                cols.Add(new AvisoColumna(r.Columnas[i].Trim(), tipo));
            }
            return cols;
        }
    }
}
