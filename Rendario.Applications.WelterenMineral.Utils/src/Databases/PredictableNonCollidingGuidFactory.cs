using System;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Makes a Guid from a name built from each item, so the same items give the same Guids on
    /// every run. When a name's Guid was already handed out, the name is built again with the
    /// suffix "_1", "_2", ... until its Guid is new.
    /// </summary>
    public class PredictableNonCollidingGuidFactory<T>
    {
        private readonly Func<T, string, string> _nameBuilder;
        private readonly Func<string, Guid> _guidFromName;
        private readonly HashSet<Guid> _generated = new HashSet<Guid>();

        public PredictableNonCollidingGuidFactory(Func<T, string, string> nameBuilder, Func<string, Guid> guidFromName)
        {
            _nameBuilder = nameBuilder;
            _guidFromName = guidFromName;
        }

        public Guid GenerateGuidWithoutCollission(T item)
        {
            var guid = _guidFromName(_nameBuilder(item, string.Empty));
            for (var suffix = 1; !_generated.Add(guid); suffix++)
            {
                guid = _guidFromName(_nameBuilder(item, "_" + suffix));
            }
            return guid;
        }
    }
}
