using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Playground;
using SabioDbContext;

namespace SabioAPI.Services.Playground.Fabrica;

public sealed partial class PlaygroundCorte : IProcesoLargo
{
    //==================== Foto del corte — versión chata ====================
    internal sealed class FotoCorte
    {
        //saldo al cierre (excluye lo marginal por inicial); stock incluye todo
        public List<FilaStock> StockHastaCorte { get; set; } = new();
        public List<FilaStock> StockTotal { get; set; } = new();
        public List<FilaCuenta> CuentasHastaCorte { get; set; } = new();
        public List<FilaCuenta> CuentasTotal { get; set; } = new();
        public List<FilaBanco> BancosHastaCorte { get; set; } = new();
        public List<FilaBanco> BancosTotal { get; set; } = new();
        //conteo por tabla-del-corte hasta el corte (lo esperado tras la carga del periodo actual)
        public Dictionary<string, long> HastaCorte { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts per cutoff table after the cutoff, compared case-insensitively like HastaCorte.
        /// </summary>
        public Dictionary<string, long> Despues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        //tablas-del-corte sin regla hasta el corte
        public List<string> TablasSinRegla { get; set; } = new();
    }

    internal sealed record FilaStock(string Deposi, string Ubicar, string Codart, decimal Cant)
    {
        /// <summary>
        /// Joins warehouse, location and item with '|' so one row per stock position can be matched
        /// between snapshots; a value that itself contains '|' could collide with another key.
        /// </summary>
        public string Clave => $"{Deposi}|{Ubicar}|{Codart}";
    }

    internal sealed record FilaCuenta(int Ctacte, string Nombre, bool Deudor, bool Presup, decimal Saldo)
    {
        //saldo >0 = debe
        public string Clave => $"{Ctacte}|{(Presup ? 1 : 0)}";
    }

    /// <summary>
    /// Short keeps the bank number as a 16-bit integer.
    /// </summary>
    internal sealed record FilaBanco(short Numero, decimal Saldo);
}
