using System;

namespace WelterenMineralModel.Grouping
{
    /// <summary>
    /// Obsolete. Use <see cref="ClassificationResultGrouper"/> instead.
    /// </summary>
    [Obsolete]
    public class ClassificationSpectrumGrouper
    {
    }

    
}
