-- MOVCOMPROC: la cabecera de cada comprobante no contable (MOVNOCONTABLES) como la lee el historial de aplicaciones
-- (ConsultaComprobantesAccionesService): CABID (lo une a su detalle MOVCOMPRO), NUMINT y NINT son su número interno,
-- con su total y saldo, el nombre de su cuenta (CUENTAS) y de su estado (ESTADOSNOCON); ANULADO el anulado por
-- fecha o por la consulta (ANULAR) y SALTO 0, el paso del comprobante mismo. NINT1 (el movimiento de stock del
-- comprobante, con el que lo buscan las aplicaciones de stock) no lo guarda ninguna tabla que el programa escriba:
-- queda en NULL.
CREATE OR REPLACE VIEW movcomproc AS
SELECT n.numint AS cabid, n.numint, n.numint AS nint, NULL::integer AS nint1, n.compro, n.nrocom, n.fecha,
       COALESCE(n.total, 0) AS monto, COALESCE(n.saldo, 0) AS saldo, 0 AS salto, e.nombre AS estado,
       (CASE WHEN n.fecanu IS NULL AND COALESCE(n.anular, 0) = 0 THEN 0 ELSE 1 END)::smallint AS anulado, n.observ, c.nombre AS nomcomer
FROM movnocontables n
LEFT JOIN cuentas c ON c.numint = n.ctacte
LEFT JOIN estadosnocon e ON e.numero = n.estado;
