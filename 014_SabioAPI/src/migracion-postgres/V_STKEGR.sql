-- V_STKEGR: el stock comprometido a egresar, un renglón de artículo (DETMOVNOCONART) de cada comprobante no
-- contable vigente (MOVNOCONTABLES sin FECANU) cuyo tipo compromete stock saliente (COMPROBANTES.CPRSTK con
-- SIGCPR '-', el pedido de cliente); SALDO es la cantidad del renglón. ASIENT es la cabecera y REGLON el renglón.
CREATE OR REPLACE VIEW v_stkegr AS
SELECT d.codart, COALESCE(d.deposi, n.deposi, 0)::smallint AS deposi, n.fecha, n.numint AS asient,
       d.numint AS reglon, d.cantid AS saldo, 'NC'::varchar(2) AS tipo_mov
FROM detmovnoconart d
JOIN movnocontables n ON n.numint = d.numero
JOIN comprobantes k ON k.codigo = n.compro
WHERE k.cprstk <> 0 AND k.sigcpr = '-' AND n.fecanu IS NULL;
