using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using System.Drawing;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids
{
    public interface IPorosityImageGenerator
    {
        /// <summary>
        /// Generate the image and place it in the images folder.
        /// </summary>
        /// <param name="pyramid">pyramids object - holds the minima and maxima and a reference to the output image.</param>
        void GeneratePorosityImage(IEnumerable<Particle> particles, IProgressDisplay progressDisplay, IGrayScalePyramid pyramid);
        /// <summary>
        /// Overload taking precomputed fragment porosity instead of particles. roiRegions defaults
        /// to null, so callers without regions of interest can omit it.
        /// </summary>
        void GeneratePorosityImage(IEnumerable<ParticleFragmentPorosity> porosity, IProgressDisplay progressDisplay, IGrayScalePyramid pyramid, ICollection<Rectangle> roiRegions = null);
    }
}
