-- FAE_*: las tablas de la gestión de pedidos de faena que mapean FaePedidosContext y FaeTipDesposteContext (014,
-- Services/Faenas) y que no están en el modelo de SabioDbContext: el catálogo de formas (FAE_FORPED, sincronizado
-- desde los tipos de desposte FAE_TIPDESPOSTE), sus complementos (FAE_FORCOMP), las calidades (FAE_CALMED), la
-- configuración de cada boca (FAE_BOCACFG con sus días, formas, calidades, cronograma, bloqueos y múltiplos
-- obligatorios), la matriz de formas por día (FAE_DISPGLO), los pedidos semanales (FAE_PEDCAB con sus líneas
-- FAE_PEDLIN), el cupo de medias de cada boca por semana (FAE_SEMMED), los plazos (FAE_PLAZO), los días de faena
-- de la semana (FAE_SEMFAE), el día de faena de cada forma pedida (FAE_ORIFAE), y el tipo de desposte de cada
-- desposte (FAE_DESPOSTE.TIPDES). Las columnas son las que mapea cada contexto; la clave es NUMERO, que el
-- servicio numera (MAX + 1). Las restricciones son las que nombra FaenasServiceBase.MensajesRestriccion.
CREATE TABLE IF NOT EXISTS fae_tipdesposte (
    numero integer PRIMARY KEY, nombre varchar(60) NOT NULL, merma numeric(15,4) NOT NULL DEFAULT 0,
    usaped char(1) NOT NULL DEFAULT 'S', famili char(1) NOT NULL DEFAULT 'D', usamult char(1) NOT NULL DEFAULT 'N',
    multval integer NOT NULL DEFAULT 0, multmin integer NOT NULL DEFAULT 0, partmed integer NOT NULL DEFAULT 100);
ALTER TABLE fae_desposte ADD COLUMN IF NOT EXISTS tipdes integer;
CREATE TABLE IF NOT EXISTS fae_calmed (numero integer PRIMARY KEY, nombre varchar(60) NOT NULL, activo char(1) NOT NULL DEFAULT 'S');
CREATE TABLE IF NOT EXISTS fae_forped (
    numero integer PRIMARY KEY, nombre varchar(60) NOT NULL, famili char(1) NOT NULL DEFAULT 'D',
    exmult char(1) NOT NULL DEFAULT 'N', usamult char(1) NOT NULL DEFAULT 'N', multval integer NOT NULL DEFAULT 0,
    multmin integer NOT NULL DEFAULT 0, tipdes integer CONSTRAINT fk_fae_forped_tipdes REFERENCES fae_tipdesposte (numero),
    orden smallint NOT NULL DEFAULT 0, activo char(1) NOT NULL DEFAULT 'S');
CREATE TABLE IF NOT EXISTS fae_forcomp (numero integer PRIMARY KEY, forori integer NOT NULL, grupo varchar(20) NOT NULL, foralt integer NOT NULL);
CREATE TABLE IF NOT EXISTS fae_bocacfg (
    numero integer PRIMARY KEY, cuenta integer NOT NULL CONSTRAINT uq_fae_bocacfg_cuenta UNIQUE,
    diaini smallint NOT NULL DEFAULT 1, usuenc smallint, activo char(1) NOT NULL DEFAULT 'S', caldef integer NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS fae_bocadia (numero integer PRIMARY KEY, cuenta integer NOT NULL, diasem smallint NOT NULL);
CREATE TABLE IF NOT EXISTS fae_bocafor (numero integer PRIMARY KEY, cuenta integer NOT NULL, forped integer NOT NULL);
CREATE TABLE IF NOT EXISTS fae_bocacal (numero integer PRIMARY KEY, cuenta integer NOT NULL, calmed integer NOT NULL);
CREATE TABLE IF NOT EXISTS fae_dispglo (
    numero integer PRIMARY KEY, diasem smallint NOT NULL, forped integer NOT NULL,
    CONSTRAINT uq_fae_dispglo UNIQUE (diasem, forped));
CREATE TABLE IF NOT EXISTS fae_bocacro (
    numero integer PRIMARY KEY, cuenta integer NOT NULL, diasem smallint NOT NULL, forped integer NOT NULL, diafae smallint);
CREATE TABLE IF NOT EXISTS fae_bocablq (numero integer PRIMARY KEY, cuenta integer NOT NULL, diasem smallint NOT NULL, forped integer);
CREATE TABLE IF NOT EXISTS fae_mulobl (numero integer PRIMARY KEY, cuenta integer NOT NULL, forped integer NOT NULL);
CREATE TABLE IF NOT EXISTS fae_pedcab (
    numero integer PRIMARY KEY, semana date NOT NULL, cuenta integer NOT NULL, usucar smallint,
    feccar timestamp NOT NULL, usumod smallint, fecmod timestamp, CONSTRAINT uq_fae_pedcab UNIQUE (semana, cuenta));
CREATE TABLE IF NOT EXISTS fae_pedlin (
    numero integer PRIMARY KEY, pedcab integer NOT NULL, diasem smallint NOT NULL, forped integer NOT NULL,
    calmed integer NOT NULL, cantid integer NOT NULL);
CREATE TABLE IF NOT EXISTS fae_semmed (
    numero integer PRIMARY KEY, semana integer NOT NULL, cuenta integer NOT NULL,
    medped integer NOT NULL DEFAULT 0 CONSTRAINT ck_fae_semmed_med CHECK (medped >= 0), calmed integer NOT NULL,
    CONSTRAINT unq_fae_semmed UNIQUE (semana, cuenta));
CREATE TABLE IF NOT EXISTS fae_plazo (
    numero integer PRIMARY KEY, famili char(1) NOT NULL, etapa varchar(20) NOT NULL, diasof smallint NOT NULL DEFAULT 0,
    descri varchar(100) NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS fae_semfae (numero integer PRIMARY KEY, semana integer NOT NULL, diasem smallint NOT NULL);
CREATE TABLE IF NOT EXISTS fae_orifae (
    numero integer PRIMARY KEY, semana integer NOT NULL, cuenta integer NOT NULL, diasem smallint NOT NULL,
    forped integer NOT NULL, diafae smallint);
