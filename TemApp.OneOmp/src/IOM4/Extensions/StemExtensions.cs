/*
 * Runs a function with a column's STEM focus strategy temporarily set to the given value, then
 * restores the strategy that was active before, and returns the function's result.
 */
using System;
using System.Reactive;
using IomOpticsRCW;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;

namespace TemApp.OneOmp.IOM4.Extensions
{
    public static class StemExtensions
    {
        public static TResult Do<TResult>(this enStemFocusStrategy stemFocusStrategy, IColumn2_2 iomColumn, Func<TResult> doFunc)
        {
            // Captured before switching so the restore lambda can put the earlier value back.
            enStemFocusStrategy currentStrategy = iomColumn.StemFocusStrategy;

            using (new DisposableAction(() => { iomColumn.StemFocusStrategy = stemFocusStrategy; },
                () => { iomColumn.StemFocusStrategy = currentStrategy; }))
            {
                return doFunc();
            }
        }
    }
}
