/*
 * Walks from a gun source to its field emission gun info through either of two interface
 * generations, and returns a Result instead of throwing. Each method checks three casts in order
 * (source, gun, then gun info) and fails with a message naming the first interface that did not
 * match. ToSource2_1GunInfo needs ISource2_1 and IFieldEmissionGun2, and ToSource2GunInfo needs
 * ISource2 and IFieldEmissionGun. Both end at the same IFieldEmissionGunInfo type.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;
using IomGunRCW;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Tasks;
using Constants = TemApp.OneOmp.Constants;
using Core.Shared.Utilities.Interfaces;
using StagePosition = Rendario.SharedObjects.StagePosition;
using TargetPositions = Rendario.SharedObjects.TargetPositions;
using ISource = IomGunRCW.ISource;

namespace TemApp.OneOmp.IOM4.Extensions
{
    public static class SourceExtensions
    {
        public static Result<IFieldEmissionGunInfo> ToSource2_1GunInfo(this ISource iomSource)
        {
            // A null source also fails this pattern test, so null yields the first failure rather
            // than an exception.
            if (!(iomSource is ISource2_1 iomISource2_1))
            {
                return Result.Fail<IFieldEmissionGunInfo>("IOMISource2_1 is not supported");
            }

            // A null Gun or GunInfo likewise fails its test and returns a Fail result.
            if (!(iomISource2_1.Gun is IFieldEmissionGun2 iomIFieldEmissionGun2))
            {
                return Result.Fail<IFieldEmissionGunInfo>("IOMIFieldEmissionGun2 is not supported");
            }

            if (!(iomIFieldEmissionGun2.GunInfo is IFieldEmissionGunInfo iomIFieldEmissionGunInfo))
            {
                return Result.Fail<IFieldEmissionGunInfo>("IOMIFieldEmissionGunInfo is not supported");
            }

            return Result.Ok(iomIFieldEmissionGunInfo);

        }
        public static Result<IFieldEmissionGunInfo> ToSource2GunInfo(this ISource iomSource)
        {
            // Same null handling as the 2_1 path: a null source, gun or gun info returns a Fail
            // result.
            if (!(iomSource is ISource2 iomISource2))
            {
                return Result.Fail<IFieldEmissionGunInfo>("IOMISource2 is not supported");
            }

            if (!(iomISource2.Gun is IFieldEmissionGun iomIFieldEmissionGun))
            {
                return Result.Fail<IFieldEmissionGunInfo>("IOMIFieldEmissionGun is not supported");
            }

            if (!(iomIFieldEmissionGun.GunInfo is IFieldEmissionGunInfo iomIFieldEmissionGunInfo))
            {
                return Result.Fail<IFieldEmissionGunInfo>("IOMIFieldEmissionGunInfo is not supported");
            }

            return Result.Ok(iomIFieldEmissionGunInfo);
        }
    }
}
