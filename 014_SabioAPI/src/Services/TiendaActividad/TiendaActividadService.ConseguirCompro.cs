using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.TiendaActividad
{
    public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
    {
        // --- Método público --------------------------------------------------------
        public async Task<string> ConseguirCompro(SabioDbContext.SabioDbContext db, CancellationToken ct = default)
        {
            // Se toma el último B2B_Eventos PEDIDO con numint y el compro del movimiento de ese evento.
            // Si no hubiera, se usa el parámetro "Compro" del usecase de la tienda (Catalogo o Carrito).
            int? numint = await db.B2b_Eventos
                .AsNoTracking()
                .Where(e => e.Tipo == "PEDIDO" && e.Numint != null)
                .OrderByDescending(e => e.Numero)
                .Select(e => e.Numint)
                .FirstOrDefaultAsync(ct);

            // Null means no PEDIDO event carries a numint; the highest Numero counts as the latest
            // event.
            if (numint.HasValue)
            {
                string? qCompro = await db.Movnocontables
                    .AsNoTracking()
                    .Where(m => m.Numint == numint.Value)
                    .Select(m => m.Compro)
                    .FirstOrDefaultAsync(ct);

                // A movement that exists but has a blank compro falls through to the store
                // parameters instead of returning an empty code.
                if (!string.IsNullOrWhiteSpace(qCompro))
                    return qCompro.Trim();
            }

            // Fallback: parámetro de los usecases de la tienda.
            var usecases = await db.Usecase
                .AsNoTracking()
                .Where(u => u.Esnodo == true && (u.Formul == "Catalogo" || u.Formul == "Carrito"))
                .Select(u => new { u.Formul, u.Parame })
                .ToListAsync(ct);

            // Catalogo takes priority over Carrito; Carrito is read only when Catalogo is absent
            // or yields null for "Compro". If several usecases share a Formul, the first row
            // returned wins, and no order is imposed on the query.
            string? compro = ParametroDeLaTienda(usecases.FirstOrDefault(n => n.Formul == "Catalogo")?.Parame, "Compro")
                          ?? ParametroDeLaTienda(usecases.FirstOrDefault(n => n.Formul == "Carrito")?.Parame, "Compro")
                          ?? "PW2";

            // Never null: "PW2" closes the chain.
            return compro;
        }
    }
}
