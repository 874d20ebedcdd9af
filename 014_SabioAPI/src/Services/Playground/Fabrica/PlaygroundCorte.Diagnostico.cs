/*
 * Checks whether a client base in the Playground can be cut at a given date and reports the result
 * as a DTO of blocking problems, non-blocking warnings and row counts. It first checks the base's
 * type and state and returns early if any of those fail. Otherwise it opens the base's database
 * and checks, in order, the cut date, the CORTEHISTO parameter (its voucher codes,
 * stock-adjustment voucher, balance article and talonarios), the rows before and after the cut,
 * the client-base quota and the free disk space. Puede is set only on the final path, as true
 * exactly when no problem was collected.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Playground;
using SabioDbContext;

namespace SabioAPI.Services.Playground.Fabrica
{
    // El corte histórico/producción de una base de cliente: lo de hasta la fecha de corte cierra
    // en la histórica y la producción arranca con los saldos iniciales que aportan los comprobantes
    // de CORTEHISTO (4 de clientes y 4 de proveedores, con + y - real y presupuesto).
    public sealed partial class PlaygroundCorte : IProcesoLargo
    {
        /// <summary>
        /// The early returns for a missing, invalid or undated base come back before Puede is
        /// assigned, so those results carry whatever value the DTO starts with.
        /// </summary>
        public async Task<PlaygroundCorteDiagnosticoDTO> DiagnosticarAsync(
            string alias, DateTime? fecha, CancellationToken ct, string? trabajo = null)
        {
            // With no date, FechaCorte keeps DateTime's default, and every check that needs a date
            // is skipped further down.
            PlaygroundCorteDiagnosticoDTO diag = new PlaygroundCorteDiagnosticoDTO
            {
                Success = true,
                Origen = alias,
                FechaCorte = fecha?.Date ?? default
            };

            PlaygroundDemoResponseDTO respuesta = this._playground.Obtener(alias);
            if (!respuesta.Success || respuesta.Demo == null)
            {
                // Uses the lookup's own error detail when there is one, and a generic not-found
                // message otherwise.
                diag.Problemas.Add(respuesta.Error?.Detail ?? $"No hay una base «{alias}» en el Playground.");
                return diag;
            }
            PlaygroundDemoDTO origen = respuesta.Demo;

            if (!PlaygroundTipos.EsDeCliente(origen.Tipo))
            {
                diag.Problemas.Add("El corte se hace sobre una base de cliente (copia de trabajo, preparación o migración), no sobre una demo.");
            }
            // A "corte" base is refused only when ParaCortar is false, so a base produced by a cut
            // and still marked for cutting can be cut again.
            if (PlaygroundTipos.Normalizar(origen.Tipo) == "corte" && !origen.ParaCortar)
            {
                diag.Problemas.Add("Esta base ya salió de un corte. Cortá la base de origen, o hacé una copia de trabajo de esta.");
            }
            diag.OrigenEsProduccion = origen.ParaCortar;
            if (!origen.Lista)
            {
                diag.Problemas.Add("La base no está conectada todavía.");
            }
            // Stops here so that no database context is opened for a base that cannot be cut
            // anyway.
            if (diag.Problemas.Count > 0)
            {
                return diag;
            }

            GlobalUsings.EmpresaConfig? conexion = this._empresas.ObtenerConfigPorAlias(alias);
            if (conexion != null && File.Exists(conexion.Database))
            {
                // Integer division truncates, so a 1.5 MB file counts as 1 and anything under 1 MB
                // counts as 0, which later skips the disk-space check.
                diag.TamanoMb = new FileInfo(conexion.Database).Length / (1024 * 1024);
            }

            await using SabioDbContext.SabioDbContext contextoOrigen = this._dbFactory.CreateDbContext(alias);
            // Runs for every base that passes the first checks, whether or not a date was given.
            await CompletarAsientosAsync(diag, contextoOrigen, ct);

            if (fecha.HasValue)
            {
                DateTime fechaCorte = fecha.Value.Date;
                // Compares the date with the last day of its own month: 15/03/2024 gives 01/03,
                // then 01/04, then 31/03, so it fails, while 29/02/2024 passes.
                if (fechaCorte != new DateTime(fecha.Value.Year, fecha.Value.Month, 1).AddMonths(1).AddDays(-1))
                {
                    diag.Problemas.Add("La fecha de corte tiene que ser el último día de un mes (por ejemplo 31/12/2024): ese mes cierra en la histórica.");
                }
                if (fecha.Value.Date >= DateTime.Today)
                {
                    diag.Problemas.Add("La fecha de corte tiene que ser un mes ya cerrado.");
                }
            }

            // Only the first CORTEHISTO row is read, and only its four text fields.
            var cortehisto = await contextoOrigen.Parametros
                .AsNoTracking()
                .Where(p => p.Codigo == "CORTEHISTO")
                .Select(p => new { p.Texto1, p.Texto2, p.Memo1, p.Memo2 })
                .FirstOrDefaultAsync(ct);
            if (cortehisto == null)
            {
                diag.Problemas.Add("Falta el parámetro CORTEHISTO: los comprobantes de saldo (4 de clientes en TEXTO1 y 4 de proveedores en TEXTO2: + real, + presupuesto, - real, - presupuesto), el de ajuste de stock (MEMO1) y el artículo de saldo (MEMO2).");
            }
            else
            {
                string[] cliente = Codigos(cortehisto.Texto1);
                string[] proveedor = Codigos(cortehisto.Texto2);
                // Exactly four codes are required on each side, whatever Codigos returns for empty
                // or malformed text.
                if (cliente.Length != 4)
                {
                    diag.Problemas.Add("CORTEHISTO.TEXTO1 tiene que tener 4 códigos de comprobante separados por coma (clientes).");
                }
                if (proveedor.Length != 4)
                {
                    diag.Problemas.Add("CORTEHISTO.TEXTO2 tiene que tener 4 códigos de comprobante separados por coma (proveedores).");
                }
                string ajuste = (cortehisto.Memo1 ?? "").Trim();
                string articulo = (cortehisto.Memo2 ?? "").Trim();
                IEnumerable<string> saldos = cliente.Concat(proveedor).Append(ajuste);
                // Empty entries are dropped, so an empty MEMO1 is reported once by the check below
                // rather than as a missing voucher.
                List<string> averificar = saldos.Where(x => x.Length > 0).ToList();
                // Loads every voucher code into memory, trimmed and compared case-insensitively,
                // so padding or case differences do not cause false reports.
                HashSet<string> existen = (await contextoOrigen.Comprobantes.AsNoTracking()
                    .Select(x => x.Codigo).ToListAsync(ct))
                    .Select(x => x.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (string codigo in averificar.Where(x => !existen.Contains(x)))
                {
                    diag.Problemas.Add($"El comprobante {codigo} de CORTEHISTO no existe.");
                }
                if (ajuste.Length == 0)
                {
                    diag.Problemas.Add("CORTEHISTO.MEMO1 (el comprobante de ajuste de stock) está vacío.");
                }
                // An empty MEMO2 fails without a query, and its message then shows empty
                // parentheses.
                if (articulo.Length == 0 || !await contextoOrigen.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == articulo, ct))
                {
                    diag.Problemas.Add($"El artículo de saldo de CORTEHISTO.MEMO2 ({articulo}) no existe.");
                }
                // Los comprobantes de saldo tienen que tener talonario de boca 1 con letra X.
                List<string> talonarios = await contextoOrigen.Comproxtal.AsNoTracking()
                    .Join(contextoOrigen.Talonarios.AsNoTracking(), x => x.Talona, t => t.Numero,
                          (x, t) => new { x, t })
                    .Where(h => h.t.Boca == 1 && h.x.Letra == "X")
                    .Select(h => h.x.Compro)
                    .ToListAsync(ct);
                // Voucher codes that have a talonario joined on Talona = Numero with point of sale
                // 1 and letter X, trimmed and case-insensitive.
                HashSet<string> integraloTalonarios = talonarios.Select(x => x.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Only the eight balance vouchers must have such a talonario; the stock-adjustment
                // voucher is not checked here.
                foreach (string codigo in cliente.Concat(proveedor).Where(x => !integraloTalonarios.Contains(x)))
                {
                    diag.Problemas.Add($"El comprobante {codigo} no tiene talonario de boca 1 letra X.");
                }
            }

            // Without a date, the diagnosis covers only the configuration, and the counts, quota
            // and disk space are not checked.
            if (!fecha.HasValue)
            {
                return diag;
            }

            // Cuántos movimientos quedan hasta el corte y cuántos después.
            DateTime siguiente = fecha.Value.Date.AddDays(1);
            // Comparing against the next day keeps any time on the cut day before the cut: with a
            // cut on 31/12/2024, an entry at 31/12 18:00 counts in HastaCorte.
            diag.Conteos.Add(new PlaygroundConteoCorteDTO { Tabla = "ASIENTOS" ,
                HastaCorte = await contextoOrigen.Asientos.CountAsync(a => a.Fecha < siguiente, ct),
                Despues = await contextoOrigen.Asientos.CountAsync(a => a.Fecha >= siguiente, ct) });
            diag.Conteos.Add(new PlaygroundConteoCorteDTO { Tabla = "MOVNOCONTABLES" ,
                HastaCorte = await contextoOrigen.Movnocontables.CountAsync(m => m.Fecha < siguiente, ct),
                Despues = await contextoOrigen.Movnocontables.CountAsync(m => m.Fecha >= siguiente, ct) });
            diag.Conteos.Add(new PlaygroundConteoCorteDTO { Tabla = "MOV_ARTICULOS" ,
                HastaCorte = await contextoOrigen.Mov_Articulos.CountAsync(m => m.Fecha < siguiente, ct),
                Despues = await contextoOrigen.Mov_Articulos.CountAsync(m => m.Fecha >= siguiente, ct) });
            // Index 0 is ASIENTOS because it is added first, so reordering the counts above would
            // change these two checks.
            if (diag.Conteos[0].HastaCorte == 0)
            {
                diag.Problemas.Add("No hay asientos hasta la fecha de corte: no hay nada para pasar a la histórica.");
            }
            if (diag.Conteos[0].Despues == 0)
            {
                diag.Avisos.Add("No hay asientos posteriores al corte: la producción va a arrancar sólo con los saldos iniciales.");
            }

            PlaygroundDemosResponseDTO estado = this._playground.Listar();
            // Only client bases count against the client quota.
            int bases = estado.Demos.Count(d => PlaygroundTipos.EsDeCliente(d.Tipo));
            // Cutting a production base adds one new base and cutting any other base adds two, so
            // the quota check adds that many to the current client bases.
            int nuevas = origen.ParaCortar ? 1 : 2;
            if (bases + nuevas > estado.MaxBasesClientes)
            {
                diag.Problemas.Add($"El corte deja {(nuevas == 1 ? "una base nueva" : "dos bases nuevas")} y ya hay {bases} de {estado.MaxBasesClientes} bases de clientes. Borrá alguna antes.");
            }
            string? raizDatos = PlaygroundRutas.Carpeta(this._configuracion, this._empresas, out string explicacionDatos);
            if (raizDatos != null && diag.TamanoMb > 0)
            {
                // The needed space is the base size times 2 or 3: a 500 MB base that is not marked
                // for cutting needs 1500 MB.
                long reserva = diag.TamanoMb * (origen.ParaCortar ? 2L : 3L);
                long? libre = PlaygroundRutas.EspacioLibre(raizDatos);
                // Free space comes in bytes and is converted to MB before it is compared; when it
                // cannot be measured, a warning is added instead of a problem.
                if (libre.HasValue && libre.Value / (1024 * 1024) < reserva)
                {
                    diag.Problemas.Add($"Hacen falta unos {PlaygroundRutas.Gb(reserva * 1024 * 1024)} libres en el disco de las bases y hay {PlaygroundRutas.Gb(libre.Value)}.");
                }
                else if (!libre.HasValue)
                {
                    diag.Avisos.Add("No se pudo medir el espacio libre del disco de las bases.");
                }
            }
            diag.Puede = diag.Problemas.Count == 0;
            return diag;
        }
    }
}
