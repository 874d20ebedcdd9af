/*
 * Central access point to the database and the session. It picks a database driver for the chosen
 * engine, holds the connection settings, forwards query, transaction and pool calls to that
 * driver, and logs in users, clients and sellers. Most data lives in two places: static fields
 * shared by every instance in the process, and instance fields used only when EntornoUnico is
 * true. Business entities are created lazily and point back to the calling instance on every read.
 * GetInstance keeps one shared instance and hands out connected copies once that instance is
 * logged in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.ComponentModel;
using Comunes;
using Comunes.PatronObservador;
using UtilData.SQL;
using Newtonsoft.Json;
using Comunes.Models;
using Comunes.Models.Menu;
using Dapper;
using BE_Queries;
using Serilog;
using System.Diagnostics;
using FirebirdSql.Data.FirebirdClient;
using SqlKata.Compilers;
using System.Linq;

namespace SylaVel
{
    public partial class Entorno : IDisposable 
    {
        /// <summary>
        /// The static fields here and below are shared by every Entorno in the process. The
        /// U-prefixed instance fields hold the same data for an instance whose EntornoUnico is
        /// true, so two such instances can point at different servers or users.
        /// </summary>
        static ParametrosHelper PH_;                        // Pool de Parametros con height
        static BEUsuarios UH_;                              // BusinessEntity de Usuarios HELPER
        static BESuscripcion Suscri_;                       // BusinessEntity de Suscripcion
        static BEConfiguraciones Config_;                   // BusinessEntity de Configuraciones
        /// <summary>
        /// Set by the first GetInstance call, which gives its DB Orden 1. Its Logueado value
        /// decides whether GetNewInstance returns a fresh connected copy or this same object.
        /// </summary>
        static Entorno Ent_;                                // La instancia del Entorno
        /// <summary>
        /// Backing field for DB. Each engine change in Motor's setter replaces it with a new driver
        /// object, and the DB setter moves the event subscriptions to the new object.
        /// </summary>
        private ISQL _db;
        public ISQL DB
        {
            get => _db;
            // The backup and restore handlers are removed from the old driver before the swap and
            // added to the new one. Without the removal, the old driver would keep raising output
            // into this instance, and setting the same driver twice would attach the handlers
            // twice.
            set
            {
                if (_db != null)
                {
                    _db.BackupServiceOutput -= Db_BackupServiceOutput;
                    _db.RestoreServiceOutput -= Db_RestoreServiceOutput;
                }
                _db = value;
                if (value != null)
                {
                    _db.BackupServiceOutput += Db_BackupServiceOutput;
                    _db.RestoreServiceOutput += Db_RestoreServiceOutput;
                }
            }
        }
        public event BackupOutputEventHandler BackupOutput;
        public event EstructuraOutputEventHandler EstructuraOutput;
        public event EstructuraScriptEventHandler EstructuraScript;
        static string Server_;                              // El Servidor para el Entorno Global
        static string Base_;                                // La Base de Datos
        static string User_;                                // El Usuario
        static string Pass_;                                // El Password
        /// <summary>
        /// 3050 is Firebird's standard port. This instance copy is read only while EntornoUnico is
        /// true.
        /// </summary>
        int UPort_ = 3050;                                  // El Puerto de la base de datos
        string UServer_;                                    // El Servidor para el Entorno Unico
        string UBase_;                                      // La Base de Datos
        string UUser_;                                      // El Usuario
        string UPass_;                                      // El Password
        FuncionesComunes.EMotores UMotor_;                  // El Motor del RDBMS
        ParametrosHelper UPH_;                              // Pool de Parametros con height
        USUARIOS UUsuario_;                                 // El Usuario en el Entorno Unico
        EMPRESAS UEmpresa_;                                 // La Empresa en el Entorno Unico
        PARAMETROS UParametro_;                            // Los Parametros de la App
        static USUARIOS Usuario_;                           // El Usuario en el Entorno Global
        static EMPRESAS Empresa_;                           // La Empresa en el Entorno Gloval
        static PARAMETROS Parametro_;                      // Los Parametros de la App
        CUENTAS CuentaB2B_;                                 // La cuenta del cliente/proovedor
        VENDEDORES VendedorB2B_;                            // El vendedor del cliente/proovedor
        static bool Logueado_;                              // Flag que indica que estoy logueado en el sistema
        static string ArchLog_;                             // El Archivo Bitacora de Eventos dentro del file system
        static string ArchINI_;                             // El Archivo de Configuracion dentro del file system
        static string ArchXML_;                             // El Archivo de Configuracion dentro del file system
        /// <summary>
        /// Decides which storage every dual property (Server, Base, Port, User, Pass, Motor,
        /// Usuario, Empresa, Parametro, PH) reads and writes. Because it defaults to false, set it
        /// before assigning those properties; values written earlier stay in the shared static
        /// copy.
        /// </summary>
        public bool EntornoUnico;                           // Flag que indica si el entorno es unico en el proceso
        BackgroundWorker Worker_;                           // El Proceso en ejecucion actual
        DoWorkEventArgs WEvent_;                            // El mensajero de eventos del proceso
        BEQueries BEQueries_;                               // El BusinessEntity del Query Builder
        static string Seccion_;                             // La seccion del file ini
        /// <summary>
        /// Set to Cliente by SetCliente and to Vendedor by SetVendedor. GetArbol and GetArbolAsync
        /// compare it with Root to choose the full permission tree.
        /// </summary>
        public FuncionesComunes.ETiposDeUsuarios QueTipoSoy;
        private string _csDestinoAnalisis;
        private HashSet<string> _tablasVaciasAnalisis;
        private HashSet<string> _fksSoltadasEnAnalisis;
        static string UseCase_;
        bool disposedValue;

        /// <summary>
        /// EntornoUnico is still false while the constructor runs, so the engine passed here is
        /// written to the shared Motor_, and a new driver is created right away.
        /// </summary>
        public Entorno(FuncionesComunes.EMotores RDBMS = FuncionesComunes.EMotores.Firebird_3)
        {
            Motor = RDBMS;
        }

        /// <summary>
        /// Server, Base, Port, User and Pass all follow one rule: with EntornoUnico true they use
        /// the instance copy, otherwise the static one. For example, with EntornoUnico false,
        /// setting Base on one instance changes Base for every other non-unique instance.
        /// </summary>
        public string Server
        {
            get
            {
                return EntornoUnico == true ? UServer_ : Server_;
            }
            set
            {
                if (EntornoUnico == true)
                    UServer_ = value;
                else
                    Server_ = value;
            }
        }

        /// <summary>
        /// The setter builds the driver for the engine and subscribes it to Subject.Instance as an
        /// IObserver. The cast throws if a driver type does not implement that interface.
        /// </summary>
        public FuncionesComunes.EMotores Motor
        {
            get
            {
                return EntornoUnico == true ? UMotor_ : Motor_;
            }
            set
            {
                // The check compares against the shared Motor_ even when EntornoUnico is true. The
                // driver is rebuilt only when no driver exists yet or that shared value differs
                // from the new one.
                if (DB == null || Motor_ != value)
                {
                    if (EntornoUnico == true)
                        UMotor_ = value;
                    else
                        Motor_ = value;

                    // Firebird_DBContextLite gets SQLFBDbContextLite with pooling on, and
                    // PostgreSQL_16 gets SQLPostgreSQL with pooling off. Every other engine gets
                    // the SQL driver, which compresses the connection only for
                    // Firebird_3_Compress.
                    if (value == FuncionesComunes.EMotores.Firebird_DBContextLite)
                    {
                        DB = new SQLFBDbContextLite();
                        DB.ConPool = true;
                        MyLogger.logger.Information(@"Motor => Firebird Lite");
                    }
                    else if (value == FuncionesComunes.EMotores.PostgreSQL_16)
                    {
                        DB = new SQLPostgreSQL();
                        DB.ConPool = false;
                    }
                    else
                    {
                        DB = new SQL();
                        DB.Compress = (value == FuncionesComunes.EMotores.Firebird_3_Compress); // Modo compresion de conexion, SOLO FIREBIRD PLUS
                        // With ConexionesEfimeras on, the new SQL driver gets the pooled ephemeral
                        // profile. Otherwise pooling is turned off.
                        if (ConexionesEfimeras)
                        {
                            AplicarPerfilConexionEfimera();
                        }
                        else
                        {
                            DB.ConPool = false;
                        }
                    }
                    // Me Suscribo al Next Transient
                    Subject.Instance.Subscribe((IObserver)DB);
                }
            }
        }

        public string Base 
        {
            get
            {
                return EntornoUnico == true ? UBase_ : Base_;
            }
            set
            {                
                if (EntornoUnico == true)
                    UBase_ = value;
                else
                    Base_ = value;
            }
        }


        public int Port
        {
            get
            {
                return EntornoUnico == true ? UPort_ : Port_;
            }
            set
            {
                if (EntornoUnico == true)
                    UPort_ = value;
                else
                    Port_ = value;
            }
        }

        public string User
        {
            get
            {
                return EntornoUnico == true ? UUser_ : User_;
            }
            set
            {
                if (EntornoUnico == true)
                    UUser_ = value;
                else
                    User_ = value;
            }
        }

        public string Pass
        {
            get
            {
                return EntornoUnico == true ? UPass_ : Pass_;
            }
            set
            {
                if (EntornoUnico == true)
                    UPass_ = value;
                else
                    Pass_ = value;
            }
        }

        /// <summary>
        /// The SQL compiler is chosen from Motor on first access only: PostgreSQL_16 uses
        /// PostgresCompiler, anything else uses FirebirdCompiler. A later engine change keeps the
        /// compiler already built.
        /// </summary>
        public BEQueries Queries
        {
            get
            {
                if (BEQueries_ is null)
                {
                    if (Motor == FuncionesComunes.EMotores.PostgreSQL_16)
                    {
                        BEQueries_ = new BEQueries(new PostgresCompiler());
                    }
                    else
                    {
                        BEQueries_ = new BEQueries(new FirebirdCompiler());
                    }
                }
                return BEQueries_;
            }
        }

        /// <summary>
        /// Resolves a login to a user number, for example as typed at a login prompt. If no
        /// USUARIOS.LOGIN matches, it tries the user whose COLAB_CTA equals the CODVEN of the
        /// CUENTAS row whose NUMINT equals the same text. It returns 0 when neither query finds a
        /// row.
        /// </summary>
        public short GetUsusarioXLogin(string sNik)
        {
            DB.AddParameter("@Login", sNik);
            short n = FuncionesComunes.NNInt16(DB.GetNumber("SELECT NUMERO FROM USUARIOS WHERE LOGIN = @LOGIN"));    // El Usuario ingresado es el login?
            // The fallback query adds no parameter of its own and reuses the one added above.
            if (n == 0) // No es el Login
            {
                n = FuncionesComunes.NNInt16(DB.GetNumber("SELECT NUMERO FROM USUARIOS WHERE COLAB_CTA > 0 AND COLAB_CTA = (SELECT CODVEN FROM CUENTAS WHERE NUMINT = @LOGIN)"));    // El Usuario ingresado esta vinculado con un cliente?
            }
            return n;
        }

        /// <summary>
        /// Usuario, Empresa and Parametro create their entity on first read, in the store chosen by
        /// EntornoUnico. All non-unique instances therefore share one object.
        /// </summary>
        public USUARIOS Usuario
        {
            get
            {
                if (EntornoUnico == true)
                {
                    if (UUsuario_ == null)
                        UUsuario_ = new USUARIOS(this);
                    // EN is reassigned on every read because a shared entity may have been created
                    // by another instance. This way its later queries run through the caller's DB.
                    UUsuario_.EN = this;
                    return UUsuario_;
                }
                else
                {
                    if (Usuario_ == null)
                        Usuario_ = new USUARIOS(this);
                    Usuario_.EN = this;
                    return Usuario_;
                }
            }
            set
            {
                if (EntornoUnico == true)
                    UUsuario_ = value;
                else
                    Usuario_ = value;
            }
        }

        public EMPRESAS Empresa
        {
            get
            {
                if (EntornoUnico == true)
                {
                    if (UEmpresa_ == null)
                        UEmpresa_ = new EMPRESAS(this);
                    UEmpresa_.EN = this;
                    return UEmpresa_;
                }
                else
                {
                    if (Empresa_ == null)
                        Empresa_ = new EMPRESAS(this);
                    Empresa_.EN = this;
                    return Empresa_;
                }
            }
            set
            {
                if (EntornoUnico == true)
                    UEmpresa_ = value;
                else
                    Empresa_ = value;
            }
        }

        public PARAMETROS Parametro
        {
            get
            {
                if (EntornoUnico == true)
                {
                    if (UParametro_ is null)
                        UParametro_ = new PARAMETROS(this);
                    UParametro_.EN = this;
                    return UParametro_;
                }
                else
                {
                    if (Parametro_ is null)
                        Parametro_ = new PARAMETROS(this);
                    Parametro_.EN = this;
                    return Parametro_;
                }
            }
            set
            {
                if (EntornoUnico == true)
                    UParametro_ = value;
                else
                    Parametro_ = value;
            }
        }

        /// <summary>
        /// CuentaB2B and VendedorB2B are always per instance, whatever EntornoUnico says.
        /// SetCliente and SetVendedor fill them during login.
        /// </summary>
        public CUENTAS CuentaB2B
        {
            get
            {
                if (CuentaB2B_ == null)
                    CuentaB2B_ = new CUENTAS(this);
                CuentaB2B_.EN = this;
                return CuentaB2B_;
            }
            set
            {
                CuentaB2B_ = value;
            }
        }
        public VENDEDORES VendedorB2B
        {
            get
            {
                if (VendedorB2B_ == null)
                    VendedorB2B_ = new VENDEDORES(this);
                VendedorB2B_.EN = this;
                return VendedorB2B_;
            }
            set
            {
                VendedorB2B_ = value;
            }
        }

        /// <summary>
        /// Backed by a static field, so every instance sees the same UseCase.
        /// </summary>
        public string UseCase { get => UseCase_; set => UseCase_ = value; }
        /// <summary>
        /// Reads the APP_LOGO parameter through PH. Its TEXTO1_ value names the image row, and the
        /// property returns that row's IMAGEN_ bytes. It returns null when the parameter is
        /// missing, when no image matches, or when any step throws.
        /// </summary>
        public byte[] Logo 
        {
            get
            {
                try
                {
                    if (PH.Setear("APP_LOGO") == true)
                    {
                        // Earlier parameters on the shared DB are cleared so they are not sent
                        // along with the image lookup.
                        DB.ClearAllParameters();
                        // The image name is upper-cased and trimmed, and single quotes are
                        // removed, before it is used as @NOMBRE. For example, " logo'1 " becomes
                        // "LOGO1".
                        DB.AddParameter("@NOMBRE", PH.TEXTO1_.ToUpper().Trim().Replace("'", ""));
                        IMAGENES img_ = new IMAGENES(this);
                        img_.Consultar(img_.dt, Queries.Imagenes.Exists.Query);
                        if (img_.dt.Rows.Count > 0)
                        {
                            img_.SetProperty(img_.dt.Rows[0]);
                            return img_.IMAGEN_;
                        }
                        else
                        {
                            return null;
                        }

                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Same lookup as Logo, but keyed by the APP_LOGO_GRANDE parameter, with the same null
        /// results.
        /// </summary>
        public byte[] LogoGrande
        {
            get
            {
                try
                {
                    if (PH.Setear("APP_LOGO_GRANDE") == true)
                    {
                        DB.ClearAllParameters();
                        DB.AddParameter("@NOMBRE", PH.TEXTO1_.ToUpper().Trim().Replace("'", ""));
                        IMAGENES img_ = new IMAGENES(this);
                        img_.Consultar(img_.dt, Queries.Imagenes.Exists.Query);
                        if (img_.dt.Rows.Count > 0)
                        {
                            img_.SetProperty(img_.dt.Rows[0]);
                            return img_.IMAGEN_;
                        }
                        else
                        {
                            return null;
                        }

                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public BackgroundWorker Worker
        {
            get
            {
                return Worker_;
            }
            // The value is pushed only into the driver that exists right now. Set Motor first; a
            // driver built by a later engine change starts without this Worker.
            set
            {
                Worker_ = value;
                DB.Worker = Worker_;
            }
        }

        /// <summary>
        /// Like Worker, the value is stored here and also handed to the current driver only.
        /// </summary>
        public DoWorkEventArgs WEvent
        {
            get
            {
                return WEvent_;
            }
            set
            {
                WEvent_ = value;
                DB.WEvent = WEvent_;
            }
        }

        /// <summary>
        /// ConPool, ConnectionTimeout, MinPoolSize, MaxPoolSize and ConnectionLifeTime keep no
        /// state of their own. They read and write the current driver, so changing Motor afterwards
        /// discards the values.
        /// </summary>
        public bool ConPool
        {
            get
            {
                return DB.ConPool;
            }
            set
            {
                DB.ConPool = value;
            }
        }

        public int ConnectionTimeout
        {
            get
            {
                return DB.ConnectionTimeout;
            }
            set
            {
                DB.ConnectionTimeout = value;
            }
        }

        public int MinPoolSize
        {
            get
            {
                return DB.MinPoolSize;
            }
            set
            {
                DB.MinPoolSize = value;
            }
        }

        public int MaxPoolSize
        {
            get
            {
                return DB.MaxPoolSize;
            }
            set
            {
                DB.MaxPoolSize = value;
            }
        }

        public int ConnectionLifeTime
        {
            get
            {
                return DB.ConnectionLifeTime;
            }
            set
            {
                DB.ConnectionLifeTime = value;
            }
        }

        /// <summary>
        /// The driver's sequence number. It is 1 for the first shared instance and comes from the
        /// Orden_ counter for copies made by GetNewInstance.
        /// </summary>
        public int Orden
        {
            get { return DB.Orden; }
        }

        /// <summary>
        /// Static whatever EntornoUnico says, so a successful login on any instance marks every
        /// instance as logged in. SetUser clears it at the start of each attempt.
        /// </summary>
        public bool Logueado
        {
            get
            {
                return Logueado_;
            }
            set
            {
                Logueado_ = value;
            }
        }

        public string ArchLog
        {
            get
            {
                return ArchLog_;
            }
            set
            {
                ArchLog_ = value;
            }
        }

        public string ArchINI
        {
            get
            {
                return ArchINI_;
            }
            set
            {
                ArchINI_ = value;
            }
        }

        public string ArchXML
        {
            get
            {
                return ArchXML_;
            }
            set
            {
                ArchXML_ = value;
            }
        }

        public string Seccion
        {
            get
            {
                return Seccion_;
            }
            set
            {
                Seccion_ = value;
            }
        }

        /// <summary>
        /// Same dual storage as Usuario. Logo, SetCliente and SetVendedor call PH.Setear with a
        /// parameter name and then read TEXTO1_ or NUMER1_ from the same object.
        /// </summary>
        public ParametrosHelper PH
        {
            get
            {
                if (EntornoUnico == true)
                {
                    if (UPH_ is null)
                        UPH_ = new ParametrosHelper(this);
                    UPH_.EN = this;
                    return UPH_;
                }
                else
                {
                    if (PH_ is null)
                        PH_ = new ParametrosHelper(this);
                    PH_.EN = this;
                    return PH_;
                }
            }
            set
            {
                if (EntornoUnico == true)
                    UPH_ = value;
                else
                    PH_ = value;
            }
        }

        /// <summary>
        /// UH, Suscri and Config are always held in static fields, even for an instance with
        /// EntornoUnico true. Only EN is switched to the caller on each read.
        /// </summary>
        public BEUsuarios UH
        {
            get
            {
                if (UH_ is null)
                    UH_ = new BEUsuarios(this);
                UH_.EN = this;
                return UH_;
            }
            set
            {
                UH_ = value;
            }
        }


        public string Version
        {
            get
            {
                return Version_;
            }
            set
            {
                Version_ = value;
            }
        }

        public bool ModoServer
        {
            get
            {
                return ModoServer_;
            }
            set
            {
                ModoServer_ = value;
            }
        }

        public bool ModoLite
        {
            get
            {
                return ModoLite_;
            }
            set
            {
                ModoLite_ = value;
            }
        }

        public BESuscripcion Suscri
        {
            get
            {
                if (Suscri_ == null)
                    Suscri_ = new BESuscripcion(this);
                Suscri_.EN = this;
                return Suscri_;
            }
            set
            {
                Suscri_ = value;
            }
        }

        public BEConfiguraciones Config
        {
            get
            {
                if (Config_ == null)
                    Config_ = new BEConfiguraciones(this);
                Config_.EN = this;
                return Config_;
            }
            set
            {
                Config_ = value;
            }
        }

        /// <summary>
        /// Controla el perfil de conexiones temporales (efimeras) del proceso.
        /// </summary>
        public static bool ConexionesEfimeras
        {
            // A process-wide flag stored in SQL.ModoConexionEfimera. Motor's setter reads it only
            // in the plain SQL branch, so changing it later leaves an existing driver unchanged
            // until AplicarPerfilConexionEfimera is called.
            get => UtilData.SQL.SQL.ModoConexionEfimera;
            set => UtilData.SQL.SQL.ModoConexionEfimera = value;
        }

        /// <summary>
        /// Aplica sobre el DB vigente el perfil de pool efímero. No-op si el motor no es SQL.
        /// </summary>
        public void AplicarPerfilConexionEfimera()
        {
            // Only the SQL driver gets this profile. Pooling is turned on with a minimum of 0 and
            // a maximum size and lifetime taken from SQL's Efimera settings.
            if (DB is UtilData.SQL.SQL)
            {
                DB.ConPool = true;
                DB.MinPoolSize = 0;
                DB.MaxPoolSize = UtilData.SQL.SQL.EfimeraMaxPoolSize;
                DB.ConnectionLifeTime = UtilData.SQL.SQL.EfimeraConnectionLifeTime;
            }
        }

        /// <summary>
        /// The first call builds the shared instance. Every later call goes to GetNewInstance, so
        /// the result can be that same instance, a new connected copy, or null.
        /// </summary>
        public static Entorno GetInstance(bool force = false)
        {
            if (Ent_ == null)
            {
                Ent_ = new Entorno();
                Ent_.DB.Orden = 1;
            } else
            {
                return GetNewInstance(force);
            }

            return Ent_;
        }

        /// <summary>
        /// Makes a copy only when force is true or the shared instance is logged in. Otherwise it
        /// returns the shared instance itself.
        /// </summary>
        private static Entorno GetNewInstance(bool force = false)
        {
            if (Ent_ != null)
            {
                if (force == true || Ent_.Logueado == true)
                {
                    // The copy uses the same engine. It also reads the same static server, base
                    // and credentials, because its EntornoUnico is false.
                    Entorno ent_ = new Entorno(Ent_.Motor);
                    // Each copy takes the next value of the shared Orden_ counter as its driver's
                    // Orden.
                    Orden_ = Orden_ + 1;
                    ent_.DB.Orden = Orden_;
                    try
                    {
                        // The copy connects only when the shared instance is logged in. A copy
                        // made just because force is true is returned without connecting.
                        if (Ent_.Logueado)
                        {
                            ent_.Conectar();
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception whose message is exactly "PARAR" makes this method return
                        // null, so callers must check for it. Any other exception is wrapped with
                        // the original kept as InnerException.
                        if (ex.Message.Equals("PARAR"))
                        {
                            return null;
                        } else
                        {
                            throw new Exception("Error al crear una nueva instancia", ex);
                        }
                    }
                    return ent_;
                }
                else
                {
                    return Ent_;
                }
            } else
            {
                return GetInstance();
            }
        }

        public string MyVersion
        {
            get
            {
                // The version of the assembly that contains Entorno, as four dot-separated
                // numbers.
                return GetType().Assembly.GetName().Version.ToString();
            }
        }

        public string ObtenerParametrosComoString( Dictionary<string, object> parametros )
        {
            var parametrosComoString = new List<string>();

            foreach ( var par in parametros )
            {
                parametrosComoString.Add( string.Format( "{0}: {1}", par.Key, par.Value ) );
            }

            return string.Join( "\r\n", parametrosComoString );
        }

        public string GetConnectionString()
        {
            // Builds the connection string from the current Server, Base, User, Pass and Port, so
            // the result follows EntornoUnico.
            return DB.GetConnectionString( Server, Base, User, Pass, Port );
        }

        /// <summary>
        /// Builds a connection string from the given values with the current driver and only tests
        /// it. The instance's stored settings are left unchanged.
        /// </summary>
        public bool Probar( string sServer, string sBase, string sUser, string sPass, int nPort = 3050 )
        {
            // Obtengo el string de conexion del motor especificado
            String sCon = DB.GetConnectionString( sServer, sBase, sUser, sPass, nPort );
            return DB.ProbarConexion( sCon );            
        }

        /// <summary>
        /// Opens a connection with the given values and runs two Firebird ALTER DATABASE
        /// statements: one sets the database as a replica source, the other sets journal wait. Any
        /// exception makes it return false.
        /// </summary>
        public bool ActivarReplicacion(string sServer, string sBase, string sUser, string sPass, int nPort = 3050 )
        {
            // Obtengo el string de conexion del motor especificado
            String sCon = DB.GetConnectionString( sServer, sBase, sUser, sPass, nPort );
            try
            {
                DB.AbrirConexion( sCon );
                // Because of &&, the second statement runs only if the first returned true.
                bool bOk = DB.Execute("ALTER DATABASE SET REPLICA SOURCE NOTHROW") && DB.Execute("ALTER DATABASE SET JOURNAL WAIT NOTHROW");
                DB.CerrarConexion();
                return bOk;
            }
            catch (Exception)
            {
                return false;
            }

        }


        public int GetNumber( string str )
        {
            return DB.GetNumber( str );
        }

        public decimal GetDecimal( string str )
        {
            return DB.GetDecimal( str );
        }

        /// <summary>
        /// Combines the database name and its size in pages, for example "X Base, usando 1200
        /// paginas".
        /// </summary>
        public string GetDatosDB()
        {
            return DB.GetDBName() +" Base, usando "+DB.GetSize()+" paginas";
        }

        public DateTime FechaServer()
        {
            return DB.FechaServer();
        }

        public TimeSpan HoraServer()
        {
            return DB.HoraServer();
        }


        public void BorraPool()
        {
            DB.BorrarPool();
        }

        public bool SinNotify
        {
            get
            {
                return DB.SinNotify;
            }
            set
            {
                DB.SinNotify = value;
            }
        }

        public int Gen_ID( string Gen, int i = 1 )
        {
            return DB.Gen_ID( Gen, i );
        }

        /// <summary>
        /// Identical to GetNumber; both return the driver's GetNumber result.
        /// </summary>
        public int GetEscalar( string str )
        {
            return DB.GetNumber( str );
        }

        /// <summary>
        /// Transactions belong to the current driver. Begin, commit and rollback must go through
        /// the same instance, and a Motor change in between replaces that driver.
        /// </summary>
        public void InicioTransaccion()
        {
            DB.InicioTransaccion();
        }

        public void FinTransaccion()
        {
            DB.FinTransaccion();
        }

        public void RollbackTransaccion()
        {
            DB.RollbackTransaccion();
        }

        public async Task<string> ExecuteAsync( String str )
        {
            return await DB.ExecuteAsync( str );
        }

        /// <summary>
        /// The shorter overloads discard the error text. The one-argument form passes NoParar as
        /// false.
        /// </summary>
        public Boolean Execute( string str, bool NoParar )
        {
            string strErr = "";
            return Execute(str, NoParar, ref strErr);
        }

        public Boolean Execute(string str)
        {
            string strErr = "";
            return Execute(str, false, ref strErr);
        }

        public Boolean Execute( string str, bool NoParar, ref string strErr )
        {
            return DB.Execute( str, NoParar, ref strErr );
        }

        public DataTable Conexiones()
        {
            // Lists rows of Firebird's MON$ATTACHMENTS monitoring table, leaving out those whose
            // MON$USER equals the literal in the query.
            return Query( "SELECT * FROM MON$ATTACHMENTS WHERE MON$USER <> 'MyUser'" );
        }

        public void AddParameter( string name, object value )
        {
            DB.AddParameter( name, value );
        }

        /// <summary>
        /// Always returns a new DataTable filled by the driver. Parameters added earlier with
        /// AddParameter are not cleared here.
        /// </summary>
        public DataTable Query( String str )
        {
            DataTable dt = new DataTable();
            DB.Query( str, dt );
            return dt;
        }

        public DataTable Query(String str, Dictionary<string, object> cp)
        {
            DataTable dt = new DataTable();
            // Loads the dictionary into the driver's parameter list before running the query, so
            // the keys must match the parameter names in the SQL.
            DB.ImportParameters(cp);
            DB.Query(str, dt);
            return dt;
        }

        /// <summary>
        /// Same as Query, but calls the driver's QueryFillSchema to fill the table.
        /// </summary>
        public DataTable QueryFillSchema( String str )
        {
            DataTable dt = new DataTable();
            DB.QueryFillSchema( str, dt );
            return dt;
        }

        /// <summary>
        /// Intenta insertar el ID de la solicitud en la tabla de bloqueo FBLOCK.
        /// </summary>
        public bool TryInsertLockRequest(string requestId )
        {
            // The work runs on the instance GetInstance returns, not on this one, and the using
            // block disposes that instance when it ends.
            using ( Entorno e = GetInstance())
            {
                try
                {                    
                    // The lock table is created only when the database does not have it yet.
                    if (e.DB.GetNumber("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = 'FBLOCK'") == 0)
                    {
                        // The lock table is created on first use. Its ID column is the primary
                        // key, capped at 64 characters.
                        e.DB.Execute("CREATE TABLE FBLOCK (ID VARCHAR(64) NOT NULL CONSTRAINT PK_FBLOCK PRIMARY KEY,CREATED_AT TIMESTAMP NOT NULL)");
                    }
                    e.DB.AddParameter("@ID", requestId);
                    // Because ID is the primary key, a requestId already in FBLOCK cannot be
                    // stored again. Only the first attempt for a given ID can return true.
                    return e.DB.Execute("INSERT INTO FBLOCK (ID, CREATED_AT) VALUES (@ID, current_timestamp)");
                }
                catch (Exception ex)
                {
                    // Any failure, including a repeated ID that throws, is logged with the ID and
                    // reported as false.
                    MyLogger.logger.Error("TryInsertLockRequest Error: ID --> " + requestId, ex);
                    return false; // Caso por defecto si hay un error.
                }

            }
        }

        /// <summary>
        /// Runs SetUser on a thread-pool thread with YaValidado false and returns its status text.
        /// </summary>
        public async Task<string> SetUserAsync( string sUser, string sPass )
        {
            return await Task.Run(() => SetUser(sUser, sPass));
        }

        /// <summary>
        /// Returns a status text rather than throwing: "CONECTADO", "ACTIVAR", "VALIDACION
        /// INVALIDA", "CONTRASEÑA INVALIDA" or "BD INVALIDA". The only exception it rethrows is one
        /// whose Source is "BD_INV". YaValidado true skips both the password comparison and the
        /// activation check.
        /// </summary>
        public string SetUser( string sUser, string sPass, bool YaValidado = false )
        {
            try
            {
                // Session state is cleared before connecting, so a failed attempt leaves the
                // process logged out, with empty company and active-session labels.
                Logueado = false;
                Empresa.NUMERO_ = 0;
                Empresa.CUIT_ = "";
                Empresa.NOMBRE_ = "";
                FuncionesComunes.BaseDeDatosActiva = "";
                FuncionesComunes.EmpresaActiva = "";
                FuncionesComunes.UsuarioActivo = "";
                Conectar();
                // The login text is split at a hyphen. The second part is looked up as a reference
                // user.
                string sUserMain_ = FuncionesComunes.ExtractValor( ref sUser, "-" );        // El Login del Root puede venir concatenado con un otro
                string sUserRef_ = FuncionesComunes.ExtractValor( ref sUser, "-" );         // Separados por un guion medio
                string sURL_ = "";
                string sSQL = "SELECT NUMERO FROM USUARIOS WHERE LOGIN = @LOGIN";
                // The reference user's stored URL_ takes the place of the main user's only when
                // that user validates, has ESROOT_ set and has a non-empty URL_.
                if ( !string.IsNullOrEmpty(sUserRef_) )       // Si me vino un usuario de referencia y un root
                {
                    MyLogger.logger.Debug("Login Root => {0}", sUserRef_);       // Valido (si existe) el root primero
                    DB.AddParameter( "@LOGIN", sUserRef_ );
                    Usuario.NUMERO_ = FuncionesComunes.NNInt16( DB.GetNumber( sSQL, true ) );
                    if ( Usuario.Validar() == true && Usuario.ESROOT_ == true && string.IsNullOrEmpty(Usuario.URL_) == false )
                    {
                        sURL_ = Usuario.URL_;       // Capturo la password del root
                    }
                }
                // The main login is then resolved into Usuario.NUMERO_. An unknown login fails
                // Validar and ends in "CONTRASEÑA INVALIDA".
                DB.AddParameter( "@LOGIN", sUserMain_ );
                Usuario.NUMERO_ = FuncionesComunes.NNInt16( DB.GetNumber( sSQL ) );    // El Usuario ingresado es el login?
                if (Debugger.IsAttached) { MyLogger.logger.Debug("@LOGIN --> {@Usuario}", Usuario.NUMERO_); }
                if ( Usuario.Validar() == true )
                {
                    // A user with an empty URL_ can never log in, even when YaValidado is true.
                    if (string.IsNullOrEmpty( Usuario.URL_ ))
                    {
                        Log.Error("PASSWORD NULO Y INVALIDO PARA LOGIN {Login}", Usuario.LOGIN_);
                        return "VALIDACION INVALIDA"; // Todos los usuarios deben tener password
                    } else
                    {
                        // Si la URL del root esta no nula solo ingresa con esa password
                        if ( EncriptadorWS.DesEncriptarCadena((string)FuncionesComunes.IIf(string.IsNullOrEmpty(sURL_), Usuario.URL_, sURL_)) == sPass || YaValidado)
                        {                           // Le doy acceso?
                            // Every successful login uses company number 1. Logueado and the
                            // active-session labels are set before the activation check below.
                            Empresa.NUMERO_ = 1;
                            Empresa.Validar();
                            Logueado = true;
                            FuncionesComunes.BaseDeDatosActiva = Server + "." + Base;
                            FuncionesComunes.EmpresaActiva = Empresa.NOMBRE_ + ", #" + Empresa.CUIT_ + "#";
                            FuncionesComunes.UsuarioActivo = Usuario.LOGIN_ + ".";
                            // The activation check runs only after a typed password and only on
                            // WIN or LINUX. "ACTIVAR" is returned while Logueado is already true.
                            if (YaValidado == false)
                            {
                                if (FuncionesComunes.SysInfo == "WIN" || FuncionesComunes.SysInfo == "LINUX") // Solo en los PC se valida el mail y uso del perfil
                                {
                                    // Activation is required when EMAIL_ fails validation or more
                                    // than 90 whole days have passed since ACTIVO_ on the server
                                    // clock. For example, 91 days gives "ACTIVAR", while exactly
                                    // 90 passes.
                                    if (FuncionesComunes.SonMailsValidos(Usuario.EMAIL_) == false || (FechaServer() - (DateTime)Usuario.ACTIVO_).Days > 90)
                                    {
                                        MyLogger.logger.Information("Usuario no activo o mail invalido el {@Usuario}", Usuario.EMAIL_);
                                        return "ACTIVAR";
                                    }
                                }
                            }
                            if (Debugger.IsAttached == false) { MyLogger.logger.Information("El usuario acaba de loguearse en el sistema."); }
                            return "CONECTADO";
                        }
                        else
                        {
                            MyLogger.logger.Warning("Login: {@User}, Password Incorrecta {@Pass}, Base: {@Base}", Usuario.LOGIN_, "***", Server + "." + Base);
                            return "CONTRASEÑA INVALIDA";  // Password erronea
                        }
                    }
                }
                else
                {
                    MyLogger.logger.Warning("Login: {@User}, no existe en {@Base}", sUserMain_, Server + "." + Base);
                    return "CONTRASEÑA INVALIDA";  // El Usuario no existe
                }
            }
            catch (Exception ex)
            {
                // Errors are logged first. A message containing "OBJETOS NO EXISTENTES" is
                // reported as "BD INVALIDA", and every other failure becomes "CONTRASEÑA
                // INVALIDA".
                MyLogger.logger.Error(ex, "Error al validar el usuario en el sistema.");
                if (ex.Source == "BD_INV") { // BaseDeDatos Inválida?
                    throw ex;
                }
                if ( ex.Message.Contains( "OBJETOS NO EXISTENTES" )) {     // Base de datos sin las tablas principales
                    return "BD INVALIDA";
                }
                return "CONTRASEÑA INVALIDA";   // Falla de SQL o otro error de campo / parámetros
            }
        }

        /// <summary>
        /// Stores the encrypted new password in URL_, saves it, and then logs in again with it.
        /// Because of &amp;&amp;, SetUser runs only if Modificar succeeds, and the result is true
        /// only when SetUser returns "CONECTADO".
        /// </summary>
        public bool UpdateUser( string sPass )
        {
            try
            {
                Usuario.URL_ = EncriptadorWS.EncriptarCadena( sPass );
                return  Usuario.Modificar() && SetUser( Usuario.LOGIN_, sPass ) == "CONECTADO";  
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Logs in a client by the MAIL column of CUENTAS. On success the client's PERMISO_ becomes
        /// the active Usuario, and QueTipoSoy becomes Cliente.
        /// </summary>
        public string SetCliente(string sMail, string sPass, bool YaValidado = false)
        {
            try
            {
                Conectar();
                string sSQL = "SELECT COUNT(*) FROM CUENTAS WHERE MAIL = @MAIL";
                DB.AddParameter("@MAIL", sMail);
                // The mail must match exactly one account. None gives "CONTRASEÑA INVALIDA", and
                // several give a count message.
                int n = FuncionesComunes.NNInt32(DB.GetNumber(sSQL));
                if (n == 0)
                {
                    MyLogger.logger.Warning("El MAIL {@Mail} enviado para login no existe en la tabla CUENTAS de cuentas", sMail);
                    return "CONTRASEÑA INVALIDA";
                }
                if ( n > 1 )
                {
                    MyLogger.logger.Warning("El MAIL {@Mail} enviado para login existe en {@Referencias} registros de cuentas", n, sMail);
                    // For example, three matching accounts return "3 registros con el mismo MAIL".
                    return n.ToString() + " registros con el mismo MAIL";
                }
                if ( n == 1)
                {
                    MyLogger.logger.Debug("El MAIL {@Mail} enviado para login existe en {@Referencias} registros de cuentas", n, sMail);
                    // This query adds no parameter and reuses the @MAIL added above.
                    sSQL = "SELECT NUMINT FROM CUENTAS WHERE MAIL = @MAIL";
                    CuentaB2B.NUMINT_ = FuncionesComunes.NNInt32(DB.GetNumber(sSQL));
                    if (CuentaB2B.Validar())
                    {
                        if (string.IsNullOrEmpty(CuentaB2B.PASSWD_))
                        {
                            return "VALIDACION INVALIDA"; // Todos los clientes deben tener password
                        }
                        else
                        {
                            // The allowed inactivity defaults to 90 days. It is replaced by
                            // NUMER1_ when the APP_DIAS_VALIDA_CONTRASEÑA parameter exists; a
                            // value of 30 asks for activation after 31 days.
                            int nPermDays_ = 90;
                            if (PH.Setear("APP_DIAS_VALIDA_CONTRASEÑA"))
                            {
                                nPermDays_ = FuncionesComunes.NNInt32(PH.NUMER1_);
                            }
                            if (FuncionesComunes.SysInfo == "WIN" || FuncionesComunes.SysInfo == "LINUX") // Solo en los PC se valida el mail y uso del perfil
                            {
                                // Unlike SetUser, the activation check runs here before the
                                // password comparison, and even when YaValidado is true.
                                if (FuncionesComunes.SonMailsValidos(CuentaB2B.MAIL_) == false || (FechaServer() - (DateTime)CuentaB2B.ACTIVO_).Days > nPermDays_)
                                {
                                    MyLogger.logger.Information("Usuario no activo o mail invalido el {@Usuario}", CuentaB2B.MAIL_);
                                    return "ACTIVAR";
                                }
                            }
                            if (EncriptadorWS.DesEncriptarCadena(CuentaB2B.PASSWD_) == sPass || YaValidado)
                            {                           // Le doy acceso?
                                // The account's PERMISO_ must name a valid user. If it does not,
                                // login fails after the password has already matched.
                                Usuario.NUMERO_ = CuentaB2B.PERMISO_;
                                if (Usuario.Validar() == false)
                                {
                                    MyLogger.logger.Information("Usuario de cuenta sin permisos el {@Usuario}", CuentaB2B.MAIL_);
                                    return "CONTRASEÑA INVALIDA";
                                }
                                QueTipoSoy = FuncionesComunes.ETiposDeUsuarios.Cliente;
                                Empresa.NUMERO_ = 1;
                                Empresa.Validar();
                                Logueado = true;
                                FuncionesComunes.BaseDeDatosActiva = Server + "." + Base;
                                FuncionesComunes.EmpresaActiva = Empresa.NOMBRE_ + ", #" + Empresa.CUIT_ + "#";
                                FuncionesComunes.UsuarioActivo = CuentaB2B.NOMBRE_ + ", #" + Usuario.LOGIN_ + "#";
                                MyLogger.logger.Information("El cliente acaba de loguearse en el sistema. MAIL {@Mail}", CuentaB2B.MAIL_);
                                return "CONECTADO";
                            }
                            else
                            {
                                MyLogger.logger.Warning("MAIL: {@User}, Password Incorrecta {@Pass}, Base: {@Base}", sMail, "***", Server + "." + Base);
                                return "CONTRASEÑA INVALIDA";  // Password erronea
                            }
                        }
                    }
                }
                return "CONTRASEÑA INVALIDA";  
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al validar el cliente en el sistema.");
                return "CONTRASEÑA INVALIDA"; // Falla de SQL o otro error de campo / parámetros
            }
        }

        /// <summary>
        /// Same flow as SetCliente, but on VENDEDORES. The seller's PERMISO_ becomes the active
        /// Usuario, and QueTipoSoy becomes Vendedor.
        /// </summary>
        public string SetVendedor(string sMail, string sPass, bool YaValidado = false)
        {
            try
            {
                Conectar();
                string sSQL = "SELECT COUNT(*) FROM VENDEDORES WHERE MAIL = @MAIL";
                DB.AddParameter("@MAIL", sMail);
                int n = FuncionesComunes.NNInt32(DB.GetNumber(sSQL));
                if (n == 0)
                {
                    MyLogger.logger.Warning("El MAIL {@Mail} enviado para login no existe en la tabla VENDEDORES de vendedores", sMail);
                    return "CONTRASEÑA INVALIDA";
                }
                if (n > 1)
                {
                    MyLogger.logger.Warning("El MAIL {@Mail} enviado para login existe en {@Referencias} registros de vendedores", n, sMail);
                    return n.ToString() + " registros con el mismo MAIL";
                }
                if (n == 1)
                {
                    sSQL = "SELECT NUMERO FROM VENDEDORES WHERE MAIL = @MAIL";
                    // The seller number is read as a 16-bit value, unlike the 32-bit NUMINT used
                    // for accounts.
                    VendedorB2B.NUMERO_ = FuncionesComunes.NNInt16(DB.GetNumber(sSQL));
                    if (VendedorB2B.Validar())
                    {
                        if (string.IsNullOrEmpty(VendedorB2B.PASSWD_))
                        {
                            return "VALIDACION INVALIDA";           // Todos los vendedores deben tener password
                        }
                        else
                        {
                            int nPermDays_ = 90;
                            if (PH.Setear("APP_DIAS_VALIDA_CONTRASEÑA"))
                            {
                                nPermDays_ = FuncionesComunes.NNInt32(PH.NUMER1_);
                            }
                            if (FuncionesComunes.SysInfo == "WIN" || FuncionesComunes.SysInfo == "LINUX") // Solo en los PC se valida el mail y uso del perfil
                            {
                                if (FuncionesComunes.SonMailsValidos(VendedorB2B.MAIL_) == false || (FechaServer() - (DateTime)VendedorB2B.ACTIVO_).Days > nPermDays_)
                                {
                                    MyLogger.logger.Information("Vendedor de la cuenta no activo o mail invalido el {@Vendedor}", VendedorB2B.MAIL_);
                                    return "ACTIVAR";
                                }
                            }
                            if (EncriptadorWS.DesEncriptarCadena(VendedorB2B.PASSWD_) == sPass || YaValidado)
                            {                           // Le doy acceso?
                                Usuario.NUMERO_ = VendedorB2B.PERMISO_;
                                if (Usuario.Validar() == false)
                                {
                                    MyLogger.logger.Information("Usuario del vendedor de cuentas sin permisos el {@Vendedor}", VendedorB2B.MAIL_);
                                    return "CONTRASEÑA INVALIDA";
                                }
                                QueTipoSoy = FuncionesComunes.ETiposDeUsuarios.Vendedor;
                                Empresa.NUMERO_ = 1;
                                Empresa.Validar();
                                Logueado = true;
                                FuncionesComunes.BaseDeDatosActiva = Server + "." + Base;
                                FuncionesComunes.EmpresaActiva = Empresa.NOMBRE_ + ", #" + Empresa.CUIT_ + "#";
                                FuncionesComunes.UsuarioActivo = VendedorB2B.NOMBRE_ + ", #" + Usuario.LOGIN_ + "#";
                                MyLogger.logger.Information("El vendedor acaba de loguearse en el sistema. MAIL {@Mail}", VendedorB2B.MAIL_);
                                return "CONECTADO";
                            }
                            else
                            {
                                MyLogger.logger.Warning("MAIL: {@User}, Password Incorrecta {@Pass}, Base: {@Base}", sMail, "***", Server + "." + Base);
                                return "CONTRASEÑA INVALIDA";  // Password erronea
                            }
                        }
                    }
                }
                return "CONTRASEÑA INVALIDA";  
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al validar el cliente en el sistema.");
                return "CONTRASEÑA INVALIDA"; // Falla de SQL o otro error de campo / parámetros
            }
        }

        public DataTable GetImages()
        {
            return Query(Queries.Imagenes.GetImages.Query);
        }

        /// <summary>
        /// A Root user gets ObtenerArbol(true); every other type, including a value left unset,
        /// gets ObtenerArbol(false). The SQL runs through Query.
        /// </summary>
        public DataTable GetArbol()
        {
            BE_Queries.SQLResult sqlResult;

            // Utilizar el query builder
            if ( QueTipoSoy == FuncionesComunes.ETiposDeUsuarios.Root )
            {
                sqlResult = Queries.Permisos.ObtenerArbol( true );
            }
            else
            {
                sqlResult = Queries.Permisos.ObtenerArbol( false );
            }

            return Query(sqlResult.Query);
        }

        /// <summary>
        /// Builds the same query as GetArbol but returns typed Rama rows.
        /// </summary>
        public async Task<IEnumerable<Rama>> GetArbolAsync()
        {
            BE_Queries.SQLResult result;

            // Utilizar el query builder
            if (QueTipoSoy == FuncionesComunes.ETiposDeUsuarios.Root)
            {
                result = Queries.Permisos.ObtenerArbol(true);
            }
            else
            {
                result = Queries.Permisos.ObtenerArbol(false);
            }

            // Runs through Dapper on the driver's connection instead of the driver's Query, so
            // columns map to Rama members by name.
            return await DB.connection.QueryAsync<Rama>(result.Query);
        }
    }
}
