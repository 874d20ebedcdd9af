using System.Text.Json;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using static QuataTia.Tools.ComportamientoCatalog;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
{
    private sealed partial record TalonariosArmados;

    /// <summary>
    /// Metadatos de un campo editable del tipo de comprobante: cómo se lee y se escribe su valor
    /// como string sobre <see cref="ComprobanteTipoDTO"/>.
    /// </summary>
    private sealed record CampoEditable(
            string Nombre,
            Func<ComprobanteTipoDTO, string> Leer,
            Func<ComprobanteTipoDTO, string, string> Escribir);

    /// <summary>
    /// Una "plantilla" del tipo de comprobante.
    /// </summary>
    private sealed record Plantilla(
            string Familia,
            string Canonico,
            string Descri,
            string Tabla,
            bool Afesal,
            string Signo,
            bool MueveStock,
            string SignoStock,
            bool Compromete,
            bool Descpr,
            short Libiva);

    /// <summary>
    /// Payload that carries only the Circuito string. Because it is a record, two payloads with the
    /// same Circuito compare equal and hash alike, so they collapse into one entry when used in
    /// sets or as dictionary keys. Null is not rejected here, so callers must not assume Circuito
    /// is set.
    /// </summary>
    private sealed record ComprobanteReglaPayload(string Circuito);
}
