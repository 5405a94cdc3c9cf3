using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The chemistry of the minerals: one component per element with its weight percentage.
    /// </summary>
    public class MineralComponentBusiness
    {
        private readonly IMreDbContext _context;

        public MineralComponentBusiness(IMreDbContext context)
        {
            _context = context;
        }

        public MineralComponent AddComponent(Mineral mineral, string elementSymbol, float percentage)
        {
            // Adding it with its mineral set also puts it in the mineral's ListComponents.
            return _context.MineralComponentsList.Add(new MineralComponent
            {
                ElementSymbol = elementSymbol,
                Percentage = percentage,
                Mineral = mineral
            });
        }
    }
}
