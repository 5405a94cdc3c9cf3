/*
 * Exposes dose-fraction recording settings through ICapDoseFractionRecording. Each abstract
 * property that subclasses implement is read or written inside COMUtils.Try with
 * CameraDetectorException. Unlike the preview base, it takes no dispose stack or platform access,
 * only the IOM recording object, which subclasses read through IOMDoseFractionRecording.
 */
using System.IO;
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.IOM4;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Base
{
	public abstract class CapDoseFractionRecordingBase<TIOMIDoseFractionRecording> : ICapDoseFractionRecording
		where TIOMIDoseFractionRecording : class
	{
	protected abstract string RelativePath { get; set; }

	protected abstract string FileNamePrefix { get; set; }

	protected abstract bool SupportSavingIntegratedImage { get; }

	protected abstract bool SaveIntegratedImage { get; set; }

	string ICapDoseFractionRecording.RelativePath
		{
			get => COMUtils.Try(() => RelativePath, typeof(CameraDetectorException));
			set => COMUtils.Try(() => RelativePath = value, typeof(CameraDetectorException));
		}

		string ICapDoseFractionRecording.FileNamePrefix
		{
			get => COMUtils.Try(() => FileNamePrefix, typeof(CameraDetectorException));
			set => COMUtils.Try(() => FileNamePrefix = value, typeof(CameraDetectorException));
		}

		/// <summary>
		/// Joins the two abstract getters directly, without COMUtils.Try. For example, RelativePath
		/// "runs" and FileNamePrefix "frame" give "runs\frame" on Windows. If the prefix is a
		/// rooted path, Path.Combine returns it alone, and a null in either value throws
		/// ArgumentNullException.
		/// </summary>
		string ICapDoseFractionRecording.RelativeFileName => Path.Combine(RelativePath, FileNamePrefix);

		bool ICapDoseFractionRecording.SupportSavingIntegratedImage => COMUtils.Try(() => SupportSavingIntegratedImage, typeof(CameraDetectorException));

		bool ICapDoseFractionRecording.SaveIntegratedImage
		{
			get => COMUtils.Try(() => SaveIntegratedImage, typeof(CameraDetectorException));
			set => COMUtils.Try(() => SaveIntegratedImage = value, typeof(CameraDetectorException));
		}

		protected TIOMIDoseFractionRecording IOMDoseFractionRecording { get; }

		protected CapDoseFractionRecordingBase(TIOMIDoseFractionRecording iomDoseFractionRecording)
		{
			IOMDoseFractionRecording = iomDoseFractionRecording.ThrowWhenNull(nameof(iomDoseFractionRecording));
		}
	}
}
