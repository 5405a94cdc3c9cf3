using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The colour palettes of the elements. Nothing calls a member of it yet.
    /// </summary>
    public class ElementPaletteBusiness
    {
        private readonly IMreDbContext _context;

        public ElementPaletteBusiness(IMreDbContext context)
        {
            _context = context;
        }
    }
}
