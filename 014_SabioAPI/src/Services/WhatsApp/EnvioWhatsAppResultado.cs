/*
 * Holds a send result: an Ok flag plus optional error text, conversation id and message id.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.Extensions.Options;

namespace SabioAPI.Services.WhatsApp
{
    public record EnvioWhatsAppResultado(bool Ok, string? Error = null, string? ConversacionId = null, string? MessageId = null);
}
