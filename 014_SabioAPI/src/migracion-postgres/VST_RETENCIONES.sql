-- VST_RETENCIONES: cada retención o percepción registrada (DETRETENCIONES), con la clase de su comprobante de
-- retención (COMPROBANTES.TIPO en COACHI), el comprobante del pago al que pertenece (MOVCONTABLES: código, número,
-- fecha y total en MONTO) y su titular (CUENTAS, LOCALIDADES, REGGAN, CONGAN). Las marcas COANIT, COAIDI y COAIDG
-- no las guarda ninguna tabla: van en 0.
CREATE OR REPLACE VIEW vst_retenciones AS
SELECT d.numint, d.asient, COALESCE(k.tipo, 0)::smallint AS coachi, 0 AS coanit, 0 AS coaidi, 0 AS coaidg,
       m.compro, m.nrocom, COALESCE(d.fecha, m.fecha) AS fecha, COALESCE(m.total, 0) AS monto, d.compro AS convin,
       COALESCE(d.descri, k.descri) AS convri, d.numero AS convno, COALESCE(m.ctacte, 0) AS numtit, c.nombre AS titula,
       c.cuit, COALESCE(d.total, 0) AS total, c.domici, l.nombre AS localida, rg.nombre AS reggan, cg.nombre AS congan,
       c.ingbru
FROM detretenciones d
LEFT JOIN comprobantes k ON k.codigo = d.compro
LEFT JOIN movcontables m ON m.asient = d.asient
LEFT JOIN cuentas c ON c.numint = m.ctacte
LEFT JOIN localidades l ON l.numero = c.locali
LEFT JOIN reggan rg ON rg.numero = c.reggan
LEFT JOIN congan cg ON cg.numero = c.congan;
