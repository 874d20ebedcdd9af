using Comunes;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.WhatsApp;
using SabioAPI.SabioIA.Services.Empresas;

namespace SabioAPI.RalbeTia.WhatsApp;

/// <summary>
/// Los avisos de la agenda y de las automatizaciones al WhatsApp vinculado de un usuario, por la
/// conexión de la empresa. Con la ventana de atención abierta (<see cref="SelrovikWhatsAppVinculos.VentanaAbierta"/>)
/// el aviso sale y queda anotado para reconocer después a qué contesta; cerrada, se guarda como
/// pendiente y sale con <see cref="EntregarPendientesAsync"/> cuando la persona vuelve a escribir.
/// </summary>
public sealed class SelrovikWhatsAppAvisos(
    SelrovikWhatsAppVinculos vinculos,
    IServiceScopeFactory scopes,
    IConfiguration configuracion,
    IaEmpresaConfig iaEmpresas) : ISelrovikWhatsAppAvisos
{
    /// <inheritdoc />
    public bool Disponible(string alias)
    {
        if (!AccionEncargoSelrovik.SelrovikPrendido(configuracion, iaEmpresas, alias))
        {
            return false;
        }

        using var scope = scopes.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IZernioApiClient>().ParaAlias(alias).Habilitado;
    }

    /// <inheritdoc />
    public bool Vinculado(string alias, int usuario) => vinculos.DeUsuario(alias, (short)usuario) is not null;

    /// <inheritdoc />
    public async Task<string?> AvisarAsync(string alias, int usuario, string texto,
        IReadOnlyList<AgendaAdjunto>? archivos = null, int evento = 0, CancellationToken ct = default,
        string? titulo = null)
    {
        var numero = (short)usuario;
        var vinculo = vinculos.DeUsuario(alias, numero);
        if (vinculo is null)
        {
            return "El usuario no tiene su WhatsApp vinculado a Selrovik.";
        }

        using var scope = scopes.CreateScope();
        var zernio = scope.ServiceProvider.GetRequiredService<IZernioApiClient>().ParaAlias(alias);

        // Fuera de la ventana WhatsApp no deja mandar texto libre: el aviso espera a que la persona
        // escriba, y se le manda la plantilla para que lo haga.
        if (vinculos.VentanaAbierta(alias, numero) != true)
        {
            vinculos.GuardarPendiente(alias, numero, texto, archivos ?? []);
            var plantilla = await zernio.EnviarTextoAsync(vinculo.Conversacion, vinculo.Telefono,
                "Tenés un aviso de Selrovik: contestá este mensaje y te lo mando.", null, titulo ?? texto, ct);
            return plantilla.Ok || plantilla.ConversacionId is not null ? null : plantilla.Error;
        }

        string? mensajeId = null;
        foreach (var parte in SelrovikWhatsAppTexto.Partir(texto))
        {
            var resultado = await zernio.EnviarTextoAsync(vinculo.Conversacion, vinculo.Telefono, parte, null, null, ct);
            if (!resultado.Ok)
            {
                return resultado.Error ?? "WhatsApp no aceptó el aviso.";
            }

            mensajeId ??= resultado.MessageId;
        }

        foreach (var archivo in archivos ?? [])
        {
            var media = await zernio.EnviarMediaAsync(vinculo.Conversacion, archivo.Contenido, archivo.Nombre,
                archivo.Tipo ?? "application/octet-stream", string.Empty, null, ct);
            if (!media.Ok)
            {
                return media.Error ?? $"WhatsApp no aceptó el archivo {archivo.Nombre}.";
            }
        }

        // Un aviso de un evento queda anotado: el «hecho» o el «1 hora» que conteste va contra él.
        if (evento != 0)
        {
            vinculos.AnotarAviso(alias, numero, evento, mensajeId);
        }

        return null;
    }

    /// <inheritdoc />
    public Task<string?> AvisarFallaAsync(string alias, int usuario, string nombre, string motivo,
        CancellationToken ct = default)
        => AvisarAsync(alias, usuario,
            $"Hola {nombre}: no pude contestarte por WhatsApp. {motivo}\n\nEscribime desde tu propio celular, el que vinculaste desde Selrovik en el portal.",
            null, 0, ct);

    /// <inheritdoc />
    public async Task<bool> EntregarPendientesAsync(string alias, short usuario, CancellationToken ct = default)
    {
        var todo = true;
        foreach (var pendiente in vinculos.TomarPendientes(alias, usuario))
        {
            var archivos = new List<AgendaAdjunto>();
            foreach (var archivo in pendiente.Archivos)
            {
                try
                {
                    archivos.Add(new AgendaAdjunto(archivo.Nombre, await File.ReadAllBytesAsync(archivo.Ruta, ct)));
                }
                catch (IOException ex)
                {
                    MyLogger.logger.Warning(ex, "[Selrovik-WhatsApp] No se pudo leer el archivo pendiente {Ruta}", archivo.Ruta);
                }
            }

            var motivo = await AvisarAsync(alias, usuario, pendiente.Texto, archivos, 0, ct);
            pendiente.Archivos.ForEach(SelrovikWhatsAppVinculos.BorrarArchivo);
            if (motivo is not null)
            {
                MyLogger.logger.Warning("[Selrovik-WhatsApp] No salió un aviso pendiente del usuario {Usuario} (empresa {Alias}): {Motivo}", usuario, alias, motivo);
                todo = false;
            }
        }

        return todo;
    }
}
