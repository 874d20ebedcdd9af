/*
 * Declares global usings for the whole project, including static imports of AppGlobals,
 * EmpresaConfig and GlobalMessages so their static members can be used unqualified. EmpresaConfig
 * holds one company's database connection settings, its engine and a console-only flag.
 */
global using Comunes;
global using System;
global using System.Collections.Concurrent;
global using System.Net.WebSockets;
global using System.Security.Claims;
global using System.Text.Json;
global using static SabioAPI.GlobalUsings.AppGlobals;
global using static SabioAPI.GlobalUsings.EmpresaConfig;
global using static SabioAPI.GlobalUsings.GlobalMessages;
global using SabioDbContext;
using Microsoft.AspNetCore.Mvc;
using QuataTia;

namespace SabioAPI.GlobalUsings
{
    public class EmpresaConfig
    {
        public string Alias { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Server { get; set; } = string.Empty;
        public string Database { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;
        public string Pass { get; set; } = string.Empty;
        public int Port { get; set; }

        // Motor de base ("Firebird" o "Postgres") y bandera de modo-consola.
        public MotorBase Motor { get; set; }
        /// <summary>
        /// Derived from Motor, so it cannot be set on its own and always agrees with the engine.
        /// </summary>
        public bool EsPostgres => Motor == MotorBase.Postgres;
        public bool SoloConsola { get; set; }
    }
}
