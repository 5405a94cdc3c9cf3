/*
 * Groups default settings for the TEM and STEM autofocus and auto-eucentric routines into nested
 * classes, one class per routine. The two eucentric sets hold the same limits, and the STEM set
 * adds an accuracy level.
 */
using Rendario.Applications.Common.Tasks;

namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic
{
  internal class AutoFunctionsDefaultValues
  {
    internal class TemAutoFocus
    {
      public const double MaximumFocusChange = 2.5e-07;
      public const double MaximumAstigmatismChange = 1e-07;
      /// <summary>
      /// The iteration cap is a count, while the other limits here are doubles whose units come
      /// from the code that reads them.
      /// </summary>
      public const int MaximumIterations = 4;
      public const double DesiredDefocus = 0.0;
      public const double IterateToDefocus = 0.0;
    }

    internal class TemAutoEucentric
    {
      public const int MaximumIterations = 5;
      public const double MinimumCrossCorrelationQuality = 0.01;
      public const double MaximumAbsoluteXShift = 5e-07;
      public const double MaximumAbsoluteShiftDirectionDeviation = 5e-07;
      public const double MaximumZMoveDeviationFromExpectation = 5e-07;
      public const double MinimumZConvergence = 2.5e-07;
      /// <summary>
      /// 0.2617993877991494 equals π/12, which is 15 degrees when read as radians.
      /// </summary>
      public const double FinalStageTiltAngle = 0.2617993877991494;

    }

    internal class StemAutoEucentric
    {
      /// <summary>
      /// StemAutoFocus below uses AccuracyLevel.Normal instead of Default.
      /// </summary>
      public const AccuracyLevel RobustLevel = AccuracyLevel.Default;
      public const int MaximumIterations = 5;
      public const double MinimumCrossCorrelationQuality = 0.01;
      public const double MaximumAbsoluteXShift = 5e-07;
      public const double MaximumAbsoluteShiftDirectionDeviation = 5e-07;
      public const double MaximumZMoveDeviationFromExpectation = 5e-07;
      public const double MinimumZConvergence = 2.5e-07;
      public const double FinalStageTiltAngle = 0.2617993877991494;
    }

    internal class StemAutoFocus
    {
      public const AccuracyLevel FocusLevel = AccuracyLevel.Normal;
      public const bool AutoStigmate = false;
    }
  }
}
