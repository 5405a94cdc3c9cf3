using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The mineral reference spectra. Nothing calls a member of it yet.
    /// </summary>
    public class SpectrumBusiness
    {
        private readonly IMreDbContext _context;

        public SpectrumBusiness(IMreDbContext context)
        {
            _context = context;
        }
    }
}
