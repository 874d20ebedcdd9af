/*
 * Nested holders group collected record lists and pair them with two timestamps, and Datos.De
 * narrows the lists to a single EquipoId.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using SabioDbContext;
using System.Linq;

namespace SabioAPI.Services.BuhoV2;

public partial class BuhoEquiposService : BuhoServiceBase, IBuhoEquiposService
{
    private sealed class Datos
    {
        public List<Registro> Registros { get; } = [];
        public List<Episodio> Episodios { get; } = [];
        public List<Movimiento> Movimientos { get; } = [];
        public List<Registro> SinStock { get; } = [];
        public List<Faltante> Faltantes { get; } = [];
        public Dictionary<string, DateTime> Quitados { get; } = [];

        /// <summary>
        /// Builds a new Datos holding only entries whose EquipoId matches with case-sensitive
        /// ordinal string equality; Movimientos are matched through their Log, and Quitados stays
        /// empty in the result.
        /// </summary>
        public Datos De(string equipoId)
        {
            Datos b = new();
            b.Registros.AddRange(Registros.Where(r => r.EquipoId == equipoId));
            b.Episodios.AddRange(Episodios.Where(e => e.EquipoId == equipoId));
            b.Movimientos.AddRange(Movimientos.Where(m => m.Log.EquipoId == equipoId));
            b.SinStock.AddRange(SinStock.Where(r => r.EquipoId == equipoId));
            b.Faltantes.AddRange(Faltantes.Where(f => f.EquipoId == equipoId));
            return b;
        }
    }

    /// <summary>
    /// All three members are required init properties, so every instance must set Calculada, Hoy
    /// and Datos when it is created and cannot change them afterwards.
    /// </summary>
    private sealed class Historia
    {
        public required DateTime Calculada { get; init; }
        public required DateTime Hoy { get; init; }
        public required Datos Datos { get; init; }
    }
}
