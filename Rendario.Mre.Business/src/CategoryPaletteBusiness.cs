using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The colour palettes of the categories.
    /// </summary>
    public class CategoryPaletteBusiness
    {
        private readonly IMreDbContext _context;

        public CategoryPaletteBusiness(IMreDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The palette named Default; a database without one gets it added (saved with the next
        /// SaveChanges).
        /// </summary>
        public Palette GetDefaultPalette()
        {
            var palette = _context.PalettesList.Local.FirstOrDefault(p => p.Name == BusinessConstants.DefaultCategoryPaletteName)
                          ?? _context.PalettesList.FirstOrDefault(p => p.Name == BusinessConstants.DefaultCategoryPaletteName);
            if (palette == null)
            {
                palette = _context.PalettesList.Add(new Palette { Name = BusinessConstants.DefaultCategoryPaletteName });
            }
            return palette;
        }
    }
}
