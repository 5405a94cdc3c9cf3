/*
 * Exception carrying only a message, for errors in measurement data.
 */
using System;

namespace WelterenMineralModel.Measurements
{
    public class MeasurementDataException : Exception
    {

        public MeasurementDataException(string message) : base(message)
        {
        }
    }
}
