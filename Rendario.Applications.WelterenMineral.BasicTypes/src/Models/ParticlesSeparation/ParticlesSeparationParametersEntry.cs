/*
 * Holds the particle-separation settings stored for one tile set: lower and upper thresholds,
 * minimum particle size in pixels and free-text extra parameters. It also provides a helper that
 * formats an extra-parameter dictionary as text. Entries are made through Create, which fills the
 * protected setters. Each setter returns early on an equal value and otherwise stores it and calls
 * RaisePropertyChanged.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.ParticlesSeparation
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Diagnostics.CodeAnalysis;
    using Annotations;

    public class ExtraParamsDictToStringConverter
    {
        /// <summary>
        /// Writes one "key : value" line per entry, in enumeration order, each ending in
        /// Environment.NewLine: {a=1, b=2} gives "a : 1", newline, "b : 2", newline. An empty
        /// dictionary gives an empty string, and a null one throws NullReferenceException in the
        /// foreach.
        /// </summary>
        public static string ConvertExtraParamsDictToString(Dictionary<string, object> extraParams)
        {
            var result = string.Empty;

            foreach (var entry in extraParams)
            {
                result += $"{entry.Key} : {entry.Value}{Environment.NewLine}";
            }

            return result;
        }
    }

    [Table("ParticlesSeparationParametersEntry")]
    [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor")]
    public class ParticlesSeparationParametersEntry : DataModelValidationBase
    {
        private Guid _tileSetId;
        private int _upperThreshold;
        private int _lowerThreshold;
        private double _minimumParticleSizePixel;
        private string _extraParams;

        [Obsolete]
        public ParticlesSeparationParametersEntry()
        {
        }

        /// <summary>
        /// The argument order is lower then upper threshold, and neither their order nor any range
        /// is checked. Because setters notify only on change, any argument equal to the field's
        /// default (empty Guid, 0, 0.0 or null) raises no notification.
        /// </summary>
        public static ParticlesSeparationParametersEntry Create(
            Guid tileSetId,
            int lowerThreshold,
            int upperThreshold,
            double minimumParticleSizePixel,
            string extraParams)
        {
            return new ParticlesSeparationParametersEntry
            {
                TileSet_Id = tileSetId,
                UpperThreshold = upperThreshold,
                LowerThreshold = lowerThreshold,
                MinimumParticleSizePixel = minimumParticleSizePixel,
                ExtraParams = extraParams,
            };
        }


        public virtual Guid TileSet_Id
        {
            get => _tileSetId;
            protected set
            {
                if (EqualityComparer<Guid>.Default.Equals(_tileSetId, value))
                {
                    return;
                }

                _tileSetId = value;
                RaisePropertyChanged();
            }
        }

        public virtual int UpperThreshold
        {
            get => _upperThreshold;
            protected set
            {
                if (_upperThreshold == value)
                {
                    return;
                }

                _upperThreshold = value;
                RaisePropertyChanged();
            }
        }

        public virtual int LowerThreshold
        {
            get => _lowerThreshold;
            protected set
            {
                if (_lowerThreshold == value)
                {
                    return;
                }

                _lowerThreshold = value;
                RaisePropertyChanged();
            }
        }

        public virtual double MinimumParticleSizePixel
        {
            get => _minimumParticleSizePixel;
            protected set
            {
                // Exact double comparison; NaN never equals itself, so assigning NaN always
                // notifies.
                if (_minimumParticleSizePixel == value)
                {
                    return;
                }

                _minimumParticleSizePixel = value;
                RaisePropertyChanged();
            }
        }

        [AllowedNull]
        public virtual string ExtraParams
        {
            get => _extraParams;
            protected set
            {
                // Ordinal, case-sensitive comparison, so strings that differ only in case count as
                // a change. Two nulls count as equal.
                if (string.Equals(_extraParams, value, StringComparison.Ordinal))
                {
                    return;
                }

                _extraParams = value;
                RaisePropertyChanged();
            }
        }
    }
}
