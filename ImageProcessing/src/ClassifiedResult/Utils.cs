using System;
using System.IO;
using ClassifiedResult.Interface.Particles;

namespace ClassifiedResult.Utils
{
    /// <summary>
    /// One timed step image of a splitter run; the image is written as PNG named after the step.
    /// </summary>
    public class ParticleSplittingStepResult : IParticleSplittingStepResult, IDisposable
    {
        public ParticleSplittingStepResult(string processName, TimeSpan timeItTook, Emgu.CV.Mat resultingImage)
        {
            ProcessName = processName;
            TimeItTook = timeItTook;
            ResultingImage = resultingImage;
        }

        public string ProcessName { get; }

        public TimeSpan TimeItTook { get; }

        public Emgu.CV.Mat ResultingImage { get; }

        public void SaveResultImage(string destinationDirectory)
        {
            Directory.CreateDirectory(destinationDirectory);
            ResultingImage.Save(Path.Combine(destinationDirectory, ProcessName + ".png"));
        }

        public void Dispose()
        {
            ResultingImage.Dispose();
        }
    }
}
