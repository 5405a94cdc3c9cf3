using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using IomOpticsRCW;
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.IOM4.Pillar
{
    /// <seealso cref="TemApp.OneOmp.Base.DistortionCorrectionBase{IomOpticsRCW.IOptics2}" />
    public class DistortionCorrection : Base.DistortionCorrectionBase<IOptics2>
    {
        #region Properties
        /// <summary>
        /// Gets or sets the distortion.
        /// </summary>
        /// <value>
        /// The distortion.
        /// </value>
        protected override Vector Distortion
        {
            // The alignment chain is walked again on every access; nothing is cached, so each read
            // gives the current IOM value.
            get => IOMOptics.Alignments.DistortionCorrection.Distortion.ToVector();
            // The converted coordinate lives only for the assignment and is disposed afterwards.
            set { using (IDisposable < Rendario.Common.gen.CoordinateFloat > distortionConvert = value.ToCoordinateFloat())
                {
                    IOMOptics.Alignments.DistortionCorrection.Distortion = distortionConvert.Object;
                }
            }
        }
        /// <summary>
        /// Gets or sets the distortion correct.
        /// </summary>
        /// <value>
        /// The distortion correct.
        /// </value>
        protected override Vector DistortionCorrect
        {
            // Same pattern as Distortion, applied to the DistortionCorrection vector.
            get => IOMOptics.Alignments.DistortionCorrection.DistortionCorrection.ToVector();
            set { using (IDisposable < Rendario.Common.gen.CoordinateFloat > distortionConvert = value.ToCoordinateFloat())
                {
                    IOMOptics.Alignments.DistortionCorrection.DistortionCorrection = distortionConvert.Object;
                }
            }
        }
        /// <summary>
        /// Gets or sets the distortion correction collection.
        /// </summary>
        /// <value>
        /// The distortion correction collection.
        /// </value>
        protected override VectorCollection DistortionCorrectionCollection
        {
            get
            {
                // Create an empty vector list to add the latest alignments to
                var vectorCollection = new VectorCollection();
                // The IOM returns a COM array of untyped objects; each element must be an
                // ICoordinateFloat or Cast throws while enumerating.
                vectorCollection.AddRange(((object[])IOMOptics.Alignments.DistortionCorrection.DistortionCorrectionCollection).Cast<Rendario.Common.gen.ICoordinateFloat>().Select(vector => vector.ToVector()));
                return vectorCollection;
            }
            set
            {
                // A null collection is rejected before anything is written, so the IOM value is
                // left as it was.
                value.ThrowWhenNull(nameof(DistortionCorrectionCollection));
                // All converted coordinates must stay alive until the whole array has been
                // assigned, so they are disposed together only after the assignment.
                using (var disposeStack = new Core.Shared.Utilities.Dispose.DisposeStack())
                {
                    // The array length matches the input, so an empty collection writes an empty
                    // array.
                    object[] iomList = new object[value.Count];
                    for (int i = 0; i < value.Count; i++)
                    {
                        iomList[i] = disposeStack.Push(value[i].ToCoordinateFloat()).Object;
                    }
                    IOMOptics.Alignments.DistortionCorrection.DistortionCorrectionCollection = iomList;
                }
            }
        }
        /// <summary>
        /// Gets or sets the stig to stig.
        /// </summary>
        /// <value>
        /// The stig to stig.
        /// </value>
        protected override Rendario.Common.gen.TransformationMatrix2D StigToStig
        {
            get => IOMOptics.Alignments.DistortionCorrection.StigToStig;
            // Null is rejected here before it reaches the COM property.
            set { value.ThrowWhenNull(nameof(StigToStig)); IOMOptics.Alignments.DistortionCorrection.StigToStig = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="DistortionCorrection"/> class.
        /// </summary>
        /// <param name="disposeStack">The dispose stack.</param>
        /// <param name="platformAccess">The platform access.</param>
        /// <param name="instrument">The instrument.</param>
        /// <param name="iomOptics">The IOM optics.</param>
        public DistortionCorrection(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IOptics2 iomOptics) : base(disposeStack, platformAccess, instrument, iomOptics)
        {
        }
        #endregion
    }
}
