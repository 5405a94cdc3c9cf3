/*
 * Collects the non-null porosity records of every fragment of the given particles into one
 * flattened sequence.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace WelterenMineralModel.Classification.Pyramids
{
	public static class PorosityImageGeneratorExtensions
	{
		public static IEnumerable<ParticleFragmentPorosity> GetPorosityFromParticles(
			this IEnumerable<Particle> particles)
		{
			return particles.SelectMany(p => p.ParticleFragments.Select(pf => pf.Porosity)).Where(pfp => pfp != null);
		}
	}
}
