using System.Threading;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Automatización "Envío de un diseño de cubo": arma el diseño como un Excel y lo manda — los totales
/// quedan en el cuerpo del mail. La configuración apunta a un diseño por su Numero.
/// Para abrirlo hay que tener acceso a la usecase de Cubos OLAP (ViewsAccess «frmCubosOLAP») y al
/// diseño mismo (ViewAccess «NroVista»).
/// </summary>
public sealed class AccionEnvioCubo : IAutomatizacionAccion
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly ICubosService _cubos;

    // Acceso a leer el diseño: la usecase de Cubos OLAP y el diseño.
    internal const string Formulario = "frmCubosOLAP";
    internal const string ClaveDiseno = "NroVista";

    // Los cubos que hay guardados en PARAMES (codigos CUBO-…, con nombre en Descri), para mostrar
    // "Cubo Ventas — diseño X" en vez de "Cubo CUBO-VENTAS — diseño X".
    private const string PrefijoCubo = "CUBO-";
    /// <summary>
    /// Per-alias cache of the Cubos OLAP usecases, filled on first use and never refreshed or
    /// evicted, so usecase changes only show up in a new instance. Keys ignore case.
    /// </summary>
    private readonly Dictionary<string, List<(string Caso, string Grupo)>> _casos;

    public AccionEnvioCubo(ISabioDbContextFactory dbFactory, ISistemaConfigService sistemaConfig, ICubosService cubos)
    {
        _dbFactory = dbFactory;
        _sistemaConfig = sistemaConfig;
        _cubos = cubos;
        _casos = new Dictionary<string, List<(string, string)>>(StringComparer.OrdinalIgnoreCase);
    }

    public string Plantilla => "CUBO";

    /// <summary>Los casos (usecases) por los que se tiene acceso a Cubos OLAP, guardados por alias.</summary>
    private async Task<List<(string Caso, string Grupo)>> CasosAsync(string alias)
    {
        // A cached empty list also counts as a hit, so an alias with no usecases is not queried
        // again.
        if (_casos.TryGetValue(alias, out var casos))
        {
            return casos;
        }

        using (SabioDbContext.SabioDbContext context = _dbFactory.CreateDbContext(alias))
        {
            var lista = await context.Usecase.AsNoTracking().Where(u => u.Formul == Formulario)
                .Select(u => new { u.Codigo, u.Parame }).ToListAsync();
            // Codigo is trimmed but Parame is kept as stored; both go to
            // AutomatizacionPermisos.PuedeAbrir.
            casos = lista.Select(u => (u.Codigo.Trim(), u.Parame)).ToList();
            _casos[alias] = casos;

            return casos;
        }
    }

    /// <summary>Cubo (código) → nombre lindo, desde los cubos que hay guardados en PARAMES (codigos CUBO-…).</summary>
    private async Task<Dictionary<string, string>> NombresCubosAsync(string alias)
    {
        Dictionary<string, ParametrosModel> parametros = await _sistemaConfig.GetParametrosAsync(alias);

        return parametros.Values
            .Where(p => p.Codigo.StartsWith(PrefijoCubo, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.Memo1))
            .GroupBy(p => p.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => string.IsNullOrWhiteSpace(g.First().Descri) ? g.Key : g.First().Descri.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    public async Task<AutomatizacionPlantillaDTO> CatalogoAsync(string alias, AutomatizacionUsuario usuario)
    {
        List<(string Caso, string Grupo)> casos = await CasosAsync(alias);
        Dictionary<string, string> nombres = await NombresCubosAsync(alias);

        var plantilla = new AutomatizacionPlantillaDTO
        {
            Codigo = Plantilla,
            Nombre = "Envío de un diseño de cubo",
            Descripcion = "Manda un diseño de Cubos OLAP en Excel, con los totales en el cuerpo del mail, cada cuánto quieras y con el período que elijas.",
            Icono = "bar-chart-2",
        };

        using (SabioDbContext.SabioDbContext context = _dbFactory.CreateDbContext(alias))
        {
            var disenos = await context.Detcubos.AsNoTracking()
                .Select(d => new { d.Numero, d.Nombre, d.Cubo }).ToListAsync();

            plantilla.Opciones = disenos
                .Where(d => nombres.ContainsKey(d.Cubo.Trim()) && AutomatizacionPermisos.PuedeAbrir(usuario, casos, ClaveDiseno, d.Numero))
                .Select(d => new AutomatizacionOpcionDTO { Numero = d.Numero, Nombre = d.Nombre.Trim(), Cubo = d.Cubo.Trim(), Grupo = nombres[d.Cubo.Trim()] })
                .OrderBy(o => o.Grupo, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(o => o.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Aplica is true as soon as one design is selectable.
            plantilla.Aplica = plantilla.Opciones.Count > 0;
            if (!plantilla.Aplica)
            {
                // This only checks whether any design exists at all. Designs whose cube has no
                // CUBO- entry also end up in the no-permission message.
                plantilla.NoAplica = disenos.Count == 0
                    ? "Todavía no hay diseños de cubos guardados. Armá uno en Cubos OLAP y guardalo."
                    : "No tenés acceso a Cubos OLAP ni a ningún diseño: pedile al administrador el permiso.";
            }

            return plantilla;
        }
    }

    public async Task<AutomatizacionDescripcion> DescribirAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionUsuario usuario)
    {
        using (SabioDbContext.SabioDbContext context = _dbFactory.CreateDbContext(alias))
        {
            var diseno = await context.Detcubos.AsNoTracking()
                .Where(x => x.Numero == config.Diseno)
                .Select(x => new { x.Nombre, x.Cubo }).FirstOrDefaultAsync();
            string? nombre = string.IsNullOrWhiteSpace(config.Nombre) ? null : config.Nombre.Trim();
            // A deleted design is not an error. It is returned as a description that reports the
            // problem, keeping a custom name when one was set.
            if (diseno == null)
            {
                return new AutomatizacionDescripcion(nombre ?? $"Diseño N° {config.Diseno}", "Diseño de cubo", null, $"El diseño N° {config.Diseno} ya no existe: puede que lo hayan eliminado en Cubos OLAP.");
            }

            string cubo = diseno.Cubo.Trim();
            Dictionary<string, string> nombres = await NombresCubosAsync(alias);
            // A cube with no CUBO- entry is shown by its raw code.
            string linea = $"Cubo {nombres.GetValueOrDefault(cubo, cubo)} · diseño «{diseno.Nombre.Trim()}» en Excel";
            AutomatizacionUsuario u = usuario;
            List<(string Caso, string Grupo)> casos = await CasosAsync(alias);
            // Unlike the catalog, a missing CUBO- entry is not flagged here; only permission is
            // checked.
            string? problema = AutomatizacionPermisos.PuedeAbrir(u, casos, ClaveDiseno, config.Diseno)
                ? null
                : $"{usuario.Nombre} no tiene permiso para abrir ese diseño (Cubos OLAP o su acceso directo).";

            return new AutomatizacionDescripcion(nombre ?? diseno.Nombre.Trim(), linea, cubo, problema);
        }
    }

    public Task<AutomatizacionArmado> ArmarAsync(string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct)
    {
        // Everything is delegated to ICubosService, and the whole config is passed along with the
        // design number.
        return _cubos.ArmarEnvioAsync(alias, config.Diseno, config, turno, prueba, ct);
    }
}
