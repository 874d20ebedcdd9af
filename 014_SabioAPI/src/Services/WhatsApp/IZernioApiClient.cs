/*
 * Declares the client contract for the Zernio messaging service. It exposes two identity members,
 * Habilitado and Alias. Two methods return another IZernioApiClient for an alias or a CanalCrm
 * channel. The asynchronous operations cover accounts, conversations, messages, media, templates,
 * reactions, conversions, webhooks and sandbox sessions, and each takes an optional
 * CancellationToken. Send operations return EnvioWhatsAppResultado, while setup, conversion and
 * sandbox calls report their outcome as an Ok flag with an Error string.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.WhatsApp
{
    public interface IZernioApiClient
    {
        bool Habilitado { get; }

        string Alias { get; }

        /// <summary>
        /// Returns an IZernioApiClient rather than void, so an operation can be chained onto the
        /// result, for example ParaAlias(alias).ListarCuentasAsync().
        /// </summary>
        IZernioApiClient ParaAlias(string alias);

        IZernioApiClient ParaCanal(CanalCrm canal);

        /// <summary>
        /// Unlike the other operations, this is synchronous and void, so the caller gets no outcome
        /// to check.
        /// </summary>
        void RecordarCuentaDeConversacion(string conversacionId, string cuenta);

        Task<EnvioWhatsAppResultado> ResponderComentarioAsync(string postId, string comentarioId, string cuenta, string texto, CancellationToken ct = default);

        Task<EnvioWhatsAppResultado> ResponderComentarioPrivadoAsync(string postId, string comentarioId, string cuenta, string texto, CancellationToken ct = default);

        Task<List<ZernioCuentaDTO>> ListarCuentasAsync(CancellationToken ct = default);

        Task<string> ResolverCuentaAsync(CancellationToken ct = default);

        Task<ConexionWhatsAppDTO> ObtenerConexionAsync(CancellationToken ct = default);

        Task<List<ZernioConversacionDTO>> ListarConversacionesAsync(CancellationToken ct = default);

        Task<List<ZernioMensajeDTO>> ListarMensajesAsync(string conversacionId, int limite, CancellationToken ct = default);

        Task<ZernioMensajeDTO> ObtenerUltimoMensajeAsync(string conversacionId, CancellationToken ct = default);

        Task<DateTime?> ObtenerUltimoEntranteAsync(string conversacionId, CancellationToken ct = default);

        /// <summary>
        /// replyTo and textoEnPlantilla default to null, so callers that omit them pass null rather
        /// than an empty string.
        /// </summary>
        Task<EnvioWhatsAppResultado> EnviarTextoAsync(string conversacionId, string telefono, string texto, string replyTo = null,
            string textoEnPlantilla = null, CancellationToken ct = default);

        Task<CrmPlantillaReaperturaDTO> PlantillaDeReaperturaAsync(CancellationToken ct = default);

        /// <summary>
        /// Each button is an (Id, Titulo) tuple, and the buttons are passed as a read-only list.
        /// </summary>
        Task<EnvioWhatsAppResultado> EnviarBotonesAsync(string conversacionId, string texto, IReadOnlyList<(string Id, string Titulo)> botones, CancellationToken ct = default);

        Task<EnvioWhatsAppResultado> EnviarPlantillaAsync(string telefono, string plantilla, string idioma,
            IReadOnlyList<string> parametros, CancellationToken ct = default);

        /// <summary>
        /// Unlike EnviarMediaAsync, this addresses a phone number and contact name rather than a
        /// conversation id, while still taking raw bytes, file name and MIME type.
        /// </summary>
        Task<EnvioWhatsAppResultado> EnviarDocumentoPorPlantillaAsync(string telefono, string nombreContacto, string queEs,
            byte[] contenido, string nombreArchivo, string mimeType, CancellationToken ct = default);

        Task<EnvioWhatsAppResultado> EnviarMediaAsync(string conversacionId, byte[] contenido,
            string nombreArchivo, string mimeType, string texto, string replyTo = null, CancellationToken ct = default);

        Task<AdjuntoWhatsApp> DescargarMediaAsync(string url, CancellationToken ct = default);

        Task MarcarLeidaAsync(string conversacionId, CancellationToken ct = default);

        Task<(bool Ok, string Error)> AsegurarDatasetAsync(CancellationToken ct = default);

        /// <summary>
        /// valor is a nullable decimal, so a conversion can be sent with no value, and momentoUnix
        /// carries the event time as a long.
        /// </summary>
        Task<(bool Ok, string Error)> EnviarConversionAsync(string conversacionId, string evento, string eventoId,
            decimal? valor, string moneda, long momentoUnix, string codigoPrueba, CancellationToken ct = default);

        Task<EnvioWhatsAppResultado> ReaccionarAsync(string conversacionId, string mensajeId, string emoji, CancellationToken ct = default);

        Task<(bool Ok, string Error)> AsegurarWebhookAsync(CancellationToken ct = default);

        Task<bool> WebhookRegistradoAsync(CancellationToken ct = default);

        Task<List<SandboxSesionDTO>> ListarSesionesSandboxAsync(CancellationToken ct = default);

        /// <summary>
        /// Besides Ok and Error, the tuple carries a SandboxSesionDTO for the activated session.
        /// </summary>
        Task<(bool Ok, string Error, SandboxSesionDTO Sesion)> ActivarSandboxAsync(string telefono, CancellationToken ct = default);

        Task<(bool Ok, string Error)> RevocarSandboxAsync(string sesionId, CancellationToken ct = default);

    }
}
