/*
 * Loads one export definition by number from the database chosen by the alias, along with its
 * input entries and output files, and builds a list of menu nodes that can act as base reports.
 * The export header is read first, and if it is missing the method stops with no candidates.
 * Otherwise entries and files are queried by export number and merged into the detail DTO. Menu
 * use cases are then filtered and mapped in memory.
 */
namespace SabioAPI.Services.Domain
{
    using System.Runtime.CompilerServices;
    using Comunes;
    using Microsoft.EntityFrameworkCore;
    using QuataTia.DTOs.Exportaciones;
    using QuataTia.DTOs.RalbeTia;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;


    public sealed partial class ReportesIAService : ServiceErrorBase, IReportesIAService
    {
        /// <summary>
        /// Returns a null export and an empty list when no export has that number. Otherwise the
        /// export is filled, though the candidate list may still be empty.
        /// </summary>
        public async Task<(ExportacionDetalleDTO? Exportacion, IReadOnlyList<InformeBaseCandidatoDTO> Campos)> ObtenerCandidatosInformeBaseAsync(int numero, string? alias, CancellationToken ct)
        {
            // A new context bound to the alias is created per call and disposed asynchronously
            // when the method returns, so every query below must finish before then.
            await using var db = this.dbFactory.CreateDbContext(alias);

            // The projection turns Fastre into a null check inside the query, so only a flag is
            // read instead of the column's content.
            var exportacionModel = await db.Exportaciones
                .AsNoTracking()
                .Where(e => e.Numero == numero)
                .Select(e => new
                {
                    e.Numero,
                    e.Nombre,
                    e.Descri,
                    TieneFastre = e.Fastre != null,
                    e.Sistema,
                    e.Tiprep,
                    e.Parnoc,
                    e.Parcon,
                    e.Conchk,
                    e.Ismodi,
                    e.Edicam,
                    e.Combexp
                })
                .FirstOrDefaultAsync(ct);

            // Returning here skips the four remaining queries for an unknown number.
            if (exportacionModel is null)
            {
                return (null, Array.Empty<InformeBaseCandidatoDTO>());
            }

            // Entries and files link to the export through Numexp and come back ordered by their
            // own Numero, so their order in the DTO is the same on every call.
            var entradas = await db.Entradaexportaciones
                .AsNoTracking()
                .Where(e => e.Numexp == numero)
                .OrderBy(e => e.Numero)
                .Select(e => new EntradaExportacionDTO
                {
                    Numero = e.Numero,
                    Numexp = e.Numexp,
                    Nombre = e.Nombre,
                    Key = e.Key,
                    Tipo = e.Tipo,
                    Tablafo = e.Tablafo,
                    Campfo = e.Campfo,
                    Opcion = e.Opcion,
                    Valdef = e.Valdef
                })
                .ToListAsync(ct);

            var archivos = await db.Detexportaciones
                .AsNoTracking()
                .Where(d => d.Numexp == numero)
                .OrderBy(d => d.Numero)
                .Select(d => new ArchivoExportacionDTO
                {
                    Numero = d.Numero,
                    Numexp = d.Numexp,
                    Nombre = d.Nombre,
                    Archiv = d.Archiv,
                    Tipo = d.Tipo,
                    Sql = d.Sql,
                    Separa = d.Separa,
                    Sincab = d.Sincab
                })
                .ToListAsync(ct);

            // Entradas and Archivos take the two lists as loaded; an export with no such rows gets
            // empty lists, not null.
            var exportacion = new ExportacionDetalleDTO
            {
                Numero = exportacionModel.Numero,
                Nombre = exportacionModel.Nombre,
                Descri = exportacionModel.Descri,
                TieneFastre = exportacionModel.TieneFastre,
                Sistema = exportacionModel.Sistema,
                Tiprep = exportacionModel.Tiprep,
                Parnoc = exportacionModel.Parnoc,
                Parcon = exportacionModel.Parcon,
                Conchk = exportacionModel.Conchk,
                Ismodi = exportacionModel.Ismodi,
                Edicam = exportacionModel.Edicam,
                Combexp = exportacionModel.Combexp,
                Entradas = entradas,
                Archivos = archivos
            };

            // This query does not depend on numero. It reads every use case that has a form, so
            // the candidates are the same for any existing export.
            var camposModel = await db.Usecase
                .AsNoTracking()
                .Where(u => u.Formul != null)
                .Select(u => new
                {
                    u.Codigo,
                    u.Label,
                    u.Formul,
                    u.Parame,
                    u.Rama,
                    u.Esnodo,
                    u.Oculta
                })
                .ToListAsync(ct);

            // The Esnodo filter runs in memory on the loaded rows, and a null Esnodo counts as not
            // a node.
            var campos = camposModel.Where(u => u.Esnodo == true).ToList();
            var rutas = await CargarRutasAsync(db, ct);

            // A node is kept when its form is frmExportaciones in any letter case and its PARAME
            // yields an export number. Ordering by Oculta == true puts visible nodes before hidden
            // ones, with a null Oculta counting as visible, and the stable sort keeps the loaded
            // order within each group. Names use the trimmed label, or the code when the label is
            // blank: label "  Ventas " gives "Ventas", and a blank label with code "UC1" gives
            // "UC1".
            var candidatos = campos
                .Where(u => EsCampoNumericoOrdinario(u.Formul, u.Parame))
                .OrderBy(u => u.Oculta == true)
                .Select(u => MapearCampoCandidato(u.Codigo, u.Label, u.Parame, u.Rama, u.Oculta))
                .ToList();

            return (exportacion, candidatos);
        }

        /// <summary>Un nodo del menú que abre un informe: formulario frmExportaciones con un nroexportacion numérico en su PARAME.</summary>
        private static bool EsCampoNumericoOrdinario(string? formul, string? parame) =>
            string.Equals(formul, "frmExportaciones", StringComparison.OrdinalIgnoreCase) && ParsearNroExportacion(parame).HasValue;

        /// <summary>El nodo del menú como candidato: el informe que abre, su caso de uso, su rama y si está oculto.</summary>
        private static InformeBaseCandidatoDTO MapearCampoCandidato(string? codigo, string? label, string? parame, string? rama, bool? oculta) => new InformeBaseCandidatoDTO
        {
            Numero = ParsearNroExportacion(parame) ?? 0,
            Nombre = (string.IsNullOrWhiteSpace(label) ? codigo : label.Trim()) ?? string.Empty,
            CodigoUseCase = codigo,
            Rama = rama,
            LabelMenu = string.IsNullOrWhiteSpace(label) ? codigo : label.Trim(),
            OcultoEnMenu = oculta == true,
        };
    }
}
