/*
 * Maps mineral entities to Mineral objects and checks that mapping's configuration as soon as the
 * profile is built.
 */
using AutoMapper;
using MineralEnt = Welteren.LithotypeModel.Mineral;

namespace Welteren.BulkInsert.Implementation
{
  public class BulkInsertAutoMapperProfile : Profile
  {
    public BulkInsertAutoMapperProfile()
    {
      CreateMap<MineralEnt, Mineral>();

      // Throws during construction if any Mineral member has no mapped source, so a bad map fails
      // early.
      new MapperConfiguration(cfg => cfg.AddProfile(this)).AssertConfigurationIsValid();
    }
  }
}
