-- TIPOUSUARIOS: los grupos (roles) de cada usuario, de USUXGRU, con la columna USUARIO que nombra la baja de
-- usuarios (GestionUsuariosService, EliminarUsuarioAsync), que borra por aquí sus filas antes que la del usuario,
-- como la otra baja borra las de USUXGRU. Es una vista simple: el DELETE pasa a USUXGRU.
CREATE OR REPLACE VIEW tipousuarios AS
SELECT usuari AS usuario, grupo
FROM usuxgru;
