/*
 * Defines a fixed secondary reporting list that maps each reporting group name, such as copper or
 * iron sulphides, to the mineral entries listed under it. Most entries are plain mineral names. A
 * few are built by joining a SecondaryListGeneratorConstants prefix to a group or class name, and
 * one is the unclassified-mineral constant.
 */
using System.Collections.Generic;

namespace WelterenMineralModel.Reporting.SecondaryLists
{
    public class DefaultBmlCopperSulfideSecondaryReportGroups : ISecondaryListReportingGroupDefinition
    {
        /// <summary>
        /// A single static dictionary shared by every instance. ReportingGroups returns this same
        /// object, so any change a caller makes through it is seen by all users of the class.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _bmlSecondaryList =
            new Dictionary<string, List<string>>
            {
                {"Cu Sulphides" , new List<string>{
                    "Chalcopyrite",
                    "Bornite",
                    "Chalcocite",
                    "Covellite",
                    "Cubanite",
                    "Tennantite",
                    "Tetrahedrite",
                    "Digenite"} },

                {"Fe Sulphides" , new List<string>{
                    "Pyrite",
                    "Pyrrhotite"} },

                {"Silicates" , new List<string>{
                    "Quartz",
                    "Plagioclase",
                    "K-Feldspar",
                    "Biotite",
                    "Muscovite",
                    "Chlorite",
                    SecondaryListGeneratorConstants.AllMineralsUnderGroup + "Clay minerals",
                    SecondaryListGeneratorConstants.AllMineralsUnderClass + "Silicates"} },

                {"Carbonates" , new List<string>{
                    "Calcite",
                    "Smithsonite",
                    "Ankerite",
                    "Dolomite"} },

                {"Fe Oxides" , new List<string>{
                    "Hematite",
                    "Magnetite",
                    "Goethite"} },

                {"Other Oxides" , new List<string>{
                    "Zincian Spinel",
                    "Rutile",
                    "Ilmenite"} },

                {"Other" , new List<string>{
                    SecondaryListGeneratorConstants.AllMineralsUnderGroup + "Apatites",
                    SecondaryListGeneratorConstants.AllMineralsUnderGroup + "Monazite",
                    "Barite",
                    "Alunite",
                    SecondaryListGeneratorConstants.UnclassifiedMineral} }
            };

        /// <summary>
        /// Every instance reports this same list name.
        /// </summary>
        public string SecondaryListName => "Copper Sulphides";
        public Dictionary<string, List<string>> ReportingGroups => _bmlSecondaryList;
    }
}
