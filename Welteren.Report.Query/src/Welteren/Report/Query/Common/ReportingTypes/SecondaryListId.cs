/*
 * Strongly typed id for secondary lists, with a default id and the name "None" for the ungrouped
 * list.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common;
using System;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public sealed class SecondaryListId : StronglyTypedGuid<SecondaryListId>
    {
        /// <summary>
        /// Expression-bodied, so each read calls Create again and returns a new instance.
        /// </summary>
        public static SecondaryListId DefaultIdForUngroupedSecondaryList => StronglyTypedGuid<SecondaryListId>.Create(Guid.Empty);

        public static string DefaultNameForUngroupedSecondaryList => "None";
    }
}
