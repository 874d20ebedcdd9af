/*
 * Declares private data shapes nested in the service. There are two positional records and two
 * mutable property bags, and none of them has logic of its own. ExtraccionRaw gathers issuer,
 * header, amounts, lines and associations in one object. ContactoEmisorRaw repeats only the
 * issuer's name and contact fields. Because all four are private to the partial class, only its
 * other parts can create or read them.
 */
using Comunes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.RalbeTia;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Npgsql;

namespace SabioAPI.Services.Domain
{
    public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
    {
        /// <summary>
        /// PriorArt is a positional record, so equality compares Codart, Descri and Veces by value,
        /// and two instances holding the same three values count as equal.
        /// </summary>
        private sealed record PriorArt(string Codart, string Descri, int Veces);
        /// <summary>
        /// ArtCat has the same value equality; MueveStock is a plain bool, so it reads false unless
        /// set.
        /// </summary>
        private sealed record ArtCat(string Codigo, string Descri, string Codpro, string Codbar, bool MueveStock);

        /// <summary>
        /// Extracción cruda de la IA antes de codificar/resolver contra el tenant.
        /// </summary>
        private sealed class ExtraccionRaw
        {
            public bool EsComprobante { get; set; }
            public bool EsRemito { get; set; }
            public string? TipoDetectado { get; set; }
            public string? Motivo { get; set; }
            // Datos crudos del emisor
            public string? CuitEmisor { get; set; }
            public string? RazonEmisor { get; set; }
            // Contacto/datos comerciales del emisor
            public string? DomicilioEmisor { get; set; }
            public string? TelefonoEmisor { get; set; }
            public string? MovilEmisor { get; set; }
            public string? MailEmisor { get; set; }
            public string? WwwEmisor { get; set; }
            public string? IngbruEmisor { get; set; }
            public string? CbuEmisor { get; set; }
            // Cabecera
            public string? CuitReceptor { get; set; }
            /// <summary>
            /// The non-nullable numbers in this block default to 0 when never assigned, so a
            /// missing value cannot be told apart from an explicit zero.
            /// </summary>
            public short TipoAfip { get; set; }
            public string? Letra { get; set; }
            public int PuntoVenta { get; set; }
            public long Numero { get; set; }
            public DateTime? FechaEmision { get; set; }
            public string? Cae { get; set; }
            public string? Moneda { get; set; }
            /// <summary>
            /// Cotizacion starts at 1 rather than 0, so an amount multiplied by it keeps its value
            /// when no rate is assigned; for example, a Total of 100 stays 100.
            /// </summary>
            public decimal Cotizacion { get; set; } = 1m;
            public decimal Total { get; set; }
            public decimal Neto { get; set; }
            public decimal Iva { get; set; }
            public decimal NoGravado { get; set; }
            public decimal Exento { get; set; }
            public decimal PercepcionIva { get; set; }
            public decimal PercepcionIibb { get; set; }
            /// <summary>
            /// These lists have no initializer, so they stay null until assigned, and readers must
            /// check before iterating.
            /// </summary>
            public List<CargaFacturaAlicuotaDTO> NetoPorAlicuota { get; set; }
            // Renglones
            public List<CargaFacturaRenglonDTO> Renglones { get; set; }
            // Asociaciones del bloque comprobantes asociados/remitos
            public List<CargaFacturaAsociadoDTO> ComprobantesAsociados { get; set; }
            public string? OrdenCompra { get; set; }
            public List<string> Remitos { get; set; }
            /// <summary>
            /// A nullable JsonElement keeps the JSON value unparsed, and null means nothing was
            /// assigned.
            /// </summary>
            public JsonElement? TipoCambioPapel { get; set; }
            public JsonElement? EquivalenteUsd { get; set; }
            public string? CondicionCancelacion { get; set; }
        }

        /// <summary>
        /// ContactoEmisorRaw holds the same property names as the issuer contact fields of
        /// ExtraccionRaw, without its CUIT, header, amounts or lines.
        /// </summary>
        private sealed class ContactoEmisorRaw
        {
            public string? RazonEmisor { get; set; }
            public string? DomicilioEmisor { get; set; }
            public string? TelefonoEmisor { get; set; }
            public string? MovilEmisor { get; set; }
            public string? MailEmisor { get; set; }
            public string? WwwEmisor { get; set; }
            public string? IngbruEmisor { get; set; }
            public string? CbuEmisor { get; set; }
        }
    }
}
