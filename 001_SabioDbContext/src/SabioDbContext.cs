/*
 * Defines an Entity Framework Core context that exposes one DbSet per entity class from
 * Comunes.Models, then reshapes the model EF Core builds using reflection over attributes on those
 * classes. The DbSet properties put each class into the model. OnModelCreating then walks every
 * entity type EF Core found and applies several settings to each: a table name from
 * TableAttribute, a custom primary-key-generator annotation, and a key built from properties
 * marked with IsPrimaryKeyAttribute. For each property it also sets a column name, a bool-to-short
 * conversion, a string length and a required flag. Column names come from ColumnAttribute or,
 * failing that, the upper-cased property name, so property Codigo maps to column CODIGO. Fluent
 * calls like these take precedence over EF Core's own attribute conventions, so these settings win
 * wherever both apply.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Comunes.Models;
using System.Reflection;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    public partial class SabioDbContext : DbContext
    {
        /// <summary>
        /// Takes the provider, connection and other settings from the options it is given, such as
        /// those built by AddDbContext&lt;SabioDbContext&gt;. The generic options type ties them to
        /// this context class, so options built for a different context type cannot be passed here.
        /// </summary>
        public SabioDbContext(DbContextOptions<SabioDbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Each DbSet property does two things. It is the query root for one entity type, as in
        /// context.Act_Stock_Serial.Where(...). It also adds that type to the model EF Core builds,
        /// so the type is among those the loop in OnModelCreating visits. For a type without
        /// TableAttribute, EF Core's convention names the table after this property, so renaming a
        /// property can change which table that type maps to.
        /// </summary>
        public virtual DbSet<Act_Stock_SerialModel> Act_Stock_Serial { get; set; }
        /// <summary>
        /// Property names mostly drop the Model suffix of their entity type, as Actividades for
        /// ActividadesModel. Code always reaches a set through the property name as written, not
        /// through the type name.
        /// </summary>
        public virtual DbSet<ActividadesModel> Actividades { get; set; }
        public virtual DbSet<AfectvaloresModel> Afectvalores { get; set; }
        public virtual DbSet<Afip_CortesModel> Afip_Cortes { get; set; }
        public virtual DbSet<Afip_Cortes_RemitosModel> Afip_Cortes_Remitos { get; set; }
        public virtual DbSet<AlertasModel> Alertas { get; set; }
        public virtual DbSet<AlicuotasperModel> Alicuotasper { get; set; }
        public virtual DbSet<Alicuotas_IbrModel> Alicuotas_Ibr { get; set; }
        public virtual DbSet<ArbolModel> Arbol { get; set; }
        public virtual DbSet<ArchivosimpModel> Archivosimp { get; set; }
        public virtual DbSet<Archivos_TransacModel> Archivos_Transac { get; set; }
        public virtual DbSet<Archivos_Transac_EstadosModel> Archivos_Transac_Estados { get; set; }
        public virtual DbSet<Archivos_Transac_LogsModel> Archivos_Transac_Logs { get; set; }
        public virtual DbSet<Archivos_Transac_TiposModel> Archivos_Transac_Tipos { get; set; }
        public virtual DbSet<AreasModel> Areas { get; set; }
        public virtual DbSet<ArticulosModel> Articulos { get; set; }
        public virtual DbSet<Articulos1X1BaseModel> Articulos1X1Base { get; set; }
        public virtual DbSet<Articulos_AplicacionesModel> Articulos_Aplicaciones { get; set; }
        public virtual DbSet<Articulos_MeliModel> Articulos_Meli { get; set; }
        public virtual DbSet<Articulos_Meli_EventsModel> Articulos_Meli_Events { get; set; }
        public virtual DbSet<Articulos_X_ProveedorModel> Articulos_X_Proveedor { get; set; }
        public virtual DbSet<ArticulosBaseModel> ArticulosBase { get; set; }
        /// <summary>
        /// The property name keeps the Model suffix, so callers use
        /// context.ArticulosUtilizaEnModel. Unless ArticulosUtilizaEnModel carries TableAttribute,
        /// its default table name is that same text, suffix included.
        /// </summary>
        public virtual DbSet<ArticulosUtilizaEnModel> ArticulosUtilizaEnModel { get; set; }
        public virtual DbSet<AsientosModel> Asientos { get; set; }
        public virtual DbSet<AsientosmodelosModel> Asientosmodelos { get; set; }
        public virtual DbSet<AsixcajaModel> Asixcaja { get; set; }
        public virtual DbSet<AsixcobrecModel> Asixcobrec { get; set; }
        public virtual DbSet<AsixfacrecModel> Asixfacrec { get; set; }
        public virtual DbSet<AsixcancelatoriosModel> Asixcancelatorios { get; set; }
        public virtual DbSet<AsixmovbanModel> Asixmovban { get; set; }
        public virtual DbSet<AtributosModel> Atributos { get; set; }
        public virtual DbSet<Atributos_ArticulosModel> Atributos_Articulos { get; set; }
        public virtual DbSet<Atributos_OpcionesModel> Atributos_Opciones { get; set; }
        public virtual DbSet<Atributos_TiposModel> Atributos_Tipos { get; set; }
        public virtual DbSet<Atributos_X_RubroModel> Atributos_X_Rubro { get; set; }
        public virtual DbSet<Atributos_X_SubrubroModel> Atributos_X_Subrubro { get; set; }
        public virtual DbSet<Atributos_X_Tipo_ProductoModel> Atributos_X_Tipo_Producto { get; set; }
        public virtual DbSet<AutoasientoModel> Autoasiento { get; set; }
        public virtual DbSet<AyudaModel> Ayuda { get; set; }
        public virtual DbSet<B2b_EventosModel> B2b_Eventos { get; set; }
        public virtual DbSet<B2b_SesionesModel> B2b_Sesiones { get; set; }
        public virtual DbSet<BancosModel> Bancos { get; set; }
        public virtual DbSet<Beneficio_X_MarcaModel> Beneficio_X_Marca { get; set; }
        public virtual DbSet<Beneficio_X_RubroModel> Beneficio_X_Rubro { get; set; }
        public virtual DbSet<BilletesModel> Billetes { get; set; }
        public virtual DbSet<BultosModel> Bultos { get; set; }
        public virtual DbSet<CaeaModel> Caea { get; set; }
        public virtual DbSet<Caea_X_MovcontablesModel> Caea_X_Movcontables { get; set; }
        public virtual DbSet<CajasModel> Cajas { get; set; }
        public virtual DbSet<CabcobranzasModel> Cabcobranzas { get; set; }
        public virtual DbSet<CambechvalasiModel> Cambechvalasi { get; set; }
        public virtual DbSet<CamposimpModel> Camposimp { get; set; }
        public virtual DbSet<CancelatoriosModel> Cancelatorios { get; set; }
        public virtual DbSet<CarritoModel> Carrito { get; set; }
        public virtual DbSet<CategoriasModel> Categorias { get; set; }
        public virtual DbSet<Centros_CostoModel> Centros_Costo { get; set; }
        public virtual DbSet<ChequepropietariosModel> Chequepropietarios { get; set; }
        public virtual DbSet<ChequerasModel> Chequeras { get; set; }
        public virtual DbSet<Cheques3Model> Cheques3 { get; set; }
        public virtual DbSet<ChequesproModel> Chequespro { get; set; }
        public virtual DbSet<CheqvaloresModel> Cheqvalores { get; set; }
        public virtual DbSet<CobranzasModel> Cobranzas { get; set; }
        public virtual DbSet<ChoferesModel> Choferes { get; set; }
        public virtual DbSet<ChoxtraModel> Choxtra { get; set; }
        public virtual DbSet<ChoxusuarioModel> Choxusuario { get; set; }
        public virtual DbSet<CodasModel> Codas { get; set; }
        public virtual DbSet<CodbancosModel> Codbancos { get; set; }
        public virtual DbSet<Codigos_CashModel> Codigos_Cash { get; set; }
        public virtual DbSet<Codigos_RetencionesModel> Codigos_Retenciones { get; set; }
        public virtual DbSet<ComposicionModel> Composicion { get; set; }
        public virtual DbSet<Composicion_ArtModel> Composicion_Art { get; set; }
        public virtual DbSet<ComprafisiModel> Comprafisi { get; set; }
        public virtual DbSet<ComprascabModel> Comprascab { get; set; }
        public virtual DbSet<ComprasmatModel> Comprasmat { get; set; }
        public virtual DbSet<Comprasmat3Model> Comprasmat3 { get; set; }
        public virtual DbSet<ComprobantesModel> Comprobantes { get; set; }
        public virtual DbSet<ComproxtalModel> Comproxtal { get; set; }
        public virtual DbSet<Conceptos_CashModel> Conceptos_Cash { get; set; }
        public virtual DbSet<Configs_CodigosbarraModel> Configs_Codigosbarra { get; set; }
        public virtual DbSet<ConganModel> Congan { get; set; }
        public virtual DbSet<Contables_ProvisoriosModel> Contables_Provisorios { get; set; }
        public virtual DbSet<Contables_Provisorios_ImgModel> Contables_Provisorios_Img { get; set; }
        public virtual DbSet<ContratosModel> Contratos { get; set; }
        public virtual DbSet<ConveniosModel> Convenios { get; set; }
        public virtual DbSet<Convenio_ProveedorModel> Convenio_Proveedor { get; set; }
        public virtual DbSet<Cortes_RepartoModel> Cortes_Reparto { get; set; }
        public virtual DbSet<CotizacionesModel> Cotizaciones { get; set; }
        public virtual DbSet<Crm_AgentesModel> Crm_Agentes { get; set; }
        public virtual DbSet<Crm_Clics_AnunciosModel> Crm_Clics_Anuncios { get; set; }
        public virtual DbSet<Crm_ContactosModel> Crm_Contactos { get; set; }
        public virtual DbSet<Crm_Det_Mov_RelacionesModel> Crm_Det_Mov_Relaciones { get; set; }
        public virtual DbSet<Crm_DocumentosModel> Crm_Documentos { get; set; }
        public virtual DbSet<Crm_EquiposModel> Crm_Equipos { get; set; }
        public virtual DbSet<Crm_Equipos_EventsModel> Crm_Equipos_Events { get; set; }
        public virtual DbSet<Crm_EstadosModel> Crm_Estados { get; set; }
        public virtual DbSet<Crm_Estados_ComercialesModel> Crm_Estados_Comerciales { get; set; }
        public virtual DbSet<Crm_ExpedienteModel> Crm_Expediente { get; set; }
        public virtual DbSet<Crm_MotivosModel> Crm_Motivos { get; set; }
        public virtual DbSet<Crm_Mov_RelacionesModel> Crm_Mov_Relaciones { get; set; }
        public virtual DbSet<Crm_RelacionesModel> Crm_Relaciones { get; set; }
        public virtual DbSet<Crm_RolesModel> Crm_Roles { get; set; }
        public virtual DbSet<Crm_ServiciosModel> Crm_Servicios { get; set; }
        public virtual DbSet<Crm_Servicios_CuentaModel> Crm_Servicios_Cuenta { get; set; }
        public virtual DbSet<Crm_SoporteModel> Crm_Soporte { get; set; }
        public virtual DbSet<Crm_SucursalesModel> Crm_Sucursales { get; set; }
        public virtual DbSet<Crm_TipomediaModel> Crm_Tipomedia { get; set; }
        public virtual DbSet<Crm_Tipo_RelacionesModel> Crm_Tipo_Relaciones { get; set; }
        public virtual DbSet<Crm_VersionesModel> Crm_Versiones { get; set; }
        public virtual DbSet<CtacajaModel> Ctacaja { get; set; }
        public virtual DbSet<CtacteModel> Ctacte { get; set; }
        public virtual DbSet<CuebancosModel> Cuebancos { get; set; }
        public virtual DbSet<CuentasModel> Cuentas { get; set; }
        public virtual DbSet<CuponesModel> Cupones { get; set; }
        public virtual DbSet<CurvasModel> Curvas { get; set; }
        public virtual DbSet<DepositosModel> Depositos { get; set; }
        public virtual DbSet<Descuentos_CobranzasModel> Descuentos_Cobranzas { get; set; }
        public virtual DbSet<Descuentos_X_VtaModel> Descuentos_X_Vta { get; set; }
        public virtual DbSet<DespachosModel> Despachos { get; set; }
        public virtual DbSet<DestcheqModel> Destcheq { get; set; }
        public virtual DbSet<Destinos_TranModel> Destinos_Tran { get; set; }
        public virtual DbSet<DetafcModel> Detafc { get; set; }
        public virtual DbSet<DetaplicacionesModel> Detaplicaciones { get; set; }
        public virtual DbSet<DetasientosModel> Detasientos { get; set; }
        public virtual DbSet<DetasientosmodelosModel> Detasientosmodelos { get; set; }
        public virtual DbSet<DetbultosModel> Detbultos { get; set; }
        public virtual DbSet<DetcancelatoriosModel> Detcancelatorios { get; set; }
        public virtual DbSet<DetconxnoconxartModel> Detconxnoconxart { get; set; }
        public virtual DbSet<DetcubosModel> Detcubos { get; set; }
        public virtual DbSet<DetestadosorModel> Detestadosor { get; set; }
        public virtual DbSet<DetexportacionesModel> Detexportaciones { get; set; }
        public virtual DbSet<DetfallasorModel> Detfallasor { get; set; }
        public virtual DbSet<DetfcModel> Detfc { get; set; }
        public virtual DbSet<DetfcontableModel> Detfcontable { get; set; }
        public virtual DbSet<DetimportacionesModel> Detimportaciones { get; set; }
        public virtual DbSet<DetimpuestosModel> Detimpuestos { get; set; }
        public virtual DbSet<DetinformesModel> Detinformes { get; set; }
        public virtual DbSet<DetmayorModel> Detmayor { get; set; }
        public virtual DbSet<DetminorModel> Detminor { get; set; }
        public virtual DbSet<DetmovcontablesModel> Detmovcontables { get; set; }
        public virtual DbSet<DetmovmonedasModel> Detmovmonedas { get; set; }
        public virtual DbSet<DetmovnoconartModel> Detmovnoconart { get; set; }
        public virtual DbSet<DetmovpreciosModel> Detmovprecios { get; set; }
        public virtual DbSet<DetmovvaloresModel> Detmovvalores { get; set; }
        public virtual DbSet<DetofertaModel> Detoferta { get; set; }
        public virtual DbSet<DetplanesfacModel> Detplanesfac { get; set; }
        public virtual DbSet<DetpagcajaModel> Detpagcaja { get; set; }
        public virtual DbSet<Detplanes_ProModel> Detplanes_Pro { get; set; }
        public virtual DbSet<DetprorrateosModel> Detprorrateos { get; set; }
        public virtual DbSet<DetrepuestosorModel> Detrepuestosor { get; set; }
        public virtual DbSet<DetretdinamicasModel> Detretdinamicas { get; set; }
        public virtual DbSet<DetretencionesModel> Detretenciones { get; set; }
        public virtual DbSet<DetretmovModel> Detretmov { get; set; }
        public virtual DbSet<DettiposlayoutModel> Dettiposlayout { get; set; }
        public virtual DbSet<Det_ContratosModel> Det_Contratos { get; set; }
        public virtual DbSet<Det_CurvasModel> Det_Curvas { get; set; }
        public virtual DbSet<Det_LiquidacionesModel> Det_Liquidaciones { get; set; }
        public virtual DbSet<Det_Liquidaciones_AnulModel> Det_Liquidaciones_Anul { get; set; }
        public virtual DbSet<Det_Liquidaciones_X_MontoModel> Det_Liquidaciones_X_Monto { get; set; }
        public virtual DbSet<Det_LogrepartosModel> Det_Logrepartos { get; set; }
        public virtual DbSet<Det_Mov_ArticulosModel> Det_Mov_Articulos { get; set; }
        public virtual DbSet<Det_PrecuoModel> Det_Precuo { get; set; }
        public virtual DbSet<Det_Tipos_ContratosModel> Det_Tipos_Contratos { get; set; }
        public virtual DbSet<DocModel> Doc { get; set; }
        public virtual DbSet<DocumentosModel> Documentos { get; set; }
        public virtual DbSet<DomiciliosModel> Domicilios { get; set; }
        public virtual DbSet<Dtos_X_ContModel> Dtos_X_Cont { get; set; }
        public virtual DbSet<Dtos_X_NoconModel> Dtos_X_Nocon { get; set; }
        public virtual DbSet<EcconsModel> Eccons { get; set; }
        public virtual DbSet<EmpresasModel> Empresas { get; set; }
        public virtual DbSet<EntradaexportacionesModel> Entradaexportaciones { get; set; }
        public virtual DbSet<Equipos_PosnetModel> Equipos_Posnet { get; set; }
        public virtual DbSet<EstadoschequesModel> Estadoscheques { get; set; }
        public virtual DbSet<EstadosdespachosModel> Estadosdespachos { get; set; }
        public virtual DbSet<EstadosnoconModel> Estadosnocon { get; set; }
        public virtual DbSet<EstadosorModel> Estadosor { get; set; }
        public virtual DbSet<EstadosproyectosModel> Estadosproyectos { get; set; }
        public virtual DbSet<Estados_ContratosModel> Estados_Contratos { get; set; }
        public virtual DbSet<Estados_LogrepartosModel> Estados_Logrepartos { get; set; }
        public virtual DbSet<Estados_RelacionesModel> Estados_Relaciones { get; set; }
        public virtual DbSet<Estados_TarModel> Estados_Tar { get; set; }
        public virtual DbSet<Estados_TranModel> Estados_Tran { get; set; }
        public virtual DbSet<Estados_VisitasModel> Estados_Visitas { get; set; }
        public virtual DbSet<EstavaloModel> Estavalo { get; set; }
        public virtual DbSet<EstiloimpresionModel> Estiloimpresion { get; set; }
        public virtual DbSet<Etapas_FacModel> Etapas_Fac { get; set; }
        public virtual DbSet<ExportacionesModel> Exportaciones { get; set; }
        public virtual DbSet<FacturacionModel> Facturacion { get; set; }
        public virtual DbSet<FacturaModel> Factura { get; set; }
        public virtual DbSet<Fae_Art_GrupModel> Fae_Art_Grup { get; set; }
        public virtual DbSet<Fae_Art_ParamModel> Fae_Art_Param { get; set; }
        public virtual DbSet<Fae_AyudantesModel> Fae_Ayudantes { get; set; }
        public virtual DbSet<Fae_BolsasModel> Fae_Bolsas { get; set; }
        public virtual DbSet<Fae_CajasModel> Fae_Cajas { get; set; }
        public virtual DbSet<Fae_DesposteModel> Fae_Desposte { get; set; }
        public virtual DbSet<Fae_Desp_DetModel> Fae_Desp_Det { get; set; }
        public virtual DbSet<Fae_Dias_EntModel> Fae_Dias_Ent { get; set; }
        public virtual DbSet<Fae_DistribModel> Fae_Distrib { get; set; }
        public virtual DbSet<Fae_Dist_DetModel> Fae_Dist_Det { get; set; }
        public virtual DbSet<Fae_FacturasModel> Fae_Facturas { get; set; }
        public virtual DbSet<Fae_Fact_DetModel> Fae_Fact_Det { get; set; }
        public virtual DbSet<Fae_FaenasModel> Fae_Faenas { get; set; }
        public virtual DbSet<Fae_FraccModel> Fae_Fracc { get; set; }
        public virtual DbSet<Fae_MediasModel> Fae_Medias { get; set; }
        public virtual DbSet<Fae_ParamModel> Fae_Param { get; set; }
        public virtual DbSet<Fae_PedidosModel> Fae_Pedidos { get; set; }
        public virtual DbSet<Fae_Ped_StockModel> Fae_Ped_Stock { get; set; }
        public virtual DbSet<Fae_Plan_FaenaModel> Fae_Plan_Faena { get; set; }
        public virtual DbSet<Fae_ResumenModel> Fae_Resumen { get; set; }
        public virtual DbSet<Fae_SemanasModel> Fae_Semanas { get; set; }
        public virtual DbSet<Fae_SimulModel> Fae_Simul { get; set; }
        public virtual DbSet<Fae_Stock_SemModel> Fae_Stock_Sem { get; set; }
        public virtual DbSet<Fae_Suc_ParamModel> Fae_Suc_Param { get; set; }
        public virtual DbSet<Fae_SucursalesModel> Fae_Sucursales { get; set; }
        public virtual DbSet<Fae_TropasModel> Fae_Tropas { get; set; }
        public virtual DbSet<Fae_TrozadoModel> Fae_Trozado { get; set; }
        public virtual DbSet<FallasModel> Fallas { get; set; }
        public virtual DbSet<Familias_ArticulosModel> Familias_Articulos { get; set; }
        public virtual DbSet<Fechas_TiporecsModel> Fechas_Tiporecs { get; set; }
        public virtual DbSet<Familias_TipoModel> Familias_Tipo { get; set; }
        public virtual DbSet<FcontableModel> Fcontable { get; set; }
        public virtual DbSet<ForpagosModel> Forpagos { get; set; }
        public virtual DbSet<GanescModel> Ganesc { get; set; }
        public virtual DbSet<GralasienModel> Gralasien { get; set; }
        public virtual DbSet<GruposModel> Grupos { get; set; }
        public virtual DbSet<Grupo_ArtModel> Grupo_Art { get; set; }
        public virtual DbSet<Grupo_CashModel> Grupo_Cash { get; set; }
        public virtual DbSet<GuiasModel> Guias { get; set; }
        public virtual DbSet<Ibis_CuentasModel> Ibis_Cuentas { get; set; }
        public virtual DbSet<IdentificadoresModel> Identificadores { get; set; }
        public virtual DbSet<ImagenesModel> Imagenes { get; set; }
        public virtual DbSet<Img_ArtModel> Img_Art { get; set; }
        public virtual DbSet<Img_CuentasModel> Img_Cuentas { get; set; }
        public virtual DbSet<Img_MovcontaModel> Img_Movconta { get; set; }
        public virtual DbSet<Img_MovnocontaModel> Img_Movnoconta { get; set; }
        public virtual DbSet<ImplementacionesModel> Implementaciones { get; set; }
        public virtual DbSet<Impl_EventosModel> Impl_Eventos { get; set; }
        public virtual DbSet<Impl_PasosModel> Impl_Pasos { get; set; }
        public virtual DbSet<Impl_PiezasModel> Impl_Piezas { get; set; }
        public virtual DbSet<Impl_RespuestasModel> Impl_Respuestas { get; set; }
        public virtual DbSet<ImportacionesModel> Importaciones { get; set; }
        public virtual DbSet<ImpronetosModel> Impronetos { get; set; }
        public virtual DbSet<ImpuestosModel> Impuestos { get; set; }
        public virtual DbSet<IMPRETOTDET9Model> IMPRETOTDET9 { get; set; }
        public virtual DbSet<ImputacionesModel> Imputaciones { get; set; }
        public virtual DbSet<IndicadoresModel> Indicadores { get; set; }
        public virtual DbSet<Indicadores_KpiModel> Indicadores_Kpi { get; set; }
        public virtual DbSet<Indicadores_SeriesModel> Indicadores_Series { get; set; }
        public virtual DbSet<Indices_InflacionModel> Indices_Inflacion { get; set; }
        public virtual DbSet<InformesModel> Informes { get; set; }
        public virtual DbSet<IntellireportModel> Intellireport { get; set; }
        public virtual DbSet<LetrasModel> Letras { get; set; }
        public virtual DbSet<LinksXTipoModel> LinksXTipo { get; set; }
        public virtual DbSet<ParamesModel> Parames { get; set; }
        public virtual DbSet<DatoscomModel> Datoscom { get; set; }
        public virtual DbSet<ListapreciosModel> Listaprecios { get; set; }
        public virtual DbSet<LocalidadesModel> Localidades { get; set; }
        public virtual DbSet<Lock_RequestModel> Lock_Request { get; set; }
        public virtual DbSet<LogrepartosModel> Logrepartos { get; set; }
        public virtual DbSet<LogsModel> Logs { get; set; }
        public virtual DbSet<Lugar_CargaModel> Lugar_Carga { get; set; }
        public virtual DbSet<MaquinasModel> Maquinas { get; set; }
        public virtual DbSet<MarcaModel> Marca { get; set; }
        public virtual DbSet<Maximos_X_DepositosModel> Maximos_X_Depositos { get; set; }
        public virtual DbSet<ModeloModel> Modelo { get; set; }
        public virtual DbSet<ModeloBarrasModel> ModeloBarras { get; set; }
        public virtual DbSet<MoncmovvigenmpleModel> Moncmovvigenmple { get; set; }
        public virtual DbSet<MoncmovvigenppleModel> Moncmovvigenpple { get; set; }
        public virtual DbSet<MonedasModel> Monedas { get; set; }
        public virtual DbSet<MotivosModel> Motivos { get; set; }
        public virtual DbSet<Motivos_VisitasModel> Motivos_Visitas { get; set; }
        public virtual DbSet<Mov_CheqpropieModel> Mov_Cheqpropie { get; set; }
        public virtual DbSet<Mov_ChequeproModel> Mov_Chequepro { get; set; }
        public virtual DbSet<Mov_ValsocModel> Mov_Valsoc { get; set; }
        public virtual DbSet<MovafectacionesModel> Movafectaciones { get; set; }
        public virtual DbSet<MovbancosModel> Movbancos { get; set; }
        public virtual DbSet<MovcajasModel> Movcajas { get; set; }
        public virtual DbSet<Movcheques3Model> Movcheques3 { get; set; }
        public virtual DbSet<MovchequesproModel> Movchequespro { get; set; }
        public virtual DbSet<Movconta_1_1Model> Movconta_1_1 { get; set; }
        public virtual DbSet<MovcontablesModel> Movcontables { get; set; }
        public virtual DbSet<MovtesModel> Movtes { get; set; }
        public virtual DbSet<MovctasModel> Movctas { get; set; }
        /// <summary>
        /// PurchaseOrders is the entity type itself and does not end in Model; the property shares
        /// its exact name. Both are used here as written.
        /// </summary>
        public virtual DbSet<PurchaseOrders> PurchaseOrders { get; set; }
        public virtual DbSet<MovcuponesModel> Movcupones { get; set; }
        /// <summary>
        /// The property Movimconta differs in letter case from its type MovimContaModel. Queries,
        /// and the default table name when the class has no TableAttribute, follow the property's
        /// spelling.
        /// </summary>
        public virtual DbSet<MovimContaModel> Movimconta { get; set; }
        public virtual DbSet<MovimientosModel> Movimientos { get; set; }
        public virtual DbSet<MovimvalorModel> Movimvalor { get; set; }
        public virtual DbSet<MovnoconamplesModel> Movnoconamples { get; set; }
        public virtual DbSet<MovnocontablesModel> Movnocontables { get; set; }
        public virtual DbSet<Movnocon_DomiciliosModel> Movnocon_Domicilios { get; set; }
        public virtual DbSet<MovobrasModel> Movobras { get; set; }
        public virtual DbSet<MovpreciosModel> Movprecios { get; set; }
        public virtual DbSet<Movprecios_ArcModel> Movprecios_Arc { get; set; }
        public virtual DbSet<MovproyectoscontablesModel> Movproyectoscontables { get; set; }
        public virtual DbSet<MovserialesModel> Movseriales { get; set; }
        public virtual DbSet<MovserialesartModel> Movserialesart { get; set; }
        public virtual DbSet<MovserialescontablesModel> Movserialescontables { get; set; }
        public virtual DbSet<MovserialesnoconModel> Movserialesnocon { get; set; }
        public virtual DbSet<MovtransporteModel> Movtransporte { get; set; }
        public virtual DbSet<MovvaloresModel> Movvalores { get; set; }
        public virtual DbSet<MovventasModel> Movventas { get; set; }
        public virtual DbSet<Mov_ArticulosModel> Mov_Articulos { get; set; }
        public virtual DbSet<Mov_RelacionesModel> Mov_Relaciones { get; set; }
        public virtual DbSet<NegociacionesModel> Negociaciones { get; set; }
        public virtual DbSet<Nego_ContablesModel> Nego_Contables { get; set; }
        public virtual DbSet<Nego_NoconModel> Nego_Nocon { get; set; }
        public virtual DbSet<NoconxconModel> Noconxcon { get; set; }
        public virtual DbSet<NrosdespachosModel> Nrosdespachos { get; set; }
        public virtual DbSet<ObrasModel> Obras { get; set; }
        public virtual DbSet<OfertaModel> Oferta { get; set; }
        public virtual DbSet<Orden_ReparacionModel> Orden_Reparacion { get; set; }
        public virtual DbSet<OrientacionesModel> Orientaciones { get; set; }
        public virtual DbSet<OrigenesModel> Origenes { get; set; }
        public virtual DbSet<PagadoantModel> Pagadoant { get; set; }
        public virtual DbSet<PagoctacteModel> Pagoctacte { get; set; }
        public virtual DbSet<PagosretencivaModel> Pagosretenciva { get; set; }
        public virtual DbSet<PagosretenigModel> Pagosretenig { get; set; }
        public virtual DbSet<PagosvalModel> Pagosval { get; set; }
        public virtual DbSet<PagosvaleModel> Pagosvale { get; set; }
        public virtual DbSet<PaisesModel> Paises { get; set; }
        public virtual DbSet<ParametrosModel> Parametros { get; set; }
        public virtual DbSet<PerfilesModel> Perfiles { get; set; }
        public virtual DbSet<Perfil_ClienteModel> Perfil_Cliente { get; set; }
        public virtual DbSet<PergrupoModel> Pergrupo { get; set; }
        public virtual DbSet<PerusuariosModel> Perusuarios { get; set; }
        public virtual DbSet<PesajesModel> Pesajes { get; set; }
        public virtual DbSet<PickingModel> Picking { get; set; }
        public virtual DbSet<Picking_ContaModel> Picking_Conta { get; set; }
        public virtual DbSet<Picking_EstadosModel> Picking_Estados { get; set; }
        public virtual DbSet<Picking_NoconModel> Picking_Nocon { get; set; }
        public virtual DbSet<Picking_UserModel> Picking_User { get; set; }
        public virtual DbSet<PlancomisionModel> Plancomision { get; set; }
        public virtual DbSet<PlanctasModel> Planctas { get; set; }
        public virtual DbSet<PlancuentasModel> Plancuentas { get; set; }
        public virtual DbSet<PlanModel> Plan { get; set; }
        public virtual DbSet<Planes_ProModel> Planes_Pro { get; set; }
        public virtual DbSet<PlanillasModel> Planillas { get; set; }
        public virtual DbSet<PlantillaModel> Plantilla { get; set; }
        public virtual DbSet<PlantranModel> Plantran { get; set; }
        public virtual DbSet<PortalesBancariosModel> PortalesBancarios { get; set; }
        public virtual DbSet<Precios_X_ListapreModel> Precios_X_Listapre { get; set; }
        public virtual DbSet<PresentacionesModel> Presentaciones { get; set; }
        public virtual DbSet<Presup_CtasModel> Presup_Ctas { get; set; }
        public virtual DbSet<Procesos_ArtModel> Procesos_Art { get; set; }
        public virtual DbSet<ProserialesModel> Proseriales { get; set; }
        public virtual DbSet<ProsalaesModel> Prosalaes { get; set; }
        public virtual DbSet<ProvinciasModel> Provincias { get; set; }
        public virtual DbSet<ProyectosModel> Proyectos { get; set; }
        public virtual DbSet<RegganModel> Reggan { get; set; }
        public virtual DbSet<RegibrModel> Regibr { get; set; }
        public virtual DbSet<RegistropropiosModel> Registropropios { get; set; }
        public virtual DbSet<RegivaModel> Regiva { get; set; }
        public virtual DbSet<Reglas_WmsModel> Reglas_Wms { get; set; }
        public virtual DbSet<ReportesModel> Reportes { get; set; }
        public virtual DbSet<Responsables_RelacionesModel> Responsables_Relaciones { get; set; }
        public virtual DbSet<CrmUsuariosModel> CrmUsuarios { get; set; }
        public virtual DbSet<RmaModel> Rma { get; set; }
        public virtual DbSet<RubrosModel> Rubros { get; set; }
        public virtual DbSet<Rubros_ArtModel> Rubros_Art { get; set; }
        public virtual DbSet<RutasModel> Rutas { get; set; }
        public virtual DbSet<Rutas_DetModel> Rutas_Det { get; set; }
        public virtual DbSet<SalidaexportacionesModel> Salidaexportaciones { get; set; }
        public virtual DbSet<SerialesModel> Seriales { get; set; }
        public virtual DbSet<StockModel> Stock { get; set; }
        public virtual DbSet<Subrubros_ArtModel> Subrubros_Art { get; set; }
        /// <summary>
        /// Sucursales and the Sucursal set on the next line use two different entity types,
        /// SucursalesModel and SucursalModel. Each gets its own table mapping and key from the loop
        /// in OnModelCreating.
        /// </summary>
        public virtual DbSet<SucursalesModel> Sucursales { get; set; }
        public virtual DbSet<SucursalModel> Sucursal { get; set; }
        public virtual DbSet<SxZModel> SxZ { get; set; }
        public virtual DbSet<Tablas_ComproModel> Tablas_Compro { get; set; }
        public virtual DbSet<TablasModel> Tablas { get; set; }
        public virtual DbSet<TalonariosModel> Talonarios { get; set; }
        public virtual DbSet<TarjetasModel> Tarjetas { get; set; }
        public virtual DbSet<Tbl_Compro_IvaModel> Tbl_Compro_Iva { get; set; }
        public virtual DbSet<TecnicosorModel> Tecnicosor { get; set; }
        public virtual DbSet<TemasModel> Temas { get; set; }
        public virtual DbSet<TempModel> Temp { get; set; }
        public virtual DbSet<TercerizacionesorModel> Tercerizacionesor { get; set; }
        public virtual DbSet<Tienda_AnunciosModel> Tienda_Anuncios { get; set; }
        public virtual DbSet<TipmonModel> Tipmon { get; set; }
        public virtual DbSet<TipoasientosModel> Tipoasientos { get; set; }
        public virtual DbSet<TipochequerasModel> Tipochequeras { get; set; }
        public virtual DbSet<TparticularesModel> Tparticulares { get; set; }
        public virtual DbSet<TipocomModel> Tipocom { get; set; }
        public virtual DbSet<TipocuebancoModel> Tipocuebanco { get; set; }
        public virtual DbSet<TipocuentaModel> Tipocuenta { get; set; }
        public virtual DbSet<TipoimagenesModel> Tipoimagenes { get; set; }
        public virtual DbSet<TipoimpresionModel> Tipoimpresion { get; set; }
        public virtual DbSet<TipomaquinasModel> Tipomaquinas { get; set; }
        public virtual DbSet<TipomonedasModel> Tipomonedas { get; set; }
        public virtual DbSet<TipomovModel> Tipomov { get; set; }
        public virtual DbSet<TipoplancuentaModel> Tipoplancuenta { get; set; }
        public virtual DbSet<TiposcodretModel> Tiposcodret { get; set; }
        public virtual DbSet<TiposlayoutModel> Tiposlayout { get; set; }
        public virtual DbSet<Tipos_ContratosModel> Tipos_Contratos { get; set; }
        public virtual DbSet<Tipos_DescuentosModel> Tipos_Descuentos { get; set; }
        public virtual DbSet<Tipo_CashModel> Tipo_Cash { get; set; }
        public virtual DbSet<Tipo_HojaModel> Tipo_Hoja { get; set; }
        public virtual DbSet<Tipo_PagoModel> Tipo_Pago { get; set; }
        public virtual DbSet<Tipo_ProductoModel> Tipo_Producto { get; set; }
        public virtual DbSet<Tipo_RelacionesModel> Tipo_Relaciones { get; set; }
        public virtual DbSet<Tipo_TarjetaModel> Tipo_Tarjeta { get; set; }
        public virtual DbSet<TransaccionesModel> Transacciones { get; set; }
        public virtual DbSet<TransportesModel> Transportes { get; set; }
        public virtual DbSet<Transporte_X_ZonaModel> Transporte_X_Zona { get; set; }
        public virtual DbSet<Ubicaciones_ArtModel> Ubicaciones_Art { get; set; }
        public virtual DbSet<UnidadesModel> Unidades { get; set; }
        public virtual DbSet<UnidadnegocioModel> Unidadnegocio { get; set; }
        public virtual DbSet<UsecaseModel> Usecase { get; set; }
        public virtual DbSet<UsuariosModel> Usuarios { get; set; }
        public virtual DbSet<UsuxgruModel> Usuxgru { get; set; }
        public virtual DbSet<ValorsdefModel> Valorsdef { get; set; }
        public virtual DbSet<GruposusuariosModel> Gruposusuarios { get; set; }
        public virtual DbSet<Valores_AdicionalesModel> Valores_Adicionales { get; set; }
        public virtual DbSet<ValoresdtvModel> Valoresdtv { get; set; }
        public virtual DbSet<Var_TempModel> Var_Temp { get; set; }
        public virtual DbSet<Var_TipoModel> Var_Tipo { get; set; }
        public virtual DbSet<VehiculosModel> Vehiculos { get; set; }
        public virtual DbSet<VehxtraModel> Vehxtra { get; set; }
        public virtual DbSet<VendedoresModel> Vendedores { get; set; }
        public virtual DbSet<VersionesModel> Versiones { get; set; }
        public virtual DbSet<Versiones_ArcModel> Versiones_Arc { get; set; }
        public virtual DbSet<Versiones_DetModel> Versiones_Det { get; set; }
        public virtual DbSet<VtoctacteModel> Vtoctacte { get; set; }
        public virtual DbSet<VisitasModel> Visitas { get; set; }
        public virtual DbSet<Visitas_MovModel> Visitas_Mov { get; set; }
        public virtual DbSet<Visita_X_TurnosModel> Visita_X_Turnos { get; set; }
        public virtual DbSet<V_AsientosModel> V_Asientos { get; set; }
        public virtual DbSet<Cuenta_PlanModel> Cuenta_Plan { get; set; }
        public virtual DbSet<ExcluirSucursalModel> ExcluirSucursal { get; set; }
        public virtual DbSet<ClientesModel> Clientes { get; set; }
        public virtual DbSet<V_CatalogoModel> V_Catalogo { get; set; }
        public virtual DbSet<V_Cheques3_1Model> V_Cheques3_1 { get; set; }
        public virtual DbSet<V_Chequespro_1Model> V_Chequespro_1 { get; set; }
        public virtual DbSet<V_Clientes_RepartoModel> V_Clientes_Reparto { get; set; }
        public virtual DbSet<V_Comprobantes_BaseModel> V_Comprobantes_Base { get; set; }
        public virtual DbSet<V_Cortes_LiquidadosModel> V_Cortes_Liquidados { get; set; }
        public virtual DbSet<V_Crm_EquiposModel> V_Crm_Equipos { get; set; }
        public virtual DbSet<V_Descuentos_X_VtaModel> V_Descuentos_X_Vta { get; set; }
        public virtual DbSet<V_Estadismov_1Model> V_Estadismov_1 { get; set; }
        public virtual DbSet<V_Liquido_Consignados_MontoModel> V_Liquido_Consignados_Monto { get; set; }
        public virtual DbSet<V_Liquido_ProductoModel> V_Liquido_Producto { get; set; }
        public virtual DbSet<V_Movcontables_1Model> V_Movcontables_1 { get; set; }
        public virtual DbSet<V_Movcontables_SaldosModel> V_Movcontables_Saldos { get; set; }
        public virtual DbSet<V_MovnocontablesModel> V_Movnocontables { get; set; }
        public virtual DbSet<V_Mov_ArtModel> V_Mov_Art { get; set; }
        /// <summary>
        /// This property name and the one on the next line add an s to the type name, giving
        /// V_MovEgresar_a_entregarAs and V_MovIngresar_a_entregarAs. Callers must use those
        /// spellings.
        /// </summary>
        public virtual DbSet<V_MovEgresar_a_entregarAModel> V_MovEgresar_a_entregarAs { get; set; }
        public virtual DbSet<V_MovIngresar_a_entregarAModel> V_MovIngresar_a_entregarAs { get; set; }
        public virtual DbSet<V_Reglas_ArtModel> V_Reglas_Art { get; set; }
        public virtual DbSet<V_Remitos_Consignados_X_Monto_1Model> V_Remitos_Consignados_X_Monto_1 { get; set; }
        public virtual DbSet<V_RepartosModel> V_Repartos { get; set; }
        public virtual DbSet<V_Repartos_PendientesModel> V_Repartos_Pendientes { get; set; }
        public virtual DbSet<V_Salida_RepartoModel> V_Salida_Reparto { get; set; }
        public virtual DbSet<V_StkegrModel> V_Stkegr { get; set; }
        public virtual DbSet<V_StkingModel> V_Stking { get; set; }
        public virtual DbSet<V_TarjetasModel> V_Tarjetas { get; set; }
        public virtual DbSet<V_CuponesModel> V_Cupones { get; set; }
        public virtual DbSet<V_Ventas_Consignadas_X_MontoModel> V_Ventas_Consignadas_X_Monto { get; set; }
        public virtual DbSet<VstRetencionesModel> VstRetenciones { get; set; }
        public virtual DbSet<SinpsModel> Sinps { get; set; }
        public virtual DbSet<ZonasModel> Zonas { get; set; }
        public virtual DbSet<MA_IVAModel> MA_IVA { get; set; }
        public virtual DbSet<MA_GE_TIP_DIRModel> MA_GE_TIP_DIR { get; set; }
        public virtual DbSet<Mov_MA_GE_RETModel> Mov_MA_GE_RET { get; set; }
        public virtual DbSet<Sistema_MA_GE_RUBModel> Sistema_MA_GE_RUB { get; set; }
        public virtual DbSet<MA_IIBBModel> MA_IIBB { get; set; }
        public virtual DbSet<MA_IIBB_CUENTASModel> MA_IIBB_CUENTAS { get; set; }
        public virtual DbSet<DomiciliosFOModel> DomiciliosFO { get; set; }
        public virtual DbSet<BonifiDescuModel> BonifiDescu { get; set; }
        public virtual DbSet<MovcomprocModel> Movcomproc { get; set; }
        public virtual DbSet<MovcomproModel> Movcompro { get; set; }
        public virtual DbSet<V_Comprobantes_NoVinculados_PendientesModel> V_Comprobantes_NoVinculados_Pendientes { get; set; }
        public virtual DbSet<ClavenModel> Claven { get; set; }
        public virtual DbSet<StklibrosModel> Stklibros { get; set; }
        public virtual DbSet<GoticonceptosModel> Goticonceptos { get; set; }
        public virtual DbSet<DetaArticulosModel> DetaArticulos { get; set; }
        public virtual DbSet<CendivsModel> Cendivs { get; set; }
        public virtual DbSet<ConfigAdicionalModel> ConfigAdicional { get; set; }
        public virtual DbSet<ComproxunidnModel> Comproxunidn { get; set; }
        public virtual DbSet<ReferenciasBorradasModel> ReferenciasBorradas { get; set; }
        public virtual DbSet<ComproxcaesModel> Comproxcaes { get; set; }
        /// <summary>
        /// The property Gen_Tal uses a capital T, while its type Gen_talModel does not. The
        /// property name is what queries use.
        /// </summary>
        public virtual DbSet<Gen_talModel> Gen_Tal { get; set; }
        public virtual DbSet<V_Fac_AfipCaeModel> V_Fac_AfipCae { get; set; }
        public virtual DbSet<Zonas_TvModel> Zonas_Tv { get; set; }
        public virtual DbSet<ArtiprModel> Artipr { get; set; }
        public virtual DbSet<DefmonModel> Defmon { get; set; }
        public virtual DbSet<ArtilisModel> Artilis { get; set; }
        public virtual DbSet<Tablas_ParametricasModel> Tablas_Parametricas { get; set; }
        public virtual DbSet<ArtcomModel> Artcom { get; set; }
        public virtual DbSet<ArtaplModel> Artapl { get; set; }
        public virtual DbSet<ArtvehiModel> Artvehi { get; set; }
        public virtual DbSet<ArticuloXFamiliasModel> ArticuloXFamilias { get; set; }
        public virtual DbSet<FamiliasModel> Familias { get; set; }
        /// <summary>
        /// A new entity class receives the conventions in OnModelCreating only if it is part of the
        /// model. Giving it a DbSet here does that, as does making it reachable through a
        /// navigation property of a type already in the model, because the loop only visits types
        /// the model already holds.
        /// </summary>
        public virtual DbSet<BuscarArticulosInventaModel> BuscarArticulosInventa { get; set; }

        /// <summary>
        /// EF Core calls this while building the model for this context type, and it caches that
        /// model for later context instances. Edits here therefore take effect once per process,
        /// not once per new context. The order inside is fixed: base configuration first, then the
        /// function registration, then the per-type loop over whatever the model holds by then.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Runs the base DbContext configuration first. The per-type settings applied below
            // then come after it and replace anything it set on the same entities or properties.
            base.OnModelCreating(modelBuilder);

            // V_COMPROBANTE_VINCU_DIRECTO(asient) is a table-valued function; registering it here,
            // before the loop, also adds its row type so the loop maps its column names.
            modelBuilder.HasDbFunction(typeof(SabioDbContext).GetMethod(nameof(V_Comprobante_Vincu_Directo), new[] { typeof(int) }))
                .HasName("V_COMPROBANTE_VINCU_DIRECTO");

            // Visits every entity type in the model at this point, including those brought in by
            // the DbSet properties and those reachable from them through navigation properties.
            // modelBuilder.Entity(type) on one of these returns the builder for the type EF Core
            // already knows, so each pass reconfigures an existing entity rather than adding a new
            // one.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // The CLR class behind the entity. All attribute lookups below read this class
                // through reflection instead of reading EF Core's metadata.
                var type = entityType.ClrType;

                // TABLE NAME
                var tableAttr = type.GetCustomAttribute<TableAttribute>();
                // Only types carrying TableAttribute get an explicit table name here. Every other
                // type keeps EF Core's default, which is the DbSet property name, or the class
                // name when no DbSet names it.
                if (tableAttr != null)
                {
                    // Maps the entity to the attribute's Name exactly as written. For example, a
                    // class marked [Table("X")] reads and writes table X, whatever its DbSet
                    // property is called.
                    modelBuilder.Entity(type).ToTable(tableAttr.Name);
                }

                // PK GENERATOR
                var pkGeneratorAttr = type.GetCustomAttribute<SabioPkGeneratorAttribute>();
                // Types without SabioPkGeneratorAttribute get no annotation at all. Any code that
                // looks for it must handle a missing annotation.
                if (pkGeneratorAttr != null)
                {
                    // Stores the attribute's Name under the key "Sabio:PkGenerator" on the entity
                    // type's metadata. EF Core does not generate keys from this; it is only data
                    // kept in the model for other code to read back, for example with
                    // FindAnnotation("Sabio:PkGenerator"). The key string must match character for
                    // character wherever it is read.
                    modelBuilder.Entity(type).HasAnnotation("Sabio:PkGenerator", pkGeneratorAttr.Name);
                }

                // PRIMARY KEYS
                var pkProps = type.GetProperties().Where(p =>
                    p.GetCustomAttribute<IsPrimaryKeyAttribute>() != null).Select(p => p.Name).ToArray();

                // An empty array means no property of the class carries IsPrimaryKeyAttribute. The
                // key is then left to EF Core's conventions, such as a [Key] attribute or a
                // property named Id. A type with no key found either way must be configured as
                // keyless, or building the model fails.
                if (pkProps.Length > 0)
                {
                    // Builds one key from all marked properties together. Two marked properties,
                    // say Empresa and Numero, form a single composite key, not two separate keys.
                    // The column order within the key follows the order in which reflection
                    // returned the properties, and this call replaces any key EF Core chose by
                    // convention.
                    modelBuilder.Entity(type).HasKey(pkProps);
                }

                // COLUMNS
                foreach (var prop in type.GetProperties())
                {
                    // Checks every public property of the class, including any that carry no other
                    // attribute, so the column naming below reaches all of them.
                    var columnAttr = prop.GetCustomAttribute<ColumnAttribute>();
                    // One branch or the other always runs, so every property gets an explicit
                    // column name and none keeps EF Core's default of the plain property name.
                    if (columnAttr != null)
                    {
                        // Uses the attribute's Name exactly as written, with no upper-casing. A
                        // ColumnAttribute therefore lets a property map to a column whose name is
                        // not simply its own name in capitals.
                        modelBuilder.Entity(type).Property(prop.Name).HasColumnName(columnAttr.Name);
                    }
                    else
                    {
                        // Without ColumnAttribute, the column is the property name in upper case.
                        // For example, Fecha_Alta maps to FECHA_ALTA and CodArt maps to CODART;
                        // underscores and digits pass through unchanged. ToUpper applies the
                        // current culture's casing rules.
                        modelBuilder.Entity(type).Property(prop.Name).HasColumnName(prop.Name.ToUpper());
                    }

                    // BOOLEAN CONVERSION (Sabio Logic)
                    var underlyingType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    // Compares against the property type with any Nullable wrapper removed, so
                    // both bool and bool? properties count as boolean in this test.
                    if (underlyingType == typeof(bool))
                    {
                        // Stores booleans in a short column: true is written as 1 and false as 0.
                        // Reading maps 0 to false and any other value to true. A stored 1, -1 or 2
                        // all load as true, and saving such a row back writes 1.
                        var converter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<bool, short>(
                            v => v ? (short)1 : (short)0,
                            v => v != 0);
                        // Replaces EF Core's default bool mapping for this property. Values
                        // compared with it in queries, such as true or false, reach the database
                        // as the short values 1 or 0.
                        modelBuilder.Entity(type).Property(prop.Name).HasConversion(converter);
                    }
                    else if (prop.PropertyType == typeof(bool?))
                    {
                        var converter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<bool?, short?>(
                            v => v.HasValue ? (short?)(v.Value ? 1 : 0) : null,
                            v => v.HasValue ? (bool?)(v.Value != 0) : null);
                        modelBuilder.Entity(type).Property(prop.Name).HasConversion(converter);
                    }

                    // MAX LENGTH FOR STRINGS
                    if (prop.PropertyType == typeof(string))
                    {
                        // Only string properties are checked here. A MaxLengthAttribute on a byte
                        // array or any other type is left to EF Core's own attribute convention.
                        var maxLength = prop.GetCustomAttribute<System.ComponentModel.DataAnnotations.MaxLengthAttribute>();
                        // A string property without MaxLengthAttribute gets no length from this
                        // code and keeps the provider's default column size.
                        if (maxLength != null)
                        {
                            // Passes the attribute's Length straight through. For example,
                            // [MaxLength(30)] on a string property gives its column a maximum
                            // length of 30 in the model, and providers use that when choosing the
                            // column type.
                            modelBuilder.Entity(type).Property(prop.Name).HasMaxLength(maxLength.Length);
                        }
                    }

                    // IS REQUIRED
                    if (prop.GetCustomAttribute<System.ComponentModel.DataAnnotations.RequiredAttribute>() != null)
                    {
                        // Marks the property as required in the model, for any property type, not
                        // only strings. For a string or other reference type, this means the
                        // mapped column is NOT NULL when a schema is generated from this model.
                        // Value-type properties such as int are already required unless declared
                        // nullable.
                        modelBuilder.Entity(type).Property(prop.Name).IsRequired();
                    }
                }
            }
        }
    }
}
