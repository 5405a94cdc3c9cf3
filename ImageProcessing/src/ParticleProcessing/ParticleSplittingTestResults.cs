/*
 * Collects the timed steps of a particle splitting run, each pairing a process name, a duration
 * and a result image, so they can be saved and released together. AddResult appends a step.
 * SaveResults asks each step, in the order added, to save its own image into one directory.
 * Dispose disposes every step.
 */
namespace ImageProcessing.ParticleProcessing
{
    using ClassifiedResult.Interface.Particles;
    using ClassifiedResult.Utils;
    using System;
    using System.Collections.Generic;

    public class ParticleSplittingTestResults : IParticleSplittingTestResults, IDisposable
    {
        public List<IParticleSplittingStepResult> StepResults { get; } = new List<IParticleSplittingStepResult>();

        /// <summary>
        /// Set by the caller; AddResult does not add step durations into it.
        /// </summary>
        public TimeSpan TotalProcessingTime { get; set; }

        public void SaveResults(string destionationDir)
        {
            foreach (var stepResult in StepResults) 
            {
                stepResult.SaveResultImage(destionationDir);
            }
        }

        public void AddResult(string processName, TimeSpan timeItTook, Emgu.CV.Mat resultingImage)
        {
            var stepResult = new ParticleSplittingStepResult(processName, timeItTook, resultingImage);
            this.StepResults.Add(stepResult);
        }

        public void Dispose()
        {
            foreach(var stepResult in StepResults)
            {
                ((ParticleSplittingStepResult)stepResult).Dispose();
            }
        }
    }
}
