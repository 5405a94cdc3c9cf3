/*
 * Holds an autoloader action with its slot and extra text, and can be built straight from a tuple.
 */
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Interfaces.SampleLoading
{
    public sealed class AutoLoaderStatusDetail
    {
        public AutoLoaderAction Action { get; set; }

        public int SlotIndex { get; set; }

        public string AdditionalInfo { get; set; }

        /// <summary>
        /// Lets callers write (action, 3, "info") wherever this type is expected.
        /// </summary>
        public static implicit operator AutoLoaderStatusDetail((AutoLoaderAction Action, int SlotIndex, string AdditionalInfo) args) =>
            new AutoLoaderStatusDetail
            {
                Action = args.Action,
                SlotIndex = args.SlotIndex,
                AdditionalInfo = args.AdditionalInfo,
            };

        public override string ToString()
        {
            // For example, it gives "(Action, 3, info)", and a null AdditionalInfo leaves an empty
            // last part.
            return $"({Action}, {SlotIndex}, {AdditionalInfo})";
        }
    }
}
