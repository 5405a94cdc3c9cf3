/*
 * Converts a reclassification region choice to display text and back: enum names are shown with
 * spaces, and a specific ROI is shown with its number.
 */
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public static class ReclassificationRegion
    {
        public enum Values
        {
            Entire_Measurement = 0,
            All_ROI = 1,
            Specific_ROI = 2
        }

        private const string RoiText = "ROI {0}";
        private const int MaxRoiValueToSearch = 10000;

        public static string ReclassificationRegionToString(Values selection, int roiRegion = 0)
        {
            if (selection == Values.Specific_ROI)
            {
                return string.Format(RoiText, roiRegion);
            }

            // Entire_Measurement becomes "Entire Measurement"; roiRegion is ignored for these
            // choices.
            return selection.ToString().Replace('_', ' ');
        }

        public static bool TryParse(string text, out Values selection, out int roiRegion)
        {
            roiRegion = -1;
            // This match is case-sensitive. "All ROI" matches All_ROI, and "Specific ROI" also
            // matches here, which returns Specific_ROI with roiRegion left at -1.
            if (Enum.TryParse(text.Replace(' ', '_'), ignoreCase: false, result: out selection))
            {
                return true;
            }

            // Tries each number from 0 to 9999, so "roi 42" parses to 42, while any number at or
            // above MaxRoiValueToSearch fails.
            for (int i = 0; i < MaxRoiValueToSearch; i++)
            {
                if (string.Compare(
                        ReclassificationRegionToString(Values.Specific_ROI, i),
                        text, 
                        StringComparison.InvariantCultureIgnoreCase) 
                    == 0)
                {
                    selection = Values.Specific_ROI;
                    roiRegion = i;
                    return true;
                }
            }

            selection = Values.Entire_Measurement;
            return false;
        }
    }

}
