/*
 * Root options object for the Settings section: companies keyed by alias, server-wide values, and
 * one typed options object per module. Every member starts non-null, as an empty dictionary, empty
 * strings or new module instances. Code that reads an absent section therefore gets defaults
 * instead of a null reference.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Comunes.Models
{
    /// <summary>
    /// Sección Settings del appsettings: las empresas por alias y la configuración de cada módulo.
    /// </summary>
    public class Settings
    {
        [Description("Empresas de este servidor, por alias.")]
        public Dictionary<string, Empresa> Empresas { get; set; } = new Dictionary<string, Empresa>();
        [Description("Dirección pública de esta API.")]
        public string UrlPublicaApi { get; set; } = "";
        [Description("Llave con la que se firman los tokens.")]
        public string Llave { get; set; } = "";
        [Description("Clave del servicio de geolocalización de direcciones IP.")]
        public string IPStackKey { get; set; } = "";
        /// <summary>
        /// The module sections are in alphabetical order. Each starts with its own class defaults
        /// until configuration fills it.
        /// </summary>
        public AgendaConfig Agenda { get; set; } = new AgendaConfig();
        public ConnectionPoolConfig ConnectionPool { get; set; } = new ConnectionPoolConfig();
        public EnviosProgramadosConfig EnviosProgramados { get; set; } = new EnviosProgramadosConfig();
        public FcmConfig Fcm { get; set; } = new FcmConfig();
        public FenriTecConfig FenriTec { get; set; } = new FenriTecConfig();
        public GrabacionesConfig Grabaciones { get; set; } = new GrabacionesConfig();
        public IbisConfig Ibis { get; set; } = new IbisConfig();
        public KestrelConfig KestrelAPI { get; set; } = new KestrelConfig();
        public MailConfig Mail { get; set; } = new MailConfig();
        public MercadoLibreConfig MercadoLibre { get; set; } = new MercadoLibreConfig();
        public MercadoPagoConfig MercadoPago { get; set; } = new MercadoPagoConfig();
        public MonitoringConfig Monitoring { get; set; } = new MonitoringConfig();
        public PlannerConfig Planner { get; set; } = new PlannerConfig();
        public PlaygroundConfig Playground { get; set; } = new PlaygroundConfig();
        public ScheduledJobsConfig ScheduledJobs { get; set; } = new ScheduledJobsConfig();
        public SwaggerConfig Swagger { get; set; } = new SwaggerConfig();
        public TiendanubeConfig Tiendanube { get; set; } = new TiendanubeConfig();
        public VitrinaConfig Vitrina { get; set; } = new VitrinaConfig();
    }
}
