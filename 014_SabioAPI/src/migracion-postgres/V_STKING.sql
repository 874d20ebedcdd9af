-- V_STKING: el espejo de V_STKEGR, el stock comprometido a ingresar: los renglones de los comprobantes no
-- contables vigentes cuyo tipo compromete stock entrante (COMPROBANTES.CPRSTK con SIGCPR '+', la orden de compra).
CREATE OR REPLACE VIEW v_stking AS
SELECT d.codart, COALESCE(d.deposi, n.deposi, 0)::smallint AS deposi, n.fecha, n.numint AS asient,
       d.numint AS reglon, d.cantid AS saldo, 'NC'::varchar(2) AS tipo_mov
FROM detmovnoconart d
JOIN movnocontables n ON n.numint = d.numero
JOIN comprobantes k ON k.codigo = n.compro
WHERE k.cprstk <> 0 AND k.sigcpr = '+' AND n.fecanu IS NULL;
