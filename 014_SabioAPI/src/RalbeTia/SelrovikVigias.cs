using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Agenda;
using RalbeTia.Sdk.Permissions;
using SabioAPI.Services;
using SabioAPI.Services.Agenda.Automatizaciones;

namespace SabioAPI.RalbeTia;

/// <summary>
/// La vigía de un tirón en el proceso que maneja a Selrovik: con lo que encontró la automatización le
/// despierta el agente en la charla que dejó anotada, con los permisos de quien la creó.
/// </summary>
public sealed class SelrovikVigias : IAutomatizacionSelrovik
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IConfiguration _configuracion;
    private readonly SelrovikDespertador _despertador;

    public SelrovikVigias(ISabioDbContextFactory dbFactory, IConfiguration configuracion, SelrovikDespertador despertador)
    {
        _dbFactory = dbFactory;
        _configuracion = configuracion;
        _despertador = despertador;
    }

    public async Task DespertarAsync(string alias, int usuario, AutomatizacionSelrovikDTO selrovik, string titulo, string hallazgo)
    {
        var origen = await OrigenInternoAsync(_dbFactory, _configuracion, alias, usuario,
            selrovik.ChatId, selrovik.ChatTitulo, "SelrovikVigia");
        // Quien la creó ya no está habilitado: no se despierta el agente.
        if (origen is null) return;

        var aviso = $"{titulo}:\n{hallazgo}";
        if (!string.IsNullOrWhiteSpace(selrovik.Instruccion))
            aviso += "\n\nLo que te pidió el usuario para esto:\n" + selrovik.Instruccion;
        _despertador.Despertar(origen, selrovik.SesionId, motivo: titulo, aviso: aviso);
    }

    /// <summary>
    /// El origen de un turno que no pidió nadie en el momento (un encargo, una vigía, un turno cortado
    /// que se retoma): corre como el usuario que lo dejó, si sigue habilitado; si no, null.
    /// </summary>
    public static async Task<OrigenDelTurno?> OrigenInternoAsync(ISabioDbContextFactory dbFactory, IConfiguration configuracion,
        string alias, int usuario, string? chatId, string? chatTitulo, string origen)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        // Se lee sin caché: un cambio de habilitación o de root se toma en el próximo turno.
        var fila = await db.Usuarios.AsNoTracking()
            .Where(u => u.Numero == usuario && (u.Habili == null || u.Habili == false))
            .Select(u => new { u.Login, EsRoot = u.Esroot == true })
            .FirstOrDefaultAsync();
        if (fila is null) return null;

        var principal = new AgentPrincipal(alias, fila.Login, "0")
        {
            Alcance = AgentDataScope.Empresa,
            EsRoot = fila.EsRoot,
            EsEmpresaEquipo = EmpresasConsultaCruzada.Permite(configuracion, alias)
        };
        return new OrigenDelTurno(principal, chatId, chatTitulo, usuario,
            SelrovikIdentidad.Contexto(alias, fila.Login, usuario, fila.EsRoot, origen), OrigenDelTurno.DisparoFondo);
    }
}
