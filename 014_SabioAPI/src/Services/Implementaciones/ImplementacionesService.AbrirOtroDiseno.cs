/*
 * Builds the full survey view of one implementation. It loads the stored answers and piece rows
 * into lookups keyed by trimmed names, compared without regard to case. It fetches user names and
 * screen labels in one batch query each. It then confirms every questionnaire section against
 * these lookups and the answer tree. Last, it tallies progress counters over the applicable
 * questions and the catalogue pieces.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Implementaciones;
using QuataTia.Implementaciones;
using QuataTia.Piezas;
using SabioDbContext;
using System.Text.Json;

namespace SabioAPI.Services.Implementaciones
{
    public sealed partial class ImplementacionesService(SabioDbContext.SabioDbContext db, IBaseConexiones conexiones) :
      ServiceErrorBase, IImplementacionesService
    {
      static async Task<ImplementacionRelevamientoDTO> Abrir(ImplementacionesModel fila, string enBase, SabioDbContext.SabioDbContext db,
        CancellationToken ct)
      {
        // Two rows whose questions differ only by case or surrounding spaces map to the same key,
        // so ToDictionary throws.
        var respuestas = (await db.Impl_Respuestas.AsNoTracking().Where(r => r.Implem == fila.Numero).ToListAsync(ct))
          .ToDictionary(r => r.Pregunta.Trim(), StringComparer.OrdinalIgnoreCase);
        var filasPieza = (await db.Impl_Piezas.AsNoTracking().Where(p => p.Implem == fila.Numero).ToListAsync(ct))
          .ToDictionary(p => p.Pieza.Trim(), StringComparer.OrdinalIgnoreCase);
        var rubro = RubroDe(fila.Plantilla);
        var catalogo = CatalogoPiezas.Todas(rubro);

        // Gathers positive user numbers from both answers and pieces so that one query fetches all
        // their names; null and zero users are dropped.
        var usuarios = respuestas.Values.Select(r => r.Usuari)
          .Concat(filasPieza.Values.Select(p => p.Usuari)).Where(u => u.HasValue && u.Value > 0).Select(u => u!.Value)
          .Distinct().ToList();
        // The query is skipped when no user is referenced; names are trimmed, and a null name
        // becomes empty.
        var nombres = usuarios.Count == 0 ? new Dictionary<short, string>() : (await db.Usuarios.AsNoTracking()
          .Where(u => usuarios.Contains(u.Numero)).Select(u => new { u.Numero, u.Nombre }).ToListAsync(ct))
          .ToDictionary(u => u.Numero, u => (u.Nombre ?? string.Empty).Trim());

        var codigos = catalogo.SelectMany(p => p.Pantallas).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Duplicate codes are grouped and the first row wins; its label is used unless blank, in
        // which case its description is used.
        var pantallas = codigos.Count == 0 ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : (await db.Usecase.AsNoTracking()
          .Where(u => codigos.Contains(u.Codigo)).Select(u => new { u.Codigo, u.Label, u.Descri }).ToListAsync(ct))
          .GroupBy(u => u.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
          .ToDictionary(g => g.Key, g => string.IsNullOrWhiteSpace(g.First().Label) ? (g.First().Descri ?? string.Empty).Trim() : g.First().Label.Trim(), StringComparer.OrdinalIgnoreCase);

        // The tree receives only each answer's text read through Leida, keyed the same way as the
        // answers.
        var arbol = SabioAPI.Services.Playground.PlaygroundCatalogo.Arbol(
          respuestas.ToDictionary(r => r.Key, r => Leida(r.Value.Respuesta), StringComparer.OrdinalIgnoreCase));
        var secciones = SabioAPI.Services.Playground.PlaygroundCatalogo.Cuestionario()
          .Select(s => Confirmar(s, respuestas, filasPieza, usuarios, nombres, pantallas, arbol, catalogo)).ToList();
        var preguntas = secciones.SelectMany(s => s.Preguntas).ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        var piezas = catalogo.Select(p =>
        {
          // A catalogue piece with no stored row leaves fp null, so it reports Lleva false and has
          // no free text or user name.
          filasPieza.TryGetValue(QuataTia.Piezas.Pieza.Limpio(p.Clave) ?? string.Empty, out var fp);
          return new ImplementacionPiezaDTO(p.Nombre, QuataTia.Piezas.Pieza.Limpio(p.Clave), p.Descripcion, fp is { Lleva: true }, EstadoPieza(fp),
            string.IsNullOrWhiteSpace(fp?.Textolibre) ? null : fp!.Textolibre.Trim(), nombres.GetValueOrDefault(fp?.Usuari ?? 0), p.Pantallas);
        }).ToList();
        // Every question counter below considers only questions marked as applying.
        var aplicables = preguntas.Values.Where(p => p.Aplica).ToList();
        // FueraDeLaWeb counts chosen options, not questions: an answer that Partes splits into
        // three options, two of them listed in FueraDeLaWeb, adds 2.
        return new ImplementacionRelevamientoDTO
        {
          Success = true, Numero = fila.Numero, Base = enBase, Rubro = rubro?.Nombre, Abierta = QuataTia.Implementaciones.ImplementacionEstados.Abierta(fila.Estado),
          Secciones = secciones, Piezas = piezas,
          Avance = new ImplementacionAvanceDTO
          {
            Preguntas = aplicables.Count,
            Respondidas = aplicables.Count(p => p.Respondida),
            SinConfirmar = aplicables.Count(p => p.Respuesta != null && !p.Confirmada),
            Configurar = aplicables.Count(p => p.PorConfigurar),
            Configuradas = aplicables.Count(p => p.PorConfigurar && p.Configurada),
            PiezasLleva = piezas.Count(p => p.Lleva),
            PiezasConectadas = piezas.Count(p => p.Lleva && p.Estado == "CONECTADA"),
            FueraDeLaWeb = aplicables.Where(p => p.Respuesta != null && p.FueraDeLaWeb.Count > 0).Sum(p => Partes(p.Respuesta).Count(o => p.FueraDeLaWeb.Contains(o, StringComparer.OrdinalIgnoreCase)))
          }
        };
      }
    }
}
