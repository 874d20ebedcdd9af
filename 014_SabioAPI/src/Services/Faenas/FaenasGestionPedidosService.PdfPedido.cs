/*
 * Builds the PDF of a closed week's order for one boca. It starts from the screen data returned by
 * ObtenerPantallaAsync and adds the week record and company name, read through a context that is
 * created per call and disposed in a finally block. Days come from DiasInforme, filtered to the
 * boca's days. Rows are forms in OrdenFormaInforme order, and each cell is the summed quantity of
 * that day's order lines. Any failure comes back as a PedidoPdfArchivo carrying only Respuesta,
 * with no content. A separate static helper reads the minimum and multiple parameters, defaulting
 * each to 3.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;
using DorleLix.Services.Faenas;
using QuataTia.Calculators.Faenas;

namespace SabioAPI.Services.Faenas
{
    public partial class FaenasGestionPedidosService : FaenasServiceBase, IFaenasGestionPedidosService
    {
        public async Task<PedidoPdfArchivo> GenerarPdfPedidoAsync(DateTime? semana, int? cuenta)
        {
            // Stays successful; it only serves as the base that FallarParametro and
            // FallarPorExcepcion turn into a failure response.
            PedidoAccionResponseDTO respuesta = new PedidoAccionResponseDTO { Success = true };
            try
            {
                // A failed screen query is passed through with its own error text, before any week
                // or boca check.
                PedidoPantallaResponseDTO pantalla = await ObtenerPantallaAsync(semana, cuenta);
                if (!pantalla.Success)
                {
                    return new PedidoPdfArchivo { Respuesta = new PedidoAccionResponseDTO { Success = false, Error = pantalla.Error } };
                }

                // An open week is rejected before the boca is checked, so with no boca chosen in
                // an open week the caller gets the open-week message.
                if (pantalla.SemanaAbierta)
                {
                    return new PedidoPdfArchivo { Respuesta = FallarParametro(respuesta, "El PDF se comparte cuando la semana está cerrada.") };
                }

                if (pantalla.Boca == null)
                {
                    return new PedidoPdfArchivo { Respuesta = FallarParametro(respuesta, "Elegí una boca.") };
                }

                // Both the success return and any exception still pass through the finally block
                // below, so the context is always disposed.
                SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(GetAlias());
                string empresa;
                Fae_SemanasModel? semanaRegistro;
                try
                {
                    semanaRegistro = await BuscarSemanaAsync(db, pantalla.Semana.Date);
                    // Takes the name of company number 1, and a missing row becomes an empty
                    // string so the Trim call in the model cannot hit null.
                    empresa = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(db.Empresas.AsNoTracking()
                        .Where(e => e.Numero == 1)
                        .Select(e => e.Nombre)) ?? string.Empty;

                    // Keeps DiasInforme's order, not the boca's: boca days {4, 2} produce [2, 4]
                    // when DiasInforme lists 2 before 4.
                    List<short> dias = DiasInforme.Where(d => pantalla.Boca.Dias.Contains(d)).ToList();
                    if (dias.Count == 0)
                    {
                        // A boca with no matching days still gets a PDF, using every report day.
                        dias = DiasInforme.ToList();
                    }

                    // Day 1 falls on the week start date itself, so day 3 of a week starting 10/03
                    // is labelled with 12/03; a day missing from MediasPorDia gets the default
                    // value.
                    List<FaenasPedidoPdfBuilder.Dia> diasPdf = dias
                        .Select(d => new FaenasPedidoPdfBuilder.Dia { Numero = d, Etiqueta = $"{PedidoMediasCalculator.NombreDia(d)} {pantalla.Semana.AddDays(d - 1):dd/MM}", Medias = pantalla.MediasPorDia.GetValueOrDefault(d) })
                        .ToList();

                    List<FaenasPedidoPdfBuilder.Fila> filas = new List<FaenasPedidoPdfBuilder.Fila>();
                    foreach (PedidoFormaDTO forma in pantalla.Formas.OrderBy(f => OrdenFormaInforme(f.Id)))
                    {
                        Dictionary<short, int?> celdas = new Dictionary<short, int?>();
                        bool conCantidad = false;
                        foreach (short d in dias)
                        {
                            // A null cell means the form is not offered that day, which is
                            // distinct from an offered day ordered at 0.
                            bool formaEnDia = pantalla.FormasPorDia.TryGetValue(d, out List<int>? idsDia)
                                && idsDia.Contains(forma.Id);
                            if (!formaEnDia)
                            {
                                // La forma no existe ese dia: el dia queda sin celda.
                                celdas[d] = null;
                                continue;
                            }

                            // Several lines for the same day and form add together.
                            int cantidad = pantalla.Pedido.Lineas
                                .Where(l => l.DiaSemana == d && l.Forma == forma.Id)
                                .Sum(l => l.Cantidad);
                            celdas[d] = cantidad;
                            if (cantidad > 0)
                            {
                                conCantidad = true;
                            }
                        }

                        // Forms with only null or zero cells are left out of the PDF.
                        if (conCantidad)
                        {
                            filas.Add(new FaenasPedidoPdfBuilder.Fila { Forma = $"{forma.Id} · {forma.Nombre}", Celdas = celdas });
                        }
                    }

                    // Falls back to the numeric quality code when no name matches, and to an empty
                    // string when the code is 0 or negative.
                    string? calidad = pantalla.Calidades.FirstOrDefault(c => c.Id == pantalla.Calidad)?.Nombre
                        ?? (pantalla.Calidad > 0 ? pantalla.Calidad.ToString() : string.Empty);

                    // With a week record this reads like "Semana 12 · 05/03 al 11/03"; without
                    // one, only the screen week's day and month appear.
                    string semanaLinea = semanaRegistro != null
                        ? $"Semana {semanaRegistro.Semana} · {semanaRegistro.Fecdes.Day:00}/{semanaRegistro.Fecdes.Month:00} " +
                            $"al {semanaRegistro.Fechas.Day:00}/{semanaRegistro.Fechas.Month:00}"
                        : $"{pantalla.Semana.Day:00}/{pantalla.Semana.Month:00}";

                    byte[] pdf = FaenasPedidoPdfBuilder.Generar(new FaenasPedidoPdfBuilder.Modelo
                    {
                        Empresa = empresa.Trim(),
                        Boca = pantalla.Boca.Nombre,
                        Semana = semanaLinea,
                        Calidad = calidad,
                        TotalMedias = pantalla.TotalMedias,
                        Cupo = pantalla.MediasPedidas,
                        Dias = diasPdf,
                        Filas = filas
                    });

                    // With no week record the file name ends in "semana0.pdf".
                    short numero = semanaRegistro?.Semana ?? 0;
                    return new PedidoPdfArchivo
                    {
                        Contenido = pdf,
                        NombreArchivo = $"pedido-{SanitizarArchivo(SiglaBoca(pantalla.Boca.Nombre))}-semana{numero}.pdf"
                    };
                }
                finally
                {
                    await db.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.GenerarPdfPedidoAsync");
                return new PedidoPdfArchivo
                {
                    Respuesta = FallarPorExcepcion(respuesta, ex, "No se pudo armar el PDF.")
                };
            }
        }

        // WS 5 · lee minimo y multiplo de las dos lineas de TW_PARAMETR
        // de la empresa y los deja en minimo y multiplo de la respuesta.
        internal static async Task<(int valorMinimo, int multiplo)> CargarMinimoMultiploAsync(SabioDbContext.SabioDbContext db)
        {
            // Both codes for company 1 are fetched in one query and resolved in memory.
            var parametros = await db.Parametros.AsNoTracking()
                .Where(p => p.Empres == 1 && (p.Codigo == "PEDMINMED" || p.Codigo == "PEDMULTME"))
                .Select(p => new { p.Codigo, p.Numer1 })
                .ToListAsync();

            int minimo = (int)(parametros.FirstOrDefault(r => r.Codigo == "PEDMINMED")?.Numer1 ?? 3);
            int multiplo = (int)(parametros.FirstOrDefault(r => r.Codigo == "PEDMULTME")?.Numer1 ?? 3);
            // A missing row, a null value, or a value of 0 or below each become 3.
            return (minimo <= 0 ? 3 : minimo, multiplo <= 0 ? 3 : multiplo);
        }
    }
}
