using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;
