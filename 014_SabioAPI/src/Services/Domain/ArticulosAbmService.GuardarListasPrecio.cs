/*
 * Saves an article's price-list entries, each keyed by list number and validity date with the time
 * part dropped. Removals are queued first, then each incoming entry is inserted or updated. When
 * an update changes price, commission or max bonus, it saves at once and writes a before/after log
 * entry. A final save persists whatever is still pending.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;
using System.Text;

namespace SabioAPI.Services.Domain;

public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
{
    public async Task GuardarListasPrecioAsync(
        SabioDbContext.SabioDbContext db,
        ArticulosModel art,
        List<ArticuloABMListaEdicionDTO> nuevas,
        List<ArticuloABMListaClaveDTO> quitadas,
        short usuari,
        string permiso)
    {
        // A null IVA counts as 0%, so the "C/iva" figures in the log then equal the net price.
        decimal ivaPct = art.Iva ?? 0m;

        // Keys that are both removed and re-sent count as edits, not delete-plus-insert. That way
        // they go through the update branch and get logged when their values change.
        HashSet<(short Lista, DateTime Fec)> clavesNuevas =
            nuevas.Select(n => (n.Lista, n.Fecvig.Date)).ToHashSet();

        foreach (ArticuloABMListaClaveDTO q in quitadas.Where(q => !clavesNuevas.Contains((q.Lista, q.Fecvig.Date))))
        {
            DateTime fec = q.Fecvig.Date;
            // Only marks the matching rows as deleted; nothing is sent to the database until a
            // later SaveChangesAsync.
            db.Precios_X_Listapre.RemoveRange(
                db.Precios_X_Listapre.Where(p =>
                    p.Codart == art.Codigo &&
                    p.Lista == q.Lista &&
                    p.Fecvig == fec));
        }

        foreach (ArticuloABMListaEdicionDTO n in nuevas)
        {
            DateTime fec = n.Fecvig.Date;
            // Looks the row up in the database by article, list and date-only validity.
            Precios_X_ListapreModel? reg = await db.Precios_X_Listapre.FirstOrDefaultAsync(p =>
                p.Codart == art.Codigo && p.Lista == n.Lista && p.Fecvig == fec);
            if (reg == null)
            {
                db.Precios_X_Listapre.Add(new Precios_X_ListapreModel
                {
                    Codart = art.Codigo,
                    Lista = n.Lista,
                    Fecvig = fec,
                    Precio = n.Precio,
                    Comisi = n.Comisi ?? 0,
                    Maxbon = n.Maxbon ?? 0,
                });
            }
            else
            {
                decimal nuevaComisi = n.Comisi ?? 0;
                decimal nuevaBon = n.Maxbon ?? 0;
                // Null stored values compare as 0, so a change from null to 0 is not logged.
                if ((reg.Precio ?? 0) != n.Precio || (reg.Comisi ?? 0) != nuevaComisi || (reg.Maxbon ?? 0) != nuevaBon)
                {
                    StringBuilder log = new StringBuilder();
                    log.AppendLine($"Se cambio precio al producto {art.Codigo} lista {reg.Lista} fec.vig. {reg.Fecvig:dd/MM/yyyy}");
                    log.AppendLine("Antes: ");
                    // Worked example: a stored price of 100 with 21% IVA logs "C/iva" as 100 * (1
                    // + 21/100) = 121.
                    log.AppendLine($"Precio: {reg.Precio ?? 0:n} C/iva {((reg.Precio ?? 0) * (1 + (ivaPct / 100))):n}");
                    log.AppendLine($"Comision: {reg.Comisi ?? 0:n}");
                    log.AppendLine($"Max.Bon.: {reg.Maxbon ?? 0:n}");
                    reg.Precio = n.Precio;
                    reg.Comisi = nuevaComisi;
                    reg.Maxbon = nuevaBon;
                    log.AppendLine("Despues: ");
                    log.AppendLine($"Precio: {n.Precio:n} C/iva {(n.Precio * (1 + (ivaPct / 100))):n}");
                    log.AppendLine($"Comision: {nuevaComisi:n}");
                    log.AppendLine($"Max.Bon.: {nuevaBon:n}");
                    // Saves before logging. This also flushes any removals and inserts queued so
                    // far, not just this update.
                    await db.SaveChangesAsync();
                    await _logService.AppendLogWithUseCaseCodeAsync(
                        db,
                        usuari,
                        permiso,
                        log.ToString(),
                        (int)Math.Min(ValLegacy(art.Codigo), int.MaxValue),
                        art.Codigo);
                }
            }
        }

        // Persists the remaining queued removals and inserts, including when no logged update
        // triggered an earlier save.
        await db.SaveChangesAsync();
    }
}
