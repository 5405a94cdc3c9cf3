/*
 * Declares the contract for a facade that hands out one business object per data area, with saving
 * and change checks, and a separate IContextProvider interface that exposes the database context
 * behind it.
 */
using System;
using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Mre.Business.Factory
{
    public interface IContextProvider
    {
        IMreDbContext Context { get; }
    }

    /// <summary>
    /// Being an IServiceProvider as well, the facade can be asked for services by type, and being
    /// IDisposable, it has a lifetime the caller must end.
    /// </summary>
    public interface IMreBusiness : IDisposable, IServiceProvider
    {
        MineralBusiness Mineral { get; }
        MineralGroupingBusiness MineralGrouping { get; }
        RecipeBusiness Recipe { get; }
        SpectrumBusiness Spectrum { get; }
        SystemConfigurationBusiness SystemConfiguration { get; }
        ISolidSolutionBusiness SolidSolution { get; }

        CategoryPaletteBusiness CategoryPalette { get; }
        ElementPaletteBusiness ElementPalette { get; }
        MineralComponentBusiness MineralComponent { get; }

        PropertyDescriptorBusiness PropertyDescriptor { get; }

        ElementSpectrumBusiness ElementSpectrum { get; }

        void SaveChanges();
        bool HasChanges();
    }
}
