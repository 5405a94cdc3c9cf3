/*
 * Converts stage and holder values between the acquisition layer's COM enums and structures and
 * the platform's types. The enum mappings are switches that throw ArgumentOutOfRangeException,
 * carrying the value, for anything they do not list. Position and velocity conversions each copy
 * five components: x, y, z, a and b. Velocity conversions also multiply x, y and z by per-axis
 * piezo direction constants in both directions, while positions are copied unscaled. Conversions
 * from COM structures hand their converter and a releaseSource flag to ReleaseCOMInstance, and
 * conversions to COM structures return an IDisposable wrapper.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.SharedObjects;
using IomStageRCW;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using StagePosition = Rendario.SharedObjects.StagePosition;
using StageVelocity = Rendario.Applications.Common.Omp.Interface.StageVelocity;

namespace TemApp.OneOmp.IOM4.Extensions
{
    public static class StageConversions
    {
        /// <summary>
        /// Each of the six holder types has a counterpart, and the names match apart from the
        /// prefix, except that QuadHolder becomes Quad and Autoloader becomes AutoLoader.
        /// </summary>
        public static Holder ToOmpHolder(this enHolderType holderType)
        {
            switch (holderType)
            {
                case enHolderType.enHolderType_Single:
                    {
                        return Holder.Single;
                    }

                case enHolderType.enHolderType_DoubleTilt:
                    {
                        return Holder.DoubleTilt;
                    }

                case enHolderType.enHolderType_HighLowTension:
                    {
                        return Holder.HighLowTension;
                    }

                case enHolderType.enHolderType_QuadHolder:
                    {
                        return Holder.Quad;
                    }

                case enHolderType.enHolderType_Cartridge:
                    {
                        return Holder.Cartridge;
                    }

                case enHolderType.enHolderType_Autoloader:
                    {
                        return Holder.AutoLoader;
                    }

                default:
                    {
                        throw new ArgumentOutOfRangeException(nameof(holderType), holderType, null);
                    }
            }
        }

        /// <summary>
        /// The four axis types map one-to-one; any other value throws rather than getting a
        /// default.
        /// </summary>
        public static HolderAxisType ToOmpHolderAxisType(this enHolderAxisType axisType)
        {
            switch (axisType)
            {
                case enHolderAxisType.enSingleTilt:
                    {
                        return HolderAxisType.SingleTilt;
                    }

                case enHolderAxisType.enDoubleTilt:
                    {
                        return HolderAxisType.DoubleTilt;
                    }

                case enHolderAxisType.enRotation:
                    {
                        return HolderAxisType.Rotation;
                    }

                case enHolderAxisType.enPlate:
                    {
                        return HolderAxisType.Plate;
                    }

                default:
                    {
                        throw new ArgumentOutOfRangeException(nameof(axisType), axisType, null);
                    }
            }
        }

        /// <summary>
        /// Stopped, Moving, Open, Closed and Idle map directly; any other movement value throws.
        /// </summary>
        public static HolderAxisMovement ToOmpHolderAxisMovement(this enHolderAxisMovement axisMovement)
        {
            switch (axisMovement)
            {
                case enHolderAxisMovement.enHolderAxisMovement_Stopped:
                    {
                        return HolderAxisMovement.Stopped;
                    }

                case enHolderAxisMovement.enHolderAxisMovement_Moving:
                    {
                        return HolderAxisMovement.Moving;
                    }

                case enHolderAxisMovement.enHolderAxisMovement_Open:
                    {
                        return HolderAxisMovement.Open;
                    }

                case enHolderAxisMovement.enHolderAxisMovement_Closed:
                    {
                        return HolderAxisMovement.Closed;
                    }

                case enHolderAxisMovement.enHolderAxisMovement_Idle:
                    {
                        return HolderAxisMovement.Idle;
                    }

                default:
                    {
                        throw new ArgumentOutOfRangeException(nameof(axisMovement), axisMovement, null);
                    }
            }
        }

        /// <summary>
        /// Converts only a single-axis mask: X, Y and Z keep their letters, A becomes Alpha and B
        /// becomes Beta. An enStageAxis names one axis, so the listed combinations throw
        /// ArgumentException, and a mask that matches no case throws ArgumentOutOfRangeException.
        /// </summary>
        public static enStageAxis ToIomStageAxis(this StageAxisMask stageAxisMask)
        {
            switch (stageAxisMask)
            {
                case StageAxisMask.X:
                {
                    return enStageAxis.enStageAxis_X;
                }

                case StageAxisMask.Y:
                {
                    return enStageAxis.enStageAxis_Y;
                }

                case StageAxisMask.Z:
                {
                    return enStageAxis.enStageAxis_Z;
                }

                case StageAxisMask.A:
                {
                    return enStageAxis.enStageAxis_Alpha;
                }

                case StageAxisMask.B:
                {
                    return enStageAxis.enStageAxis_Beta;
                }

                // compine axes not supported anymore
                case StageAxisMask.XY:
                case StageAxisMask.XZ:
                case StageAxisMask.YZ:
                case StageAxisMask.XYZ:
                case StageAxisMask.AB:
                // These OR expressions match only the exact flag sets written, and they throw the
                // same ArgumentException as the named combinations. Any set of flags not written
                // as a case falls to default and throws ArgumentOutOfRangeException instead.
                case StageAxisMask.X | StageAxisMask.Y | StageAxisMask.B:
                case StageAxisMask.X | StageAxisMask.Z | StageAxisMask.B:
                case StageAxisMask.XYA:
                case StageAxisMask.Y | StageAxisMask.Z | StageAxisMask.B:
                case StageAxisMask.XZA:
                case StageAxisMask.YZA:
                case StageAxisMask.XYZA:
                {
                    throw new ArgumentException("Specifying multiple axes is not supported");
                }

                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(stageAxisMask), stageAxisMask, null);
                }
            }
        }

        /// <summary>
        /// Every component is copied unscaled, unlike ToOmpStageVelocity; releaseSource is passed
        /// unchanged to ReleaseCOMInstance together with the converter.
        /// </summary>
        public static StagePosition ToOmpStagePosition(this IomStageRCW.StagePosition stagePosition, bool releaseSource = true)
        {
            return stagePosition.ReleaseCOMInstance(
                source => new StagePosition(source.x, source.y, source.z, source.a, source.b),
                releaseSource);
        }

        /// <summary>
        /// enStageState_HeatingExternal is reported as plain Heating; the other four states keep
        /// their names.
        /// </summary>
        public static StageState ToOmpStageState(this enStageState stageStage)
        {
            switch (stageStage)
            {
                case enStageState.enStageState_NoTemp:
                    {
                        return StageState.NoTemp;
                    }

                case enStageState.enStageState_HeatingExternal:
                    {
                        return StageState.Heating;
                    }

                case enStageState.enStageState_NotReady:
                    {
                        return StageState.NotReady;
                    }

                case enStageState.enStageState_Cooling:
                    {
                        return StageState.Cooling;
                    }

                case enStageState.enStageState_Ready:
                    {
                        return StageState.Ready;
                    }

                default:
                    {
                        throw new ArgumentOutOfRangeException(nameof(stageStage), stageStage, null);
                    }
            }
        }

        /// <summary>
        /// Builds a new StagePositionClass from the five components. The result is IDisposable, so
        /// callers should dispose it, typically with using, once done with the COM position.
        /// </summary>
        public static IDisposable<IomStageRCW.StagePosition> ToIomStagePosition(this StagePosition stagePosition)
        {
            return stagePosition.ToDisposableCOMInstance<StagePosition, IomStageRCW.StagePosition>(
                source => new StagePositionClass { x = source.X, y = source.Y, z = source.Z, a = source.A, b = source.B });
        }

        /// <summary>
        /// x, y and z are each multiplied by their piezo direction constant while a and b pass
        /// through. ToIomStageVelocity applies the same factors, so a round trip multiplies x, y
        /// and z by the square of each constant.
        /// </summary>
        public static StageVelocity ToOmpStageVelocity(this IomStageRCW.StageVelocity stageVelocity, bool releaseSource = true)
        {
            return stageVelocity.ReleaseCOMInstance(
                source => new StageVelocity(Constants.PiezoDirectionX * source.x, Constants.PiezoDirectionY * source.y, Constants.PiezoDirectionZ * source.z, source.a, source.b),
                releaseSource);
        }

        /// <summary>
        /// Builds a new StageVelocityClass with the same x, y and z factors as ToOmpStageVelocity.
        /// The result is IDisposable and should be disposed once the COM velocity is no longer
        /// needed.
        /// </summary>
        public static IDisposable<IomStageRCW.StageVelocity> ToIomStageVelocity(this StageVelocity stageVelocity)
        {
            return stageVelocity.ToDisposableCOMInstance<StageVelocity, IomStageRCW.StageVelocity>(
                source => new StageVelocityClass
                {
                    x = Constants.PiezoDirectionX * source.X,
                    y = Constants.PiezoDirectionY * source.Y,
                    z = Constants.PiezoDirectionZ * source.Z,
                    a = source.A,
                    b = source.B
                });
        }

        /// <summary>
        /// Changes the COM structure in place and returns nothing. For example, (-2, 3, -0.5, -1,
        /// 0) becomes (2, 3, 0.5, 1, 0), which drops any sign the piezo direction factors
        /// introduced.
        /// </summary>
        public static void ToAbsoluteStageVelocity(this IomStageRCW.StageVelocity stageVelocity)
        {
            stageVelocity.x = Math.Abs(stageVelocity.x);
            stageVelocity.y = Math.Abs(stageVelocity.y);
            stageVelocity.z = Math.Abs(stageVelocity.z);
            stageVelocity.a = Math.Abs(stageVelocity.a);
            stageVelocity.b = Math.Abs(stageVelocity.b);
        }
    }
}
