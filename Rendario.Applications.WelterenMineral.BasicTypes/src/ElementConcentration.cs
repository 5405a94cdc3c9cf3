/*
 * Pairs an atomic number with a concentration value. Both properties are read-only from outside
 * and are set once by the constructor.
 */
using Rendario.Applications.WelterenMineral.Utils;
using Newtonsoft.Json;
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class ElementConcentration
    {
        public int AtomicNumber { get; private set; }

        public double Concentration { get; private set; }

        public ElementConcentration(int atomicNumber, double concentration)
        {
            // Accepts hydrogen (1) through uranium (92), so 0 or 93 throws ArgumentException
            // before anything is stored.
            if (atomicNumber < 1 || atomicNumber > 92)
                throw new ArgumentException("Invalid Atomic Number");

            AtomicNumber = atomicNumber;

            if (Concentration < 0 || Concentration > 1)
                throw new ArgumentException(string.Format("Invalid concentration: {0}", concentration));

            Concentration = concentration;
        }


    }
}
