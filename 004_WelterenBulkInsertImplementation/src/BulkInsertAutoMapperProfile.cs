using AutoMapper;
using MineralEnt = Welteren.LithotypeModel.Mineral;

namespace Welteren.BulkInsert.Implementation
{
  public class BulkInsertAutoMapperProfile : Profile
  {
    protected override void Configure()
    {
      CreateMap<MineralEnt, Mineral>();

      // Validates this profile's maps when the profile is configured, so an unmapped destination
      // member fails at startup rather than on first use.
      Mapper.AssertConfigurationIsValid<BulkInsertAutoMapperProfile>();
    }
  }
}
