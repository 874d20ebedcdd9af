using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Vitrina;
using QuataTia.Piezas;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Vitrina;

/// <summary>
/// La vitrina de la landing: el catálogo de las demos cargadas (con las piezas y el circuito de su
/// rubro), la entrada del visitante a una de ellas con una sesión de solo lectura, y la preparación
/// de la base de una demo recién cargada.
/// </summary>
public sealed class VitrinaService(IConfiguration configuracion, ISabioDbContextFactory dbFactory, ILoginService login) : ServiceErrorBase
{
    private VitrinaConfig Config() => configuracion.GetSection("Settings:Vitrina").Get<VitrinaConfig>() ?? new VitrinaConfig();

    /// <summary>Cuántas veces por hora puede entrar una misma dirección.</summary>
    public int EntradasPorHora => Config().EntradasPorHora;

    /// <summary>Las demos que se pueden abrir: con la vitrina prendida, su rubro en el catálogo y su empresa en esta API.</summary>
    private List<(VitrinaDemoFicha Demo, RubroPiezas Rubro)> Demos() => !Config().Habilitada ? [] :
        VitrinaDemos.Leer().Select(f => (Demo: f, Rubro: CatalogoPiezas.Buscar(f.Rubro)))
            .Where(d => d.Rubro != null && configuracion.GetSection($"Settings:Empresas:{VitrinaDemos.Alias(d.Demo.Id)}").Exists())
            .Select(d => (d.Demo, d.Rubro!)).ToList();

    public async Task<VitrinaCatalogoDTO> CatalogoAsync(CancellationToken ct)
    {
        var catalogo = new VitrinaCatalogoDTO { Success = true };
        foreach (var (demo, rubro) in Demos())
        {
            await using var db = dbFactory.CreateDbContext(VitrinaDemos.Alias(demo.Id));
            var codigos = CatalogoPiezas.Pantallas(rubro).ToList();
            var nombres = await db.Usecase.AsNoTracking().Where(u => codigos.Contains(u.Codigo))
                .Select(u => new { u.Codigo, Nombre = u.Label ?? u.Descri }).ToDictionaryAsync(u => u.Codigo, u => u.Nombre, ct);
            catalogo.Rubros.Add(new VitrinaRubroDTO
            {
                Id = demo.Id, Rubro = rubro.Id, Nombre = demo.Nombre, Circuito = rubro.Circuito,
                Bajada = string.IsNullOrWhiteSpace(demo.Bajada) ? rubro.Bajada : demo.Bajada,
                Empresa = await db.Empresas.AsNoTracking().Where(e => e.Numero == 1).Select(e => e.Nombre).FirstOrDefaultAsync(ct) ?? demo.Nombre,
                Piezas = rubro.Piezas.Select(p => new VitrinaPiezaDTO
                {
                    Id = p.Id, Nombre = p.Nombre, Resumen = p.Resumen, Con = p.Con, Sin = p.Sin, Paso = p.Paso, EnElPaso = p.EnElPaso,
                    Prendida = rubro.Prendidas.Contains(p.Id, StringComparer.OrdinalIgnoreCase),
                    Pantallas = p.Pantallas.Select(c => new VitrinaPantallaDTO { Codigo = c, Nombre = nombres.GetValueOrDefault(c) }).ToList()
                }).ToList(),
                Flujo = rubro.Flujo.Select(f => new VitrinaPasoDTO
                { Id = f.Id, Nombre = f.Nombre, Detalle = f.Detalle, Pieza = f.Pieza, SinPieza = f.SinPieza, Pantalla = f.Pantalla }).ToList(),
                Preguntas = rubro.Preguntas.ToList(),
                FueraDeLaWeb = string.IsNullOrWhiteSpace(rubro.FueraDeLaWeb) ? null : rubro.FueraDeLaWeb,
                Tienda = rubro.Piezas.Any(p => p.Id == "tienda-b2b")
            });
        }
        return catalogo;
    }

    /// <summary>
    /// Abre la demo (por su id, o la primera de ese rubro) con una sesión de solo lectura: como el usuario
    /// de la vitrina o, en la vista «tienda», como un cliente del portal. El token va en el fragmento de
    /// la dirección del portal, que no llega a los servidores ni a sus registros.
    /// </summary>
    public async Task<VitrinaEntradaDTO> EntrarAsync(string? rubro, string? vista, CancellationToken ct)
    {
        var cfg = Config();
        var demos = Demos();
        var (demo, piezas) = demos.FirstOrDefault(d => string.Equals(d.Demo.Id, rubro?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (demo == null) (demo, piezas) = demos.FirstOrDefault(d => string.Equals(d.Rubro.Id, rubro?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (demo == null) return Falla(CreateNotFoundError("Esa demo no está en la vitrina."));
        if (VitrinaSesion.Vivas() >= cfg.MaxSesiones) return Falla(CreateErrorModel("La demo está completa: probá en un rato.", 503));
        var portal = (string.IsNullOrWhiteSpace(cfg.UrlPortal) ? configuracion["Settings:Playground:Stack:UrlFront"] : cfg.UrlPortal)?.Trim().TrimEnd('/');
        if (!Uri.TryCreate(portal, UriKind.Absolute, out var uri)) return Falla(CreateErrorModel("La vitrina no tiene un portal donde abrirse.", 503));

        var alias = VitrinaDemos.Alias(demo.Id);
        var sesion = Guid.NewGuid().ToString("N");
        var tienda = string.Equals(vista, "tienda", StringComparison.OrdinalIgnoreCase);
        await using var db = dbFactory.CreateDbContext(alias);
        var empresa = await db.Empresas.AsNoTracking().Where(e => e.Numero == 1).Select(e => e.Nombre).FirstOrDefaultAsync(ct);
        QuataTia.DTOs.Login.AuthenticationResponseDTO? acceso = null;
        if (tienda)
        {
            var cliente = await db.Cuentas.AsNoTracking().Join(db.Tipocuenta, c => c.Tipo, t => t.Numero, (c, t) => new { c, t })
                .Where(x => x.t.Esdeud == true && x.c.Mail != null && (x.c.Habili == null || x.c.Habili == false))
                .Join(db.Usuarios, x => x.c.Permiso, u => u.Numero, (x, u) => new { x.c.Numint, x.c.Numero, x.c.Mail, x.c.Nombre, u.Deposi })
                .OrderBy(x => x.Numint).FirstOrDefaultAsync(ct);
            if (cliente != null)
                acceso = login.SesionDeVitrinaCliente(alias, piezas.Id, sesion, cliente.Numint, cliente.Mail, cliente.Nombre, cliente.Deposi, empresa, cliente.Numero, cfg.MinutosSesion);
        }
        else
        {
            var usuario = await db.Usuarios.AsNoTracking().Where(u => u.Login == VitrinaSesion.LoginUsuario && (u.Habili == null || u.Habili == false))
                .Select(u => new { u.Numero, u.Nombre, u.Deposi }).FirstOrDefaultAsync(ct);
            if (usuario != null)
                acceso = login.SesionDeVitrina(alias, piezas.Id, sesion, usuario.Numero, VitrinaSesion.LoginUsuario, usuario.Nombre, usuario.Deposi, empresa, cfg.MinutosSesion);
        }
        if (acceso == null || string.IsNullOrEmpty(acceso.Token))
            return Falla(CreateErrorModel(tienda ? "Esta demo no tiene un cliente para ver la tienda." : "Esta demo todavía no está preparada: hay que cargarla de nuevo.", 503));

        VitrinaSesion.Abrir(sesion);
        return new VitrinaEntradaDTO
        {
            Success = true,
            Inicio = tienda ? null : piezas.Inicio,
            Ventana = sesion,
            Src = portal + "/vitrina#" + Uri.EscapeDataString(acceso.Token),
            Origen = uri.GetLeftPart(UriPartial.Authority),
            Expira = acceso.Expiration.ToString("o")
        };
    }

    /// <summary>
    /// Deja la base de la demo lista para la vitrina: el usuario «vitrina» con permiso sobre las pantallas
    /// del rubro que la base tiene a la vista, y solo sobre ellas. Devuelve cuántas son (0: ninguna).
    /// </summary>
    public async Task<int> PrepararBaseAsync(string id, RubroPiezas rubro, string nombre, DateTime cargada, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(VitrinaDemos.Alias(id));
        var codigos = CatalogoPiezas.Pantallas(rubro).ToList();
        var aLaVista = await db.Usecase.AsNoTracking().Where(u => codigos.Contains(u.Codigo) && u.Oculta != true).Select(u => u.Codigo).ToListAsync(ct);
        if (aLaVista.Count == 0) return 0;

        var usuario = await db.Usuarios.FirstOrDefaultAsync(u => u.Login == VitrinaSesion.LoginUsuario, ct);
        if (usuario == null)
        {
            usuario = new UsuariosModel
            {
                Numero = (short)((await db.Usuarios.MaxAsync(u => (short?)u.Numero, ct) ?? 0) + 1),
                Login = VitrinaSesion.LoginUsuario,
                Deposi = await db.Usuarios.OrderBy(u => u.Numero).Select(u => u.Deposi).FirstOrDefaultAsync(ct)
            };
            db.Usuarios.Add(usuario);
        }
        usuario.Nombre = nombre;
        usuario.Habili = false;
        db.Perusuarios.RemoveRange(await db.Perusuarios.Where(p => p.Usuari == usuario.Numero).ToListAsync(ct));
        db.Perusuarios.AddRange(aLaVista.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(c => new PerusuariosModel { Usuari = usuario.Numero, Casous = c, Habili = true }));
        await db.SaveChangesAsync(ct);
        return aLaVista.Count;
    }

    private static VitrinaEntradaDTO Falla(QuataTia.DTOs.DTOModels.ErrorModelDTO error) => new() { Success = false, Error = error };
}
