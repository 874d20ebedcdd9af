-- V_CUPONES: cada cupón de tarjeta (CUPONES) con la descripción de su tarjeta (TARJETAS) en TIPPAG.
CREATE OR REPLACE VIEW v_cupones AS
SELECT c.numint, c.tarjet, c.numtar, c.autori, c.titula, c.monto, t.descri AS tippag, c.telefo, c.id_web
FROM cupones c
LEFT JOIN tarjetas t ON t.numero = c.tarjet;
