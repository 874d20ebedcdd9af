/*
 * Saves an article and its dependent rows (suppliers, price lists, components, applications,
 * families and attributes) inside one database transaction, and links a saved image to an article.
 * GrabarArticulo does not take the article's own fields as parameters; it writes whatever the
 * Article property holds, so callers fill Article before calling. Every failed step becomes an
 * exception, which the catch turns into a rollback, so either all rows of one save are written or
 * none are. The helper objects exposed as properties are created lazily from Environment, which
 * the constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SylaVel;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using SqlKata.Compilers;
using SqlKata.Execution;

namespace BE_Stock
{
  public partial class BEStock
  {
    /// <summary>
    /// Context handed to every entity helper; it supplies the DB transaction calls, the PH
    /// parameter lookup and GrabarLog.
    /// </summary>
    public Entorno Environment;

    /// <summary>
    /// SqlKata compiler for the Firebird SQL dialect, created once per BEStock instance.
    /// </summary>
    public SqlKata.Compilers.FirebirdCompiler compiler = new FirebirdCompiler();

    /// <summary>
    /// Backing fields for the lazily built properties below; a null field is rebuilt on the next
    /// get, so assigning null through a setter forces a fresh instance.
    /// </summary>
    private ARTICULOS Articu_;
    private LISTAPRECIOS LisPre_;
    private SUBRUBROS_ART SubRubArt_;
    private GRUPO_ART GrupoArt_;
    private SERIALES Serial_;
    private LOGREPARTOS LogRep_;

    public DataTable DetailOrders;      //Detalle de pedido para la devolucion, es un datatable auxiliar

    public DataTable DtVeh { get; set; }
    public DataTable DtPed { get; set; }
    /// <summary>
    /// Shares the GrupoArt_ instance with the GrupoArt property, so setting DtComp replaces
    /// GrupoArt.dt and the reverse. If DtComp's getter runs first, the instance is created without
    /// the empty DataTable that the GrupoArt getter assigns.
    /// </summary>
    public DataTable DtComp { get { if (GrupoArt_ == null) GrupoArt_ = new GRUPO_ART(Environment); return GrupoArt_.dt; } set { if (GrupoArt_ == null) GrupoArt_ = new GRUPO_ART(Environment); GrupoArt_.dt = value; } }
    public int DepositoxDefecto;

    public BEStock(Entorno valEN)
    {
      Environment = valEN;
    }

    public short UnidadKilo
    {
      get
      {
        // Evaluated on every get, not cached: when Setear on ANUME1 succeeds the value comes from
        // NUMER1_ through NNInt16, otherwise 1 is returned.
        if (Environment.PH.Setear(Variables.ANUME1))
          return FuncionesComunes.NNInt16(Environment.PH.NUMER1_);
        else
          return (short)1; // valor por defecto
      }
      }

    public LOGREPARTOS LogRep { get { if (LogRep_ == null) LogRep_ = new LOGREPARTOS(Environment); return LogRep_; } set { LogRep_ = value; } }
    /// <summary>
    /// Unlike its neighbours this property is not lazily created, so it stays null until a caller
    /// assigns it.
    /// </summary>
    public NEGOCIACIONES Negoci { get; set; }
    public SERIALES Serial { get { if (Serial_ == null) Serial_ = new SERIALES(Environment); return Serial_; } set { Serial_ = value; } }
    public ARTICULOS Article { get { if (Articu_ == null) Articu_ = new ARTICULOS(Environment); return Articu_; } set { Articu_ = value; } }
    public LISTAPRECIOS ListaPre { get { if (LisPre_ == null) LisPre_ = new LISTAPRECIOS(Environment); return LisPre_; } set { LisPre_ = value; } }
    public SUBRUBROS_ART SubCategory { get { if (SubRubArt_ == null) SubRubArt_ = new SUBRUBROS_ART(Environment); return SubRubArt_; } set { SubRubArt_ = value; } }
    public GRUPO_ART GrupoArt { get { if (GrupoArt_ == null) GrupoArt_ = new GRUPO_ART(Environment) { dt = new System.Data.DataTable() }; return GrupoArt_; } set { GrupoArt_ = value; } }

    //*************************************
    // METODOS PUBLICOS
    //*************************************
    public string GrabarArticulo(string sOpera, DataTable dtPro, DataTable dtLis, DataTable dtAplicaciones, DataTable dtFamiliasXArt, DataTable dtAtributos)
    {
      LOGS LogAux = null;
      // Short form: no deleted-row lists, no component table, no old code and no Log, so no log
      // entry is written and on a modify only the current code is used as the filter.
      return GrabarArticulo(sOpera, dtPro, dtLis, null, null, null, dtAplicaciones, null, dtFamiliasXArt, null, dtAtributos, null, ref LogAux);
    }
    public string GrabarArticulo(string sOpera, DataTable dtPro, DataTable dtLis,
      List<DataRow> lisPreBorrados, List<DataRow> lisCompBorrados,
      DataTable dtComp, DataTable dtAplicaciones, List<DataRow> listaAplicacionesBorradas,
      DataTable dtFamiliasXArt, List<DataRow> listaFamiliasXArtBorradas,
      DataTable dtAtributosXArticulo,
      string oldCod, ref LOGS Log)
    {
      try
      {
        // Opened first so every Agregar, Modificar and Eliminar below belongs to one transaction
        // that the catch can roll back as a unit.
        Environment.DB.InicioTransaccion();

        ARTICULOS_X_PROVEEDOR aprove = new ARTICULOS_X_PROVEEDOR(Environment);
        PRECIOS_X_LISTAPRE lispre = new PRECIOS_X_LISTAPRE(Environment);
        GRUPO_ART grupoArt = new GRUPO_ART(Environment);
        ARTICULOS_APLICACIONES artApli = new ARTICULOS_APLICACIONES(Environment);
        FAMILIAS_ARTICULOS famArt = new FAMILIAS_ARTICULOS(Environment);
        ATRIBUTOS_ARTICULOS atrArt = new ATRIBUTOS_ARTICULOS(Environment);

        // Message buffer passed by ref to each entity call; its text is appended to the exception
        // when a call returns false.
        string sMsg = FuncionesComunes.cTodos;
        // Any operation code other than add, modify or delete is rejected before anything is
        // written, and the catch rolls back the open transaction.
        if (sOpera != FuncionesComunes.cOPERACIONAGREGAR
          && sOpera != FuncionesComunes.cOPERACIONMODIFICAR
          && sOpera != FuncionesComunes.cOPERACIONELIMINAR)
          throw new Exception("Error en la operacion a realizar");

        if (sOpera == FuncionesComunes.cOPERACIONAGREGAR)
          if (!Article.Agregar(false, ref sMsg))
            throw new Exception("No se pudo agregar/modificar un artículo:" + sMsg);

        if (sOpera == FuncionesComunes.cOPERACIONMODIFICAR)
        {
          // When oldCod is empty the filter uses the article's current code; with
          // a value, the row under the old code is updated, which lets the code itself change.
          string strFiltro = " CODIGO_=";
          strFiltro += FuncionesComunes.NNString(FuncionesComunes.IIf(string.IsNullOrEmpty(oldCod), FuncionesComunes.SQLTexto(Article.CODIGO_), FuncionesComunes.SQLTexto(oldCod)));
          if (!Article.Modificar(strFiltro, ref sMsg))
            throw new Exception("Error al modificar codigo:" + sMsg);

          // Price rows removed in the grid travel in this list instead of dtLis, because
          // AcceptChanges below drops rows marked Deleted from a DataTable's Rows. Each one is
          // deleted by article code, list number and validity date.
          if (lisPreBorrados != null && lisPreBorrados.Count > 0)
          {
            foreach (DataRow dr in lisPreBorrados)
            {
              lispre.CODART_ = Article.CODIGO_;
              lispre.LISTA_ = FuncionesComunes.NNInt16(dr["LISTA_"]);
              lispre.FECVIG_ = FuncionesComunes.NNDate(dr["FECVIG_"]);
              if (!lispre.Eliminar(FuncionesComunes.cTodos, false, ref sMsg))
                throw new Exception("Error en la Eliminación de lista de precios:" + sMsg);
            }
          }

          // Esto alcanza con esto para elminar los componentes borrados del DataTable
          if (!aprove.Eliminar(" ARTICU_= " + FuncionesComunes.SQLTexto(Article.CODIGO_), false, ref sMsg))
          {
            throw new Exception("Error en la Eliminación de la relacion art_prove:" + sMsg);
          }

          // Suppliers and components are not deleted one by one: every row for the article is
          // removed here and then rebuilt from dtPro and dtComp in the save section, so rows
          // missing from those tables disappear.
          if (!grupoArt.Eliminar(" PADRE_= " + FuncionesComunes.SQLTexto(Article.CODIGO_), false, ref sMsg))
          {
            throw new Exception("Error en la Eliminación:" + sMsg);
          }

          // Applications are deleted by article code, model and order; the direct casts throw if a
          // cell is DBNull or of another type, which rolls back the whole save.
          if (listaAplicacionesBorradas != null && listaAplicacionesBorradas.Count > 0)
          {
            foreach (DataRow dr in listaAplicacionesBorradas)
            {
              artApli.CODART_ = Article.CODIGO_;
              artApli.MODELO_ = (Int32)dr["MODELO_"];
              artApli.ORDEN_ = (short)dr["ORDEN_"];
              if (!artApli.Eliminar(FuncionesComunes.cTodos, false, ref sMsg))
                throw new Exception("Error en la Eliminación de aplicaciones"
                  + sMsg);
            }
          }

          // Family links are deleted by type, origin (this article), destination and order, again
          // with direct casts that throw on DBNull.
          if (listaFamiliasXArtBorradas != null && listaFamiliasXArtBorradas.Count > 0)
          {
            foreach (DataRow dr in listaFamiliasXArtBorradas)
            {
              famArt.TIPO_ = (short)dr["TIPO_"];
              famArt.ORIGEN_ = Article.CODIGO_;
              famArt.DESTINO_ = dr["DESTINO_"].ToString();
              famArt.ORDEN_ = (short)dr["ORDEN_"];
              if (!famArt.Eliminar(FuncionesComunes.cTodos, false, ref sMsg))
                throw new Exception("Error en la Eliminación de aplicaciones"
                  + sMsg);
            }
          }

        }


        // Delete removes child rows (suppliers, components, prices, applications, families, attributes)
        // before the article row itself.
        if (sOpera == FuncionesComunes.cOPERACIONELIMINAR)
        {
          if (!aprove.Eliminar(" ARTICU_= " + FuncionesComunes.SQLTexto(Article.CODIGO_), false, ref sMsg))
            throw new Exception("Error en la Eliminación de la relacion art_prove:" + sMsg);
          if (!grupoArt.Eliminar(" PADRE_= " + FuncionesComunes.SQLTexto(Article.CODIGO_), false, ref sMsg))
            throw new Exception("Error en la Eliminación:" + sMsg);

          if (!lispre.Eliminar(" CODART_= " + FuncionesComunes.SQLTexto(Article.CODIGO_), false, ref sMsg))
            throw new Exception("Error en la Eliminación:" + sMsg);

          if (!artApli.Eliminar(" CODART_= " + FuncionesComunes.SQLTexto(Article.CODIGO_), false, ref sMsg))
            throw new Exception("Error en la Eliminación de aplicaciones" + sMsg);

          if (!famArt.Eliminar(" ORIGEN_= " + FuncionesComunes.SQLTexto(Article.CODIGO_), false, ref sMsg))
            throw new Exception("Error en la Eliminación de familia de articulos" + sMsg);

          if (!atrArt.Eliminar(" CODART_= " + FuncionesComunes.SQLTexto(Article.CODIGO_), false, ref sMsg))
            throw new Exception("Error en la Eliminación de aplicaciones" + sMsg);


          // The article row goes last, after all rows that refer to its code.
          if (!Article.Eliminar(FuncionesComunes.cTodos, false, ref sMsg))
            throw new Exception("Error en la Eliminación:" + sMsg);
          // On delete the log entry is written here and again by the common call after the
          // if/else.
          if (Log != null)
            Environment.GrabarLog(Log.CASOUS_, Log.OBSERV_, Log.PKNUME_,Log.PKTEXT_);
          
        }
        else // Inserta
        {

          // Grabando proveedores
          if (dtPro != null)
          {
            // Commits pending row states in memory before the DB writes; if a later step throws,
            // the rows are already accepted even though the transaction is rolled back.
            dtPro.AcceptChanges();

            foreach (DataRow dr in dtPro.Rows)
            {
              aprove.ARTICU_ = Article.CODIGO_;
              aprove.PRECIO_ = FuncionesComunes.NNDecimal(dr["PRECIO_"]);
              aprove.PROCES_ = FuncionesComunes.NNInt16(dr["PROCES_"]);
              // A zero PROCES_ becomes 1; for example a row with PROCES_ 0 and PROVEE_ 12 is saved
              // with PROCES_ 1.
              if (aprove.PROCES_ == 0)
                aprove.PROCES_ = 1;
              aprove.PROVEE_ = FuncionesComunes.NNInt32(dr["PROVEE_"]);
              aprove.STRDES_ = FuncionesComunes.NNString(dr["STRDES_"]);
              // Rows whose supplier number is 0 or negative are skipped silently instead of being
              // saved.
              if (aprove.PROVEE_ > 0)
                if (!aprove.Agregar(false, ref sMsg))
                  throw new Exception("Error en la grabacion de proveedores:" + sMsg);
            }
          }

          // Grabdo los datos del DataTable <dtLis> en Precios_x_ListaPre 
          if (dtLis != null)
          {
            dtLis.AcceptChanges();

            foreach (DataRow dr in dtLis.Rows)
            {
              lispre.CODART_ = Article.CODIGO_;
              lispre.LISTA_ = FuncionesComunes.NNInt16(dr["LISTA_"]);
              lispre.FECVIG_ = FuncionesComunes.NNDate(dr["FECVIG_"]);

              // Validar's result chooses between update and insert for the article, list and date
              // key. The comparison below reads COMISI_, MAXBON_ and PRECIO_ as lispre holds them
              // after Validar, so an unchanged row causes no write and no log entry.
              if (lispre.Validar())
              {
                if (lispre.COMISI_ != FuncionesComunes.NNDecimal(dr["COMISI_"])
                  || lispre.MAXBON_ != FuncionesComunes.NNDecimal(dr["MAXBON_"])
                  || lispre.PRECIO_ != FuncionesComunes.NNDecimal(dr["PRECIO_"]))
                {
                  //Para registrar los mov y reg en el log, pero puede que se haya ingresado algo igual no cambia el valor o
                  // el datatable no halla cargado los datos despues de ingresar un precio o una unidad en la grilla
                  string strLogsAdic = "Articulo: " + lispre.CODART_ + " - Lista: " + lispre.LISTA_.ToString()
                      + " - Vig: " + lispre.FECVIG_.ToShortDateString() + "> ";

                  // The log text records the old price, the price with IVA_ applied as PRECIO_ *
                  // (1 + IVA_ / 100), the commission and the maximum bonus, then the same fields
                  // after the new values are copied in.
                  strLogsAdic += " Antes: <";
                  strLogsAdic += " Prec: " + lispre.PRECIO_.ToString("#,##0.00");
                  strLogsAdic += " - PrecCIVA: " + (lispre.PRECIO_ * (1 + Article.IVA_ / 100)).ToString("#,##0.00") + "> ";
                  strLogsAdic += " Comis: " + lispre.COMISI_.ToString("#,##0.00") + "> ";
                  strLogsAdic += " MaxBon: " + lispre.MAXBON_.ToString("#,##0.00") + "> ";


                  lispre.COMISI_ = FuncionesComunes.NNDecimal(dr["COMISI_"]);
                  lispre.MAXBON_ = FuncionesComunes.NNDecimal(dr["MAXBON_"]);
                  lispre.PRECIO_ = FuncionesComunes.NNDecimal(dr["PRECIO_"]);

                  strLogsAdic += " Con: ";
                  strLogsAdic += " Prec: " + lispre.PRECIO_.ToString("#,##0.00");
                  strLogsAdic += " - PrecCIVA: " + (lispre.PRECIO_ * (1 + Article.IVA_ / 100)).ToString("#,##0.00") + "> ";
                  strLogsAdic += " Comis: " + lispre.COMISI_.ToString("#,##0.00") + "> ";
                  strLogsAdic += " MaxBon: " + lispre.MAXBON_.ToString("#,##0.00") + "> ";

                  // Only rows with a changed value reach this update.
                  if (!lispre.Modificar(FuncionesComunes.cTodos, ref sMsg))
                    throw new Exception("Error en la actualizacion de lista de precios:" + sMsg);

                  // Each changed price gets its own log entry, using Log's user case and keys but
                  // the before/after text as the observation.
                  if (Log != null)
                    Environment.GrabarLog(Log.CASOUS_, strLogsAdic, Log.PKNUME_, Log.PKTEXT_);
                }
              }
              else
              {
                // New price rows take their values from the grid row and are inserted without a
                // log entry.
                lispre.COMISI_ = FuncionesComunes.NNDecimal(dr["COMISI_"]);
                lispre.MAXBON_ = FuncionesComunes.NNDecimal(dr["MAXBON_"]);
                lispre.PRECIO_ = FuncionesComunes.NNDecimal(dr["PRECIO_"]);
                if (!lispre.Agregar(false, ref sMsg))
                  throw new Exception("Error en la grabacion de lista de precios:" + sMsg);
              }
            }
          }

          // Grabando la tabla de productos compuestos
          if (dtComp != null)
          {
            // Components are keyed by parent (this article) and child code; Validar picks update
            // or insert, and in both cases only the quantity comes from the row besides the key.
            dtComp.AcceptChanges();

            foreach (DataRow dr in dtComp.Rows)
            {
              grupoArt.PADRE_ = Article.CODIGO_;
              grupoArt.HIJO_ = FuncionesComunes.NNString(dr["HIJO_"]);

              if (grupoArt.Validar())
              {
                grupoArt.CANTID_ = FuncionesComunes.NNDecimal(dr["CANTID_"]);
                if (!grupoArt.Modificar(FuncionesComunes.cTodos, ref sMsg))
                  throw new Exception("Error en la actualizacion de grupos relacionados:" + sMsg);
              }
              else
              {
                grupoArt.CANTID_ = FuncionesComunes.NNDecimal(dr["CANTID_"]);
                if (!grupoArt.Agregar(false, ref sMsg))
                  throw new Exception("Error en la grabacion de grupo relacionados:" + sMsg);
              }
            }
          }

          // Applications use the article code and model as the key passed to Validar; the order
          // value is applied after Validar so both branches save the grid's order.
          if (dtAplicaciones != null)
          {
            dtAplicaciones.AcceptChanges();

            foreach (DataRow dr in dtAplicaciones.Rows)
            {
              artApli.CODART_ = Article.CODIGO_;
              artApli.MODELO_ = (Int32)dr["MODELO_"];
              short orden = FuncionesComunes.NNInt16(dr["ORDEN_"]);

              if (artApli.Validar())
              {
                artApli.ORDEN_ = orden;
                if (!artApli.Modificar(FuncionesComunes.cTodos, ref sMsg))
                  throw new Exception("Error en la actualizacion de las aplicaciones del articulo:" + sMsg);
              }
              else
              {
                artApli.ORDEN_ = orden;
                if (!artApli.Agregar(false, ref sMsg))
                  throw new Exception("Error en la grabación de aplicaciones del articulo:" + sMsg);
              }
            }

          }

          if (dtFamiliasXArt != null)
          {
            dtFamiliasXArt.AcceptChanges();

            foreach (DataRow dr in dtFamiliasXArt.Rows)
            {
              famArt.TIPO_ = FuncionesComunes.NNInt16(dr["TIPO_"]);
              famArt.ORIGEN_ = Article.CODIGO_;

              short Orden = FuncionesComunes.NNInt16(dr["ORDEN_"]);
              famArt.ORDEN_ = Orden;
              // The family type decides how the row is stored; a type that does not validate
              // aborts the whole save through the exception below.
              FAMILIAS_TIPO fat = new FAMILIAS_TIPO(Environment) { NUMERO_ = famArt.TIPO_ };
              if (fat.Validar())
              {
                // For a description-only type the destination is set to the article itself and the
                // text comes from DESCRI_; otherwise destination and text come from the DESTINO_
                // and DESCRI_FAM columns.
                if (fat.SINDES_) //Si no posee destino, no es una relación, por lo tanto es una descripción
                {
                  famArt.DESTINO_ = famArt.ORIGEN_;
                  famArt.DESCRI_ = FuncionesComunes.NNString(dr["DESCRI_"]);
                }
                else
                {//Si posee destino quiere decir que es una relación con otro articulo o
                  //un atributo el cual contine sus atributos con sus valores por separado
                  famArt.DESTINO_ = dr["DESTINO_"].ToString();
                  famArt.DESCRI_ = FuncionesComunes.NNString(dr["DESCRI_FAM"]);
                }



              }
              else
              {
                throw new Exception("ERROR: del tipo de familia y la relación entre articulos.");
              }
                            
              // Validar on the filled key decides between updating an existing family link and
              // adding a new one.
              if (famArt.Validar())
              {
                if (!famArt.Modificar(FuncionesComunes.cTodos, ref sMsg))
                  throw new Exception("Error en la actualizacion de las Familias del articulo:" + sMsg);
              }
              else
              {
                famArt.ORDEN_ = Orden;
                if (!famArt.Agregar(false, ref sMsg))
                  throw new Exception("Error en la grabación de la familia del articulo:" + sMsg);
              }

            }

          }

          if (dtAtributosXArticulo != null)
          {
            // Attribute cells are read with direct casts, so a DBNull or a value of another type
            // in ATRIBUTO_, VALOR_ or OPCION_ throws and rolls back the save.
            dtAtributosXArticulo.AcceptChanges();

            foreach (DataRow dr in dtAtributosXArticulo.Rows)
            {
              atrArt.CODART_ = Article.CODIGO_;
              atrArt.ATRIBUTO_ = (int)dr["ATRIBUTO_"];
              string valor = (string)dr["VALOR_"];
              int opcion = (int)dr["OPCION_"];


              // Article code plus attribute number is the key for Validar; value and option are
              // applied after it in both branches.
              if (atrArt.Validar())
              {
                atrArt.VALOR_ = valor;
                atrArt.OPCION_ = opcion;
                if (!atrArt.Modificar(FuncionesComunes.cTodos, ref sMsg))
                  throw new Exception("Error en la actualizacion de las aplicaciones del articulo:" + sMsg);
              }
              else
              {
                atrArt.VALOR_ = valor;
                atrArt.OPCION_ = opcion;
                if (!atrArt.Agregar(false, ref sMsg))
                  throw new Exception("Error en la grabación de aplicaciones del articulo:" + sMsg);
              }
            }
          }
        }

        // Written inside the transaction, so a failure writing the log also rolls back the article
        // changes.
        if (Log != null)
          Environment.GrabarLog(Log.CASOUS_, Log.OBSERV_, Log.PKNUME_, Log.PKTEXT_);

       

        // Reached only when every step succeeded; success is reported by returning
        // FuncionesComunes.cERRORES, and failure by returning the exception's message instead.
        Environment.DB.FinTransaccion();
        return FuncionesComunes.cERRORES;
      }
      catch (Exception ex)
      {
        // Undoes every write of this call, including any log entries written inside the
        // transaction.
        Environment.DB.RollbackTransaccion();

        return ex.Message;
      }
    }

    /// <summary>
    /// Te graba en INMAGENES y IMG_ART los datos de la imagen y una relacion de la misma en la tabla
    /// IMG_ART
    /// </summary>
    /// <param name="codArt"></param>
    /// <param name="img"></param>
    public bool GrabarImagenArticulo(string codArt, IMAGENES img, LOGS Log = null)
    {
      // Fresh helper instances are used, so the article check does not disturb the state held by
      // the Article property.
      ARTICULOS Art = new ARTICULOS(Environment);
      IMG_ART Ima_art = new IMG_ART(Environment);

      string sMsg = FuncionesComunes.cTodos;

      try
      {
        Environment.DB.InicioTransaccion();

        // The image is saved only for an existing article code; an unknown code aborts before the
        // image row is written.
        Art.CODIGO_ = codArt;
        if (!Art.Validar())
          throw new Exception("El codigo de articulo no es válido");

        // The optional Log is passed to the image insert; the link row below is written without
        // it.
        if (!img.Agregar(false, ref sMsg, Log))
          throw new Exception(sMsg);

        Ima_art.CODART_ = Art.CODIGO_;
        // Read after img.Agregar, so the link uses the number the image holds once it has been
        // saved.
        Ima_art.IMAGEN_ = img.NUMERO_;

        if (!Ima_art.Agregar(false, ref sMsg))
          throw new Exception(sMsg);

        Environment.DB.FinTransaccion();

        // The method returns true on success and signals every failure by throwing, never by
        // returning false.
        bool func = true;
        return func;
      }
      catch (Exception ex)
      {
        Environment.DB.RollbackTransaccion();
        // The transaction is rolled back before the exception reaches the caller.
        throw ex;
      }
    }
  }

}
