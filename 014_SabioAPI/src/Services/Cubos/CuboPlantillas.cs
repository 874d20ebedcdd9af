/*
 * Holds a fixed catalogue of eleven ready-made cube definitions, each pairing a SQL query over the
 * accounting database with display settings per column (label, format, aggregation, role), filed
 * under the groups Ventas, Compras, Finanzas, Clientes and Contabilidad. The catalogue is built
 * once as a static read-only list and is shared by every caller. Copia finds one entry by key and
 * returns a serialized round-trip copy of it, so a caller can edit the copy while the shared
 * entries stay as declared. Every query text refers to both ?F1 and ?F2.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Cubos
{
    /// <summary>
    /// Armados listos para usar de un cubo: el SQL y la configuración de columnas ya hechos,
    /// para que se lance sin tener que armarlo a mano.
    ///
    /// El período usa los marcadores ?F1 (desde) y ?F2 (hasta).
    /// </summary>
    internal static class CuboPlantillas
    {
        /// <summary>
        /// Built once, when the class is first used, as an array exposed through IReadOnlyList.
        /// That stops callers from adding or replacing entries, but the DTO objects inside can
        /// still be changed, which is why Copia hands out copies. Each Clave should stay unique,
        /// because Copia takes the first case-insensitive match and any later entry with the same
        /// key could never be reached. In ingresos-egresos, the shared sign factor works like this:
        /// a cash sale (tipo 1, forpag 1, signo '+') gives 1, and a tipo 5 row gives -1 and is
        /// labelled '4.Egresos'. The rows where fecha&lt;?F1 are summed into the '1.Saldo' and
        /// '2.Saldo' prior-balance lines.
        /// </summary>
        public static IReadOnlyList<CuboPlantillaDTO> Todas { get; } = new[]
        {
            new CuboPlantillaDTO
            {
                // In the ventas query, RENTA is the margin over cost. With neto 120 and totcos 100
                // it is ((120/100)-1)*100 = 20, and the iif returns 0 when either value is zero,
                // so the division never runs on zero cost. IVA is total minus neto rather than a
                // stored column. PRESUP maps presup=1 to '2-PRESUP' and everything else to
                // '1-REAL', so a plain text sort puts real rows first. Because RENTA is a
                // percentage per line, its column is set to Promedio while NETO is summed. The
                // tickets entry uses the same sign trick: signo '-' gives -1, so each credit note
                // cancels one ticket when TICKETS is summed.
                Clave = "ventas", Nombre = "Ventas", Grupo = "Ventas",
                Descripcion = "Todo lo facturado, renglón por renglón: importes, costo y rentabilidad por "
                            + "cliente, vendedor, artículo, rubro, marca, zona y forma de pago. Incluye "
                            + "presupuestos marcados aparte.",
                Periodo = CuboPeriodoSugerido.MesEnCurso,
                Sql = @"select neto as NETO, total as TOTAL, total-neto as IVA, totcos as COSTO, cantid as CANT,
       iif(totcos=0 or neto=0, 0, ((neto/totcos)-1)*100) as RENTA,
       nomcta as CLIENTE, fecha as FECHA, nomven as ATENDIO, nomvpe as VENDEDOR, nomcat as CATEGORIA,
       codart as ART, desart as DES_ART, nomloc as LOCALIDAD, nomrub as RUBRO, nomsub as SUBRUBRO,
       nommar as MARCA, nomzon as ZONA, nompro as PROVINCIA, nomfor as FORPAG, codcom as COMPRO,
       nomsuc as SUCURSAL, iif(presup=1,'2-PRESUP','1-REAL') as PRESUP
from v_estadismov_1
where fecha>=?F1 and fecha<=?F2
  and tabla='MOVCONTABLES'
  and tipcom=1",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "NETO",  Nombre = "Neto",       Formato = CuboFormatoColumna.Numero,     Agregado = PivotAgregado.Suma,     Descripcion = "Importe sin IVA" },
                    new() { Columna = "TOTAL", Nombre = "Total",      Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "IVA",   Nombre = "IVA",        Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "COSTO", Nombre = "Costo",      Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "CANT",  Nombre = "Cantidad" },
                    new() { Columna = "RENTA", Nombre = "Rentabilidad", Formato = CuboFormatoColumna.Porcentaje, Agregado = PivotAgregado.Promedio,
                            Descripcion = "Ganancia sobre el costo, en %. Se promedia: sumarla no tiene sentido." },
                    new() { Columna = "CLIENTE",   Nombre = "Cliente" },
                    new() { Columna = "FECHA",     Nombre = "Fecha" },
                    new() { Columna = "ATENDIO",   Nombre = "Atendió" },
                    new() { Columna = "VENDEDOR",  Nombre = "Vendedor" },
                    new() { Columna = "CATEGORIA", Nombre = "Categoría" },
                    new() { Columna = "ART",       Nombre = "Código de artículo", Rol = CuboRolColumna.Referencia },
                    new() { Columna = "DES_ART",   Nombre = "Artículo" },
                    new() { Columna = "RUBRO",     Nombre = "Rubro" },
                    new() { Columna = "SUBRUBRO",  Nombre = "Subrubro" },
                    new() { Columna = "MARCA",     Nombre = "Marca" },
                    new() { Columna = "LOCALIDAD", Nombre = "Localidad" },
                    new() { Columna = "ZONA",      Nombre = "Zona" },
                    new() { Columna = "PROVINCIA", Nombre = "Provincia" },
                    new() { Columna = "FORPAG",    Nombre = "Forma de pago" },
                    new() { Columna = "COMPRO",    Nombre = "Comprobante" },
                    new() { Columna = "SUCURSAL",  Nombre = "Sucursal" },
                    new() { Columna = "PRESUP",    Nombre = "Real o presupuesto",
                            Descripcion = "1-REAL = facturado; 2-PRESUP = presupuestos. Filtralo si querés sólo lo real." }
                }
            },
            new CuboPlantillaDTO
            {
                Clave = "ventas-rubro-marca", Nombre = "Ventas por rubro y marca", Grupo = "Ventas",
                Descripcion = "Versión liviana de ventas: neto y total por rubro, marca, cliente, zona y localidad. "
                            + "Carga más rápido en bases grandes.",
                Periodo = CuboPeriodoSugerido.MesEnCurso,
                Sql = @"select  NOMRUB as Rubro,  NETO as Neto,  TOTAL as Total,  NOMMAR as Marca,  NOMZON as Zona,  NOMCTA as Cliente,  NOMLOC as Localidad,  CODART as Articulo,  NOMSUB as Subrubro,  FECHA as Fecha  from v_estadismov_1  where fecha>=?F1 and fecha<=?F2
           and tabla='MOVCONTABLES'
           and tipcom=1",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "RUBRO",     Nombre = "Rubro" },
                    new() { Columna = "NETO",      Nombre = "Neto",  Formato = CuboFormatoColumna.Numero, Agregado = PivotAgregado.Suma, Descripcion = "Importe sin IVA" },
                    new() { Columna = "TOTAL",     Nombre = "Total", Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "MARCA",     Nombre = "Marca" },
                    new() { Columna = "ZONA",      Nombre = "Zona" },
                    new() { Columna = "CLIENTE",   Nombre = "Cliente" },
                    new() { Columna = "LOCALIDAD", Nombre = "Localidad" },
                    new() { Columna = "ARTICULO",  Nombre = "Código de artículo", Rol = CuboRolColumna.Referencia },
                    new() { Columna = "SUBRUBRO",  Nombre = "Subrubro" },
                    new() { Columna = "FECHA",     Nombre = "Fecha" }
                }
            },
            new CuboPlantillaDTO
            {
                Clave = "tickets", Nombre = "Ventas por comprobante (tickets)", Grupo = "Ventas",
                Descripcion = "Un renglón por comprobante de venta: cantidad de tickets, neto, IVA y total por día, sucursal, vendedor y cliente. Sirve para ver el ticket promedio y los días de más movimiento.",
                Periodo = CuboPeriodoSugerido.MesEnCurso,
                Sql = @"select
mc.fecha,mc.nrocom,mc.compro,mc.titula as cliente,v.nombre as vendedor,
       l.nombre as localidad, z.nombre as zona, suc.nombre as sucursal,
       (iif(c.signo='-',-1,1)*(mc.iva1+mc.iva2)) as iva, (iif(c.signo='-',-1,1)*(mc.neto1+ mc.neto2+mc.nograb)) as neto, (iif(c.signo='-',-1,1)* mc.total) as total, cast(iif(c.signo='-',-1,1) as FLOAT ) as tickets
from movcontables mc
    inner join asientos a on mc.asient=a.numero
    inner join depositos dep on a.asidep=dep.numero
    inner join sucursales suc on dep.numsuc=suc.numero
    inner join comprobantes c on mc.compro = c.codigo
    left outer join movventas mv on mc.asient=mv.asient
    left outer join vendedores v on mv.vended=v.numero
    left outer join cuentas i on mc.numtit=i.numint
    left outer join localidades l on i.locali=l.numero
    left outer join zonas z on i.zona=z.numero

where mc.fecanu is null and
      c.tipo=1 and mc.fecha >= ?F1 and mc.fecha <= ?F2",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "FECHA",       Nombre = "Fecha" },
                    new() { Columna = "NROCOM",      Nombre = "Número de comprobante", Rol = CuboRolColumna.Referencia },
                    new() { Columna = "COMPRO",      Nombre = "Comprobante" },
                    new() { Columna = "CLIENTE",     Nombre = "Cliente" },
                    new() { Columna = "VENDEDOR",    Nombre = "Vendedor" },
                    new() { Columna = "LOCALIDAD",   Nombre = "Localidad" },
                    new() { Columna = "ZONA",        Nombre = "Zona" },
                    new() { Columna = "SUCURSAL",    Nombre = "Sucursal" },
                    new() { Columna = "IVA",         Nombre = "IVA",   Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "NETO",        Nombre = "Neto",  Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "TOTAL",       Nombre = "Total", Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "TICKETS",     Nombre = "Tickets", Formato = CuboFormatoColumna.Entero, Agregado = PivotAgregado.Suma,
                            Descripcion = "Vale 1 por comprobante (las notas de crédito restan): sumado da la cantidad de tickets." }
                }
            },
            new CuboPlantillaDTO
            {
                Clave = "compras", Nombre = "Compras", Grupo = "Compras",
                Descripcion = "Todo lo comprado, renglón por renglón: importes y cantidades por proveedor, "
                            + "artículo, rubro, marca y zona. Incluye presupuestos marcados aparte.",
                Periodo = CuboPeriodoSugerido.MesEnCurso,
                Sql = @"select neto as NETO, total as TOTAL, total-neto as IVA, totcos as COSTO, cantid as CANT,
       nomcta as PROVEEDOR, fecha as FECHA, codart as ART, desart as DES_ART, nomloc as LOCALIDAD,
       nomrub as RUBRO, nomsub as SUBRUBRO, nommar as MARCA, nomzon as ZONA, nompro as PROVINCIA,
       nomfor as FORPAG, codcom as COMPRO, nomsuc as SUCURSAL, iif(presup=1,'2-PRESUP','1-REAL') as PRESUP
from v_estadismov_1
where fecha>=?F1 and fecha<=?F2
  and tabla='MOVCONTABLES'
  and tipcom=2",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "NETO",      Nombre = "Neto",       Formato = CuboFormatoColumna.Numero,  Agregado = PivotAgregado.Suma, Descripcion = "Importe sin IVA" },
                    new() { Columna = "TOTAL",     Nombre = "Total",      Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "IVA",       Nombre = "IVA",        Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "COSTO",     Nombre = "Costo",      Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "CANT",      Nombre = "Cantidad" },
                    new() { Columna = "PROVEEDOR", Nombre = "Proveedor" },
                    new() { Columna = "FECHA",     Nombre = "Fecha" },
                    new() { Columna = "ART",       Nombre = "Código de artículo", Rol = CuboRolColumna.Referencia },
                    new() { Columna = "DES_ART",   Nombre = "Artículo" },
                    new() { Columna = "RUBRO",     Nombre = "Rubro" },
                    new() { Columna = "SUBRUBRO",  Nombre = "Subrubro" },
                    new() { Columna = "MARCA",     Nombre = "Marca" },
                    new() { Columna = "LOCALIDAD", Nombre = "Localidad" },
                    new() { Columna = "ZONA",      Nombre = "Zona" },
                    new() { Columna = "PROVINCIA", Nombre = "Provincia" },
                    new() { Columna = "FORPAG",    Nombre = "Forma de pago" },
                    new() { Columna = "COMPRO",    Nombre = "Comprobante" },
                    new() { Columna = "SUCURSAL",  Nombre = "Sucursal" },
                    new() { Columna = "PRESUP",    Nombre = "Real o presupuesto",
                            Descripcion = "1-REAL = comprado; 2-PRESUP = presupuestos." }
                }
            },
            new CuboPlantillaDTO
            {
                Clave = "cash-flow", Nombre = "Cash flow", Grupo = "Finanzas",
                Descripcion = "Entradas y salidas de dinero previstas y reales por concepto y grupo, con lo presupuestado.",
                Requiere = "El procedimiento P_CASH_FLOW al día (en bases viejas puede faltar).",
                Periodo = CuboPeriodoSugerido.Todo,
                Sql = "select p.tipo,p.fecha,p.grupo,p.concepto,p.presupuesto,p.monto from p_cash_flow(?F1,?F2) p",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "TIPO",        Nombre = "Tipo" },
                    new() { Columna = "FECHA",       Nombre = "Fecha" },
                    new() { Columna = "GRUPO",       Nombre = "Grupo" },
                    new() { Columna = "CONCEPTO",    Nombre = "Concepto" },
                    new() { Columna = "PRESUPUESTO", Nombre = "Presupuesto" },
                    new() { Columna = "MONTO",       Nombre = "Monto",       Formato = CuboFormatoColumna.Numero, Agregado = PivotAgregado.Suma }
                }
            },
            new CuboPlantillaDTO
            {
                Clave = "bancos", Nombre = "Movimientos de bancos", Grupo = "Finanzas",
                Descripcion = "Débitos y créditos de las cuentas bancarias por cuenta, tipo de movimiento y concepto (por fecha de vencimiento).",
                Periodo = CuboPeriodoSugerido.AñoEnCurso,
                Sql = @"select cu.ctaban as cuenta, mb.fecven as fecha, cast(c.signo||'1' as float)*mb.monto as monto, c.nombre as movimiento,mb.observ as concepto
from movbancos mb
inner join codbancos c on c.numero=mb.tipmov
inner join cuebancos cu on cu.numero=mb.numero
where mb.fecven>=?F1 and mb.fecven<=?F2",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "CUENTA",      Nombre = "Cuenta bancaria" },
                    new() { Columna = "FECHA",       Nombre = "Fecha" },
                    new() { Columna = "MONTO",       Nombre = "Monto",            Formato = CuboFormatoColumna.Numero, Agregado = PivotAgregado.Suma,
                            Descripcion = "Positivo = entra; negativo = sale." },
                    new() { Columna = "MOVIMIENTO",  Nombre = "Tipo de movimiento" },
                    new() { Columna = "CONCEPTO",    Nombre = "Concepto" }
                }
            },
            new CuboPlantillaDTO
            {
                Clave = "ingresos-egresos", Nombre = "Ingresos y egresos", Grupo = "Finanzas",
                Descripcion = "Lo que entró y salió en el período (cobros, pagos, ventas y compras de contado, depósitos) con el saldo anterior, abierto por medio: efectivo, tarjetas, transferencias, cheques y retenciones.",
                Periodo = CuboPeriodoSugerido.MesEnCurso,
                Sql = @"select
iif(c.tipo=4 or (c.tipo=1 and m.forpag=1),'3.Ingresos','4.Egresos') as tipo,
m.total*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1) as monto,
m.fecha as fecha,
m.compro as comprobante,
m.nrocom as nrocomprob,
cu.nombre as nombre,
s.nombre as sucursal,
m.efecti*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1) as efectivo,
m.tarcre*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1) as t_credito,
m.tardeb*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1) as t_debito,
m.tranfe*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1) as transf,
m.totret*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1) as retenciones,
m.descue*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1) as descuentos,
(select coalesce(sum(cp.monto),0) from chequespro cp inner join movchequespro mcp on mcp.cheque=cp.cheque and mcp.numero=cp.numero where mcp.asient=m.asient)*iif(c.tipo=4,1,-1) as cheque_p,
(select coalesce(sum(c3.monto),0) from cheques3 c3 inner join movcheques3 mc3 on mc3.numint=c3.numint where mc3.asient=m.asient)*iif(c.tipo=4,1,-1) as cheque_3
from movcontables m
inner join comprobantes c on c.codigo=m.compro
inner join cuentas cu on cu.numint=m.ctacte
inner join asientos a on a.numero=m.asient
inner join depositos d on d.numero=a.asidep
inner join sucursales s on s.numero=d.numsuc
where m.fecha>=?F1 and m.fecha<=?F2 and m.fecanu is null and
((c.tipo=4) or (c.tipo=5) or (c.tipo=1 and m.forpag=1) or (c.tipo=2 and m.forpag=1))
union all
select '4.Egresos' as tipo,
-mb.monto,mb.fecha as fecha,'DEP' as comprobante,0 as nrocomprob,'DEPOSITO EFECTIVO EN BANCO' as nombre, 'PRINCIPAL' as sucursal,
-mb.monto as efectivo,0 as t_credito,0 as t_debito, 0 as transf,0 as retenciones, 0 as descuentos,0 as cheques_p,0 as cheques_3
from movbancos mb where mb.fecha>=?F1 and mb.fecha<=?F2 and mb.tipmov=4


union all

select
iif(c.tipo=4 or (c.tipo=1 and m.forpag=1),'1.Saldo Ingresos','2.Saldo Egresos') as tipo,
sum(m.total*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1)) as monto,
max(m.fecha) as fecha,
'---' as comprobante,
'000000000000-' as nrocomprob,
'Saldo anterior' as nombre,
s.nombre as sucursal,
sum(m.efecti*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1)) as efectivo,
sum(m.tarcre*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1)) as t_credito,
sum(m.tardeb*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1)) as t_debito,
sum(m.tranfe*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1)) as transf,
sum(m.totret*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1)) as retenciones,
sum(m.descue*iif(c.tipo=4 or (c.tipo=1 and m.forpag=1 and c.signo='+') or (c.tipo=2 and m.forpag=1 and c.signo='-'),1,-1)) as descuentos,
sum((select coalesce(sum(cp.monto),0) from chequespro cp inner join movchequespro mcp on mcp.cheque=cp.cheque and mcp.numero=cp.numero where mcp.asient=m.asient)*iif(c.tipo=4,1,-1)) as cheque_p,
sum((select coalesce(sum(c3.monto),0) from cheques3 c3 inner join movcheques3 mc3 on mc3.numint=c3.numint where mc3.asient=m.asient)*iif(c.tipo=4,1,-1)) as cheque_3
from movcontables m
inner join comprobantes c on c.codigo=m.compro
inner join cuentas cu on cu.numint=m.ctacte
inner join asientos a on a.numero=m.asient
inner join depositos d on d.numero=a.asidep
inner join sucursales s on s.numero=d.numsuc
where m.fecha<?F1 and m.fecanu is null and
((c.tipo=4) or (c.tipo=5) or (c.tipo=1 and m.forpag=1) or (c.tipo=2 and m.forpag=1))
group by 1,4,5,6,7

union all

select '2.Saldo Egresos' as tipo,
sum(-mb.monto),
max(mb.fecha) as fecha,
'DEP' as comprobante,
0 as nrocomprob,
'DEPOSITO EFECTIVO EN BANCO' as nombre, 'PRINCIPAL' as sucursal,
sum(-mb.monto) as efectivo,
0 as t_credito,0 as t_debito, 0 as transf,0 as retenciones, 0 as descuentos,0 as cheques_p,0 as cheques_3
from movbancos mb where mb.fecha<?F1 and mb.tipmov=4
group by 1,4,5,6,7,9,10,11,12,13,14,15",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "TIPO",         Nombre = "Tipo" },
                    new() { Columna = "MONTO",        Nombre = "Monto",            Formato = CuboFormatoColumna.Numero, Agregado = PivotAgregado.Suma },
                    new() { Columna = "FECHA",        Nombre = "Fecha" },
                    new() { Columna = "COMPROBANTE",  Nombre = "Comprobante" },
                    new() { Columna = "NROCOMPROB",   Nombre = "Número", Rol = CuboRolColumna.Referencia },
                    new() { Columna = "NOMBRE",       Nombre = "Cuenta" },
                    new() { Columna = "SUCURSAL",     Nombre = "Sucursal" },
                    new() { Columna = "EFECTIVO",     Nombre = "Efectivo",               Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "T_CREDITO",    Nombre = "Tarjeta de crédito",     Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "T_DEBITO",     Nombre = "Tarjeta de débito",      Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "TRANSF",       Nombre = "Transferencias",         Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "RETENCIONES",  Nombre = "Retenciones",            Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "DESCUENTOS",   Nombre = "Descuentos",             Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "CHEQUE_P",     Nombre = "Cheques propios",        Formato = CuboFormatoColumna.Numero },
                    new() { Columna = "CHEQUE_3",     Nombre = "Cheques de terceros",    Formato = CuboFormatoColumna.Numero }
                }
            },
            new CuboPlantillaDTO
            {
                Clave = "ultima-compra", Nombre = "Última compra de cada cliente", Grupo = "Clientes",
                Descripcion = "Todos los clientes con su última compra dentro del período y cuánto fue. Los que no compraron quedan como «Sin Movimientos»: sirve para detectar clientes que dejaron de comprar.",
                Periodo = CuboPeriodoSugerido.Todo,
                Sql = @"select trim(c.nombre)||' - '||coalesce(trim(c.telefo),'')||' - '||coalesce(trim(c.repres),'') as Cliente,
iif(mv.asient>0,'Con Movimientos','Sin Movimientos') as Ultima_Compra,
mv.total as Monto_Ult_Com, mv.fecha as Fecha from cuentas c
inner join identificadores i on c.identi=i.numero
left join movcontables mv on mv.asient=(coalesce((select first 1 m.asient from movcontables m inner join comprobantes cv on m.compro=cv.codigo where m.fecanu is null and cv.tipo=1 and m.ctacte=c.numint and m.fecha>=?F1 and m.fecha<=?F2 order by m.fecha desc),0)) where c.tipo=1",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "CLIENTE",          Nombre = "Cliente" },
                    new() { Columna = "ULTIMA_COMPRA",    Nombre = "Situación" },
                    new() { Columna = "MONTO_ULT_COM",    Nombre = "Monto de la última compra", Formato = CuboFormatoColumna.Numero, Agregado = PivotAgregado.Suma },
                    new() { Columna = "FECHA",            Nombre = "Fecha de la última compra" }
                }
            },
            new CuboPlantillaDTO
            {
                Clave = "resultado", Nombre = "Resultado", Grupo = "Contabilidad",
                Descripcion = "Cuentas de resultado (ingresos y egresos) por cuenta, concepto y centro de costo, según los asientos.",
                Periodo = CuboPeriodoSugerido.AñoAnterior,
                Sql = @"select iif(substr(pc.cuenta,1,3)='401','1-INGRESOS','2-EGRESOS') as tipo,a.fecha,pc.descri as cuenta,a.concep as concepto,da.monto*iif(da.tipo='H',1,-1) as monto,cc.nombre from detasientos da
inner join asientos a on a.numero=da.numero
inner join plancuentas pc on pc.cuenta=da.cuenta
inner join centros_costo cc  on cc.numero=da.cencos
left join movcontables mc on mc.asient=a.numero
where pc.cuenta starting with '40' and mc.fecanu is null and a.fecha>=?F1 and a.fecha<=?F2",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "TIPO",     Nombre = "Ingreso o egreso" },
                    new() { Columna = "FECHA",    Nombre = "Fecha" },
                    new() { Columna = "CUENTA",   Nombre = "Cuenta" },
                    new() { Columna = "CONCEPTO", Nombre = "Concepto" },
                    new() { Columna = "MONTO",    Nombre = "Monto",         Formato = CuboFormatoColumna.Numero, Agregado = PivotAgregado.Suma },
                    new() { Columna = "NOMBRE",   Nombre = "Centro de costo" }
                }
            },
            new CuboPlantillaDTO
            {
                Clave = "contable", Nombre = "Análisis contable", Grupo = "Contabilidad",
                Descripcion = "Todos los movimientos de los asientos agrupados por el plan de cuentas (activo, pasivo, patrimonio y resultados, con sus niveles). Sin presupuestos ni comprobantes anulados.",
                Periodo = CuboPeriodoSugerido.AñoAnterior,
                Sql = @"select iif(substr(da.cuenta,1,1)='1','1. ACTIVO',
       iif(substr(da.cuenta,1,1)='2','2. PASIVO',
       iif(substr(da.cuenta,1,1)='3','3. PATRIMONIO','4. RESULTADOS'))) as tipo,

       (select x.descri from plancuentas x where x.cuenta=substr(da.cuenta,1,3)||'000000000' ) as subtipo1,
       (select x.descri from plancuentas x where x.cuenta=substr(da.cuenta,1,5)||'0000000' ) as subtipo2,
       (select x.descri from plancuentas x where x.cuenta=substr(da.cuenta,1,8)||'0000' ) as subtipo3,

       asi.fecha as fecha,da.monto*iif(da.tipo='D',1,-1) as monto,
       pl.cuenta||' - '||pl.descri as cuenta
from detasientos da
  inner join asientos asi on asi.numero=da.numero
  inner join plancuentas as pl on pl.cuenta=da.cuenta
  left join movcontables mov on mov.asient=da.numero
where asi.fecha>=?F1 and asi.fecha<=?F2
and coalesce(asi.presup,0)=0
and mov.fecanu is null",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "TIPO",     Nombre = "Tipo de cuenta" },
                    new() { Columna = "SUBTIPO1", Nombre = "Grupo" },
                    new() { Columna = "SUBTIPO2", Nombre = "Subgrupo" },
                    new() { Columna = "SUBTIPO3", Nombre = "Rubro contable" },
                    new() { Columna = "FECHA",    Nombre = "Fecha" },
                    new() { Columna = "MONTO",    Nombre = "Monto",         Formato = CuboFormatoColumna.Numero, Agregado = PivotAgregado.Suma,
                            Descripcion = "Debe en positivo, haber en negativo." },
                    new() { Columna = "CUENTA",   Nombre = "Cuenta" }
                }
            },
            new CuboPlantillaDTO
            {
                Clave = "gastos-ccosto", Nombre = "Gastos por centro de costo", Grupo = "Contabilidad",
                Descripcion = "Evolución de los gastos por cuenta y centro de costo, con el comprobante y el proveedor de cada uno. Incluye presupuestos marcados aparte.",
                Periodo = CuboPeriodoSugerido.AñoAnterior,
                Sql = @"select pl.descri as cuenta,cast(da.cencos as char(2))||' - '||cos.nombre as ccosto,
asi.fecha as fecha,da.monto*iif(da.tipo='D',1,-1) as monto,
mov.compro as comprobante,
mov.nrocom as nro_comprob,
cue.nombre as proveedor,
dm.descri as descri_compro,
iif(coalesce(asi.presup,0)=0,'1.REAL','2.PRES') as tipo
from detasientos da
inner join asientos asi on asi.numero=da.numero
inner join plancuentas as pl on pl.cuenta=da.cuenta
inner join centros_costo cos on da.cencos=cos.numero
left join movcontables mov on mov.asient=da.numero
left join detmovcontables dm on mov.asient=dm.asient and da.reglon=dm.reglon
left join cuentas cue on cue.numint=mov.ctacte
left join comprobantes com on mov.compro=com.codigo
where substr(da.cuenta,1,3)>='402' and mov.fecanu is null
and (asi.fecha>=?F1 and asi.fecha<=?F2)",
                Columnas = new List<CuboColumnaConfigDTO>
                {
                    new() { Columna = "CUENTA",          Nombre = "Cuenta" },
                    new() { Columna = "CCOSTO",          Nombre = "Centro de costo" },
                    new() { Columna = "FECHA",           Nombre = "Fecha" },
                    new() { Columna = "MONTO",           Nombre = "Monto",        Formato = CuboFormatoColumna.Numero, Agregado = PivotAgregado.Suma },
                    new() { Columna = "COMPROBANTE",     Nombre = "Comprobante" },
                    new() { Columna = "NRO_COMPROB",     Nombre = "Número",       Rol = CuboRolColumna.Referencia },
                    new() { Columna = "PROVEEDOR",       Nombre = "Proveedor" },
                    new() { Columna = "DESCRI_COMPRO",   Nombre = "Detalle" },
                    new() { Columna = "TIPO",            Nombre = "Real o presupuesto" }
                }
            },
        };

        /// <summary>
        /// Copia profunda del armado; null si la clave no existe.
        /// </summary>
        public static CuboPlantillaDTO? Copia(string clave)
        {
            // The match uses StringComparison.OrdinalIgnoreCase, so "Ventas" and "VENTAS" both
            // find the "ventas" entry without any culture-specific folding. Every declared Clave
            // is non-null, so a null or unknown clave matches nothing, FirstOrDefault yields null,
            // and the method returns null instead of throwing.
            var plantilla = Todas.FirstOrDefault(x => string.Equals(x.Clave, clave, StringComparison.OrdinalIgnoreCase));
            // A non-null entry is written to JSON and read back with default JsonSerializer
            // options. This builds a new object graph, including a fresh Columnas list and new
            // column objects, so changes to the result never reach the shared list in Todas. The
            // copy only holds what those default options write and read back.
            return plantilla is null
                ? null
                : JsonSerializer.Deserialize<CuboPlantillaDTO>(JsonSerializer.Serialize(plantilla));
        }
    }
}
