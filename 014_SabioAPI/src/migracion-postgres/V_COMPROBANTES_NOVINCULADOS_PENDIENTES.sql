-- V_COMPROBANTES_NOVINCULADOS_PENDIENTES: los comprobantes no contables (MOVNOCONTABLES) con saldo que ningún
-- renglón vincula a un contable (DETCONXNOCONXART por DETMOVNOCONART), con su total, saldo, cuenta (CUENTAS) y
-- estado (ESTADOSNOCON). TIPO y FACTURADO (el asiento de la factura que lo tomó sin vincular renglones) no los
-- guarda ninguna tabla que el programa escriba: quedan en NULL, como lo que ninguna otra tabla guarda.
CREATE OR REPLACE VIEW v_comprobantes_novinculados_pendientes AS
SELECT NULL::smallint AS tipo, NULL::integer AS facturado, n.numint AS asient, 'MOVNOCONTABLES'::varchar(20) AS tablaorigen,
       n.compro, n.nrocom, n.fecha, n.total AS saldooriginal, n.total AS monto, n.saldo AS saldoactual,
       NULL::integer AS salto, c.nombre AS nomcomer, n.observ, n.fecanu IS NOT NULL AS anulado, e.nombre AS estado
FROM movnocontables n
LEFT JOIN cuentas c ON c.numint = n.ctacte
LEFT JOIN estadosnocon e ON e.numero = n.estado
WHERE COALESCE(n.saldo, 0) <> 0
  AND NOT EXISTS (SELECT 1 FROM detmovnoconart d JOIN detconxnoconxart x ON x.numint = d.numint WHERE d.numero = n.numint);
