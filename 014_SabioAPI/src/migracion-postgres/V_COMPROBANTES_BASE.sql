-- V_COMPROBANTES_BASE: la cabecera de cada comprobante, contable (MOVCONTABLES, por asiento) y no contable
-- (MOVNOCONTABLES, por número interno), con el nombre de la cuenta (CUENTAS), el signo, la clase y la marca de
-- presupuesto de su tipo (COMPROBANTES) y el depósito (DEPOSITOS); TABLA dice de qué tabla sale la fila.
-- El SALDO de un contable es su total menos lo aplicado (DETAPLICACIONES, como destino o como origen, como
-- V_MOVCONTABLES_SALDOS) y APLICA el tipo de aplicación de su comprobante (COMPROBANTES.APLICA, como
-- V_MOVCONTABLES_1). Lo que ninguna de esas tablas guarda queda en NULL.
CREATE OR REPLACE VIEW v_comprobantes_base AS
SELECT m.asient, m.fecha, m.fecanu, m.compro, m.nrocom, m.contra, m.ctacte, c.nombre AS nomcta, k.signo,
       m.total, COALESCE(m.total, 0) - COALESCE(a.aplica, 0) AS saldo, m.forpag, m.observ, NULL::varchar(40) AS respon, NULL::varchar(40) AS deposi,
       'MOVCONTABLES'::varchar(20) AS tabla, k.presup, k.aplica::integer AS aplica, NULL::numeric AS totcos,
       NULL::numeric AS totvta, NULL::numeric AS rentab, NULL::smallint AS numest, NULL::varchar(40) AS nomest,
       m.fecven, m.nrocae, m.tasa, NULL::smallint AS cencos, NULL::varchar(40) AS descen, NULL::timestamp AS fecing,
       NULL::time AS horing, k.tipo AS tipcom, m.unineg, m.moneda, m.numtit, NULL::smallint AS oculta,
       NULL::smallint AS numsuc, NULL::smallint AS provin, c.activi, c.catego, m.efecti, m.tarcre, m.tardeb,
       m.cheque, m.tranfe, m.descue, c.regiva, c.vended AS nven, NULL::integer AS numtra, NULL::smallint AS numcho,
       NULL::smallint AS numveh, NULL::smallint AS respon_num
FROM movcontables m
LEFT JOIN cuentas c ON c.numint = m.ctacte
LEFT JOIN comprobantes k ON k.codigo = m.compro
LEFT JOIN (SELECT asient, SUM(monto) AS aplica
           FROM (SELECT destin AS asient, monto FROM detaplicaciones
                 UNION ALL SELECT origen, monto FROM detaplicaciones) x
           GROUP BY asient) a ON a.asient = m.asient
UNION ALL
SELECT n.numint, n.fecha, n.fecanu, n.compro, n.nrocom, NULL, n.ctacte, c.nombre, k.signo,
       n.total, n.saldo, n.forpag, n.observ, NULL, d.nombre,
       'MOVNOCONTABLES', k.presup, NULL, NULL,
       NULL, NULL, n.estado, NULL,
       n.fecven, NULL, n.tasa, NULL, NULL, n.fecing,
       n.hora, k.tipo, n.unineg, n.moneda, NULL, NULL,
       NULL, NULL, c.activi, c.catego, NULL, NULL, NULL,
       NULL, NULL, n.descue, c.regiva, n.vended, NULL, NULL,
       NULL, n.respon
FROM movnocontables n
LEFT JOIN cuentas c ON c.numint = n.ctacte
LEFT JOIN comprobantes k ON k.codigo = n.compro
LEFT JOIN depositos d ON d.numero = n.deposi;
