/*
 * Formats a SEM configuration as voltage, SEM type and detector text, with the voltage rounded to
 * one decimal.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using System;

namespace WelterenMineralModel.RecipeHelpers
{
    public static class ISemConfigurationExtensions
    {
        public static String ToString(this ISemConfiguration semConfiguration)
        {
            // For example, 14.96 rounds to 15 and prints as "15kV".
            return $"{Math.Round(semConfiguration.BeamVoltageKV, 1)}kV, {semConfiguration.SemType}, {semConfiguration.XrayDetector}";
        }
    }
}
