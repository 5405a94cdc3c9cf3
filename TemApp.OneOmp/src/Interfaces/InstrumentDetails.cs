/*
 * Plain data holder that describes an instrument and the TEM versions it supports.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Interfaces
{
    public sealed class InstrumentDetails
    {
        public string Id { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Starts as an empty array, so it is not null unless null is assigned.
        /// </summary>
        public Version[] SupportedTemVersions { get; set; } = new Version[0];
    }
}
