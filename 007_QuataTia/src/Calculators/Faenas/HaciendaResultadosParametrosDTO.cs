using System.Collections.Generic;

namespace QuataTia.Calculators.Faenas;

    /// <summary>
    /// Paneles configurables del bloque de parámetros de "Hacienda · Resultados":
    /// las tablas maestras (costos de operación, bolsas de corte, mermas) y las
    /// reglas de cálculo (faena de referencia, recorte de cajas anatómicas).
    /// </summary>
    public class HaciendaResultadosParametrosDTO
    {
        // --- Panel 1: costos de operación por alcance ---
        public decimal MoCuarteo { get; set; } = 61.68m;
        public decimal MoDesposte { get; set; } = 629m;
        public decimal FleteCba { get; set; } = 104m;
        public decimal FleteMza { get; set; } = 104m;
        public decimal Tc { get; set; } = 1520m;

        // --- Panel 2: bolsas y cajas ---
        public decimal TapaBlanca { get; set; } = 1173.07m;
        public decimal TapaMarron { get; set; } = 1066.43m;
        public decimal FondoCaja { get; set; } = 1370.78m;
        public decimal Cinta10 { get; set; } = 1315m;
        public decimal EtiquetaAuto { get; set; } = 17.15m;
        public decimal EtiquetaOppUsd { get; set; } = 0.01m;

        /// <summary>Precio en USD por código de bolsa.</summary>
        public Dictionary<string, decimal> BolsasUsd { get; set; } = new()
        {
            ["ev2040"] = 0.235m,
            ["ev2040v"] = 0.307m,
            ["ev2060"] = 0.292m,
            ["ev2545"] = 0.304m,
            ["ev2580"] = 0.503m,
            ["ev3040"] = 0.323m,
            ["ev3550"] = 0.349m,
            ["ev4060"] = 0.553m,
        };

        // --- Panel 3: mermas de desposte ---
        public decimal MermaDesposteConCare { get; set; } = 0.286m;
        public decimal MermaDesposteSinCare { get; set; } = 0.261m;

        // --- Panel 4: reglas ---
        /// <summary>Faena de referencia del ciclo 1.</summary>
        public decimal FaenaCiclo1 { get; set; }
        /// <summary>Unidades de caja anatómica descontadas como recorte.</summary>
        public int RecorteCajas { get; set; } = 35;

        /// <summary>Los valores iniciales del prototipo de referencia.</summary>
        public static HaciendaResultadosParametrosDTO DelPrototipo() => new();
    }
