/*
 * Builds a read-only detail record for one use case, looked up by its normalized code. It returns
 * null when the code is blank or matches no row. When the read permission check fails, it returns
 * a record holding only the code and one warning. Otherwise it loads the use-case row and the tree
 * entry named by its branch. It then adds counts of enabled direct user grants, group grants and
 * children, plus a sample of up to 20 children, before adding warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class ConfiguracionIAService : ServiceErrorBase, IConfiguracionIAService
{
    public async Task<CasoUsoDetalleDTO?> RadiografiaCasoUsoAsync(
        string alias, string codigo, CancellationToken ct)
    {
        // Turns "  ab1 " into "AB1"; every later query compares against this form.
        codigo = (codigo ?? string.Empty).Trim().ToUpperInvariant();
        if (codigo.Length == 0) return null;

        // A denied read gives a non-null record, so callers can tell it apart from the null of an
        // unknown code.
        if (!await PuedeLeerAsync(alias, PermisoVerCasosUso))
            return new CasoUsoDetalleDTO { Codigo = codigo, Avisos = new List<string> { SinLectura(PermisoVerCasosUso, "la configuración de casos de uso") } };

        // One context per alias, disposed when the method returns.
        await using var db = _db.CreateDbContext(alias);

        var c = await db.Usecase
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Codigo == codigo, ct);
        if (c is null) return null;

        var rama = (c.Rama ?? string.Empty).Trim();
        ArbolModel? arbol = null;
        // RamaExiste is false both when the branch is blank and when no tree row matches it.
        if (rama.Length > 0)
        {
            arbol = await db.Arbol.AsNoTracking().FirstOrDefaultAsync(a => a.Codigo == rama, ct);
        }

        var ficha = new CasoUsoDetalleDTO
        {
            Codigo = (c.Codigo ?? codigo).Trim(),
            Descri = (c.Descri ?? string.Empty).Trim(),
            Label = c.Label?.Trim(),
            EsNodo = c.Esnodo ?? false,
            Formul = c.Formul?.Trim(),
            Parame = c.Parame,
            Rama = rama,
            Nodo = (c.Nodo ?? string.Empty).Trim(),
            Bloque = c.Bloque ?? false,
            Oculta = c.Oculta ?? false,
            Image1 = c.Image1?.Trim(),
            Image2 = c.Image2?.Trim(),
            Webmnu = c.Webmnu?.Trim(),
            Weburl = c.Weburl?.Trim(),
            Config = c.Config,
            RamaExiste = arbol is not null,
            RamaLabel = arbol?.Label?.Trim(),
        };

        // Only enabled user grants are counted; group grants are counted without that filter.
        ficha.UsuariosDirectos = await db.Perusuarios.AsNoTracking()
            .CountAsync(p => p.Casous == codigo && p.Habili == true, ct);
        ficha.Grupos = await db.Pergrupo.AsNoTracking()
            .CountAsync(p => p.Casous == codigo, ct);

        // Muestra acotada a 20 hijos; el total es `Hijos`.
        ficha.Hijos = await db.Usecase.AsNoTracking()
            .CountAsync(u => u.Nodo == codigo && u.Codigo != codigo, ct);
        ficha.Parametros = PartirParame(c.Parame);
        if (ficha.Hijos > 0)
        {
            // Excludes the row itself in case its Nodo names itself; ordering by code keeps the
            // sample stable between calls.
            var hijos = await db.Usecase.AsNoTracking()
                .Where(u => u.Nodo == codigo && u.Codigo != codigo)
                .OrderBy(u => u.Codigo)
                .Take(20)
                .Select(u => new { u.Codigo, u.Label, u.Descri, u.Esnodo })
                .ToListAsync(ct);
            // A null Esnodo falls to the "(permiso)" tag.
            ficha.HijosMuestra = hijos
                .Select(u => $"{(u.Codigo ?? "").Trim()} — {Preferir(u.Label?.Trim(), u.Descri?.Trim())}{(u.Esnodo ?? false ? " (pantalla)" : " (permiso)")}")
                .ToList();
        }

        AgregarAvisos(ficha);
        return ficha;
    }
}
