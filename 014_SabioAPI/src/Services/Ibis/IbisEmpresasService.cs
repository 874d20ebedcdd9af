using System.Globalization;
using Comunes;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Ibis;
using SabioAPI.RalbeTia.Consumo;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Playground.Fabrica;
using SabioDbContext;

namespace SabioAPI.Services.Ibis;

/// <summary>
/// Las empresas de Ibis en este servidor: el alta (la base copiada de la modelo, su entrada en
/// Settings:Empresas con la fecha de corte de la prueba y el usuario del titular), lo que la empresa
/// ya cargó, lo que ocupa y el fin de la prueba cuando contrata el plan.
/// </summary>
public class IbisEmpresasService
{
    private readonly IConfiguration configuracion;
    private readonly IAppSettingsService appSettings;
    private readonly IConfiguracionEmpresasService empresas;
    private readonly ISabioDbContextFactory dbFactory;
    private readonly CupoIa cupo;
    private readonly ConsumoIaMensual consumo;

    public IbisEmpresasService(IConfiguration configuracion, IAppSettingsService appSettings, IConfiguracionEmpresasService empresas,
        ISabioDbContextFactory dbFactory, CupoIa cupo, ConsumoIaMensual consumo)
    {
        this.configuracion = configuracion;
        this.appSettings = appSettings;
        this.empresas = empresas;
        this.dbFactory = dbFactory;
        this.cupo = cupo;
        this.consumo = consumo;
    }

    private IbisConfig Config => this.configuracion.GetSection("Settings:Ibis").Get<IbisConfig>() ?? new IbisConfig();

    /// <summary>Si el alias ya es de una empresa de este servidor.</summary>
    public bool AliasEnUso(string alias) => this.empresas.ObtenerConfigPorAlias(alias) != null;

    /// <summary>
    /// Crea la empresa del alta: la base como copia de la base modelo en el Postgres de Playground:Postgres,
    /// su entrada en Settings:Empresas (con la prueba hasta hoy más los días de prueba) y el usuario
    /// administrador del titular, que entra con su mail y la clave que eligió. Un reintento con el mismo
    /// alta reutiliza la base y el usuario que haya dejado el intento anterior. Devuelve el usuario, o la falla.
    /// </summary>
    public async Task<(string? Usuario, string? Falla)> CrearAsync(IbisAltaDTO alta, string clave, CancellationToken ct)
    {
        string alias = (alta.Alias ?? "").Trim().ToLowerInvariant();
        string mail = (alta.Mail ?? "").Trim().ToLowerInvariant();
        PlaygroundPostgresConfig pg = PlaygroundRutas.Config(this.configuracion).Postgres;
        if (string.IsNullOrWhiteSpace(pg.Clave))
            return (null, "Falta la clave del Postgres de Ibis: completá Settings:Playground:Postgres:Clave.");

        try
        {
            IbisConfig ibis = this.Config;
            PostgresCrudo crudo = new PostgresCrudo(pg, PostgresCrudo.NombrePara(alias));
            if (!await crudo.ExisteAsync(ct))
                await crudo.CrearDesdeAsync(ibis.BaseModelo, ct);

            AppSettings settings = this.appSettings.GetAppSettings();
            settings.Settings.Empresas[alias] = new Empresa
            {
                Nombre = alta.Empresa,
                Motor = "Postgres",
                Server = pg.Servidor,
                Port = pg.Puerto.ToString(CultureInfo.InvariantCulture),
                Database = crudo.Base,
                User = pg.Usuario,
                Pass = pg.Clave,
                ClaveAnthropic = (ibis.ClaveAnthropic ?? "").Trim(),
                Funciones = new FuncionesEmpresa { Selrovik = true, Tableros = true },
                PruebaHasta = DateTime.Today.AddDays(Math.Max(1, ibis.DiasDePrueba)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            };
            if (!this.appSettings.SaveAppSettingsConRespaldo(settings, this.appSettings.GetVersion()).Escrito)
                return (null, "La configuración cambió mientras se grababa la empresa.");
            (this.configuracion as IConfigurationRoot)?.Reload();

            await using SabioDbContext.SabioDbContext db = this.dbFactory.CreateDbContext(alias);
            await db.Empresas.Where(e => e.Numero == 1)
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.Nombre, alta.Empresa).SetProperty(e => e.Cuit, alta.Cuit), ct);

            // En Ibis se entra con el mail (LoginService lo busca en EMAIL); LOGIN admite 10 letras.
            UsuariosModel? usuario = await db.Usuarios.FirstOrDefaultAsync(u => u.Email == mail, ct);
            if (usuario == null)
            {
                string login = mail.Split('@')[0];
                usuario = new UsuariosModel
                {
                    Numero = (short)((await db.Usuarios.MaxAsync(u => (short?)u.Numero, ct) ?? 0) + 1),
                    Login = login.Length > 10 ? login[..10] : login,
                    Deposi = await db.Usuarios.OrderBy(u => u.Numero).Select(u => u.Deposi).FirstOrDefaultAsync(ct),
                    Email = mail,
                };
                db.Usuarios.Add(usuario);
            }
            usuario.Nombre = alta.Nombre.Length > 40 ? alta.Nombre[..40] : alta.Nombre;
            usuario.Clave = GestionUsuariosService.ClaveEnmascarada;
            usuario.Url = EncriptadorWS.EncriptarCadena(clave);
            usuario.Esroot = true;
            usuario.Habili = false;
            usuario.Activo = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
            return (mail, null);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Ibis: no se pudo crear la empresa {Alias}", alias);
            return (null, ex.Message);
        }
    }

    /// <summary>Lo que la empresa ya cargó: clientes, artículos y comprobantes.</summary>
    public async Task<Dictionary<string, int>> ContarAsync(string alias, CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = this.dbFactory.CreateDbContext(alias);
        return new Dictionary<string, int>
        {
            ["clientes"] = await db.Cuentas.CountAsync(c => db.Tipocuenta.Any(t => t.Numero == c.Tipo && t.Esdeud == true), ct),
            ["articulos"] = await db.Articulos.CountAsync(ct),
            ["comprobantes"] = await db.Movcontables.CountAsync(ct),
        };
    }

    /// <summary>
    /// Lo que la empresa lleva cargado, lo que gastó de Claudia este mes frente a su tope y lo que ocupa su
    /// base. Los registros van sin tope: ningún plan los limita.
    /// </summary>
    public async Task<IbisUsoDTO> UsoAsync(string alias, bool enPrueba, CancellationToken ct)
    {
        Dictionary<string, int> cuenta = await this.ContarAsync(alias, ct);
        await using SabioDbContext.SabioDbContext db = this.dbFactory.CreateDbContext(alias);
        long bytes = await db.Database.SqlQueryRaw<long>("SELECT pg_database_size(current_database()) AS \"Value\"").SingleAsync(ct);
        return new IbisUsoDTO
        {
            EnPrueba = enPrueba,
            Registros = cuenta.Select(c => new IbisMedidaDTO
            {
                Clave = c.Key,
                Titulo = c.Key switch { "clientes" => "Clientes", "articulos" => "Artículos", _ => "Comprobantes" },
                Usado = c.Value,
            }).ToList(),
            Claudia = new List<IbisMedidaDTO>
            {
                new IbisMedidaDTO
                {
                    Clave = "claudia",
                    Titulo = "Claudia este mes",
                    Usado = this.consumo.DeEmpresa(alias, CupoIa.MesActual()).Sum(f => f.Usd),
                    Tope = this.cupo.TopesDe(alias).Empresa,
                    Unidad = "USD",
                },
            },
            Espacio = new IbisEspacioDTO { BaseMb = Math.Round(bytes / 1048576m, 1) },
        };
    }

    /// <summary>La empresa contrató el plan: su entrada en Settings:Empresas deja de tener fecha de corte.</summary>
    public Task TerminarPruebaAsync(string alias, CancellationToken ct)
    {
        AppSettings settings = this.appSettings.GetAppSettings();
        Empresa? empresa = settings.Settings.Empresas.FirstOrDefault(e => string.Equals(e.Key, alias, StringComparison.OrdinalIgnoreCase)).Value;
        if (empresa == null || string.IsNullOrEmpty(empresa.PruebaHasta))
            return Task.CompletedTask;
        empresa.PruebaHasta = "";
        this.appSettings.SaveAppSettingsConRespaldo(settings, this.appSettings.GetVersion());
        (this.configuracion as IConfigurationRoot)?.Reload();
        return Task.CompletedTask;
    }
}
