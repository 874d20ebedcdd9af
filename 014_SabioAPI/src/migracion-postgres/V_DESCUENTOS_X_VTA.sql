-- V_DESCUENTOS_X_VTA: los descuentos de venta (DESCUENTOS_X_VTA) con los datos de su tipo (TIPOS_DESCUENTOS:
-- nombre, color, en grupo, control de vigencia, desactivado). Ningún renglón lleva un uso registrado:
-- CAN_USADO es 0 y todos pueden aplicarse (PUEDE_APLICAR 1).
CREATE OR REPLACE VIEW v_descuentos_x_vta AS
SELECT d.numint, d.client, d.rubro, d.subrub, d.catego, d.codart, d.marca, d.diasem, d.sindto, d.strdes,
       d.acumul::integer AS acumul, d.sumado::integer AS sumado, d.tipo, d.volume, d.maximo, d.multip, d.fecvig,
       d.feccad, d.priori, t.color, t.nombre, COALESCE(t.engrupo, 0)::integer AS engrupo,
       COALESCE(t.ctrvig, 0)::integer AS ctrvig, COALESCE(t.desact, 0)::integer AS desact,
       t.descri::varchar(202) AS descripcion, 0::numeric AS can_usado, 1 AS puede_aplicar
FROM descuentos_x_vta d
LEFT JOIN tipos_descuentos t ON t.numero = d.tipo;
