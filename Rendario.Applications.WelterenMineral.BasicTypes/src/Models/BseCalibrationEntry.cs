/*
 * Records one calibration measurement: a measured and a calibrated BSE value taken against a
 * BseCalibrationReference, together with the time of measurement. Both values are stored as double
 * percent properties. Callers read and write them in 8-bit or 16-bit form through
 * DoubleEncodedPercentage wrappers, which forward to those properties through delegates. Instances
 * come from the Create factories, which choose the bit width, attach the reference and default the
 * date. Each setter raises a change notification only when the value actually differs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
	[Table("BseCalibrationEntry")]
	public class BseCalibrationEntry : DataModelValidationBase, IBseCalibrationEntry
	{
		/// <summary>
		/// The private Create must run first, because the wrappers exist only once the constructor
		/// has built them; only then can the 8-bit values be written through them.
		/// </summary>
		public static BseCalibrationEntry Create(byte measuredBse, byte calibratedBse, BseCalibrationReference databaseReference, DateTime? measuredDate = null)
		{
			var entry = Create(databaseReference, measuredDate);
			entry.MeasuredBse.As8Bit = measuredBse;
			entry.CalibratedBse.As8Bit = calibratedBse;
			return entry;
		}

		public static BseCalibrationEntry Create(ushort measuredBse, ushort calibratedBse, BseCalibrationReference databaseReference, DateTime? measuredDate = null)
		{
			var entry = Create(databaseReference, measuredDate);
			entry.MeasuredBse.As16Bit = measuredBse;
			entry.CalibratedBse.As16Bit = calibratedBse;
			return entry;
		}

		private static BseCalibrationEntry Create(BseCalibrationReference databaseReference, DateTime? measuredDate)
		{
			var entry = new BseCalibrationEntry { Reference = databaseReference };
			// A null date falls back to DateTime.Now, the local clock, at the moment the entry is
			// created.
			entry.MeasuredDate = measuredDate.GetValueOrDefault(DateTime.Now);
			return entry;
		}

		[Obsolete]
		public BseCalibrationEntry()
		{
			// The wrappers hold delegates, not values, so every read or write through MeasuredBse
			// or CalibratedBse reaches the percent properties and their private setters, and so
			// raises change notifications.
			_measuredBse = new DoubleEncodedPercentage(() => MeasuredBsePercent, val => MeasuredBsePercent = val);
			_calibratedBse = new DoubleEncodedPercentage(() => CalibratedBsePercent, val => CalibratedBsePercent = val);
		}

		[ForeignKey("Guid")]
		public virtual BseCalibrationReference Reference
		{
			get { return m_Reference; }
			set
			{
				var self = this;
				if (Equals(m_Reference, value)) return;
				m_Reference = value;
				self.RaisePropertyChanged();
			}
		}

		public virtual DateTime MeasuredDate
		{
			get => m_MeasuredDate;
			set
			{
				if (m_MeasuredDate == value) return;
				m_MeasuredDate = value;
				RaisePropertyChanged();
			}
		}

		public virtual double MeasuredBsePercent
		{
			get => m_MeasuredBsePercent;
			private set
			{
				var self = this;
				if (m_MeasuredBsePercent == value) return;
				m_MeasuredBsePercent = value;
				self.RaisePropertyChanged();
			}
		}

		public virtual double CalibratedBsePercent
		{
			get => m_CalibratedBsePercent;
			private set
			{
				var self = this;
				if (m_CalibratedBsePercent == value) return;
				m_CalibratedBsePercent = value;
				self.RaisePropertyChanged();
			}
		}

		[NotMapped]
		public DoubleEncodedPercentage MeasuredBse => _measuredBse;

		[NotMapped]
		public DoubleEncodedPercentage CalibratedBse => _calibratedBse;

		public override string ToString()
		{
			// Both sides print in 8-bit form even for entries created from 16-bit values; a null
			// Reference leaves the name and the default value empty.
			return $"{Reference?.Name}: [{MeasuredBse.As8Bit}] -> [{CalibratedBse.As8Bit}] ([{Reference?.Value.As8Bit}] default)";
		}


		[NotMapped]
		private readonly DoubleEncodedPercentage _measuredBse;

		[NotMapped]
		private readonly DoubleEncodedPercentage _calibratedBse;


		private BseCalibrationReference m_Reference;


		private DateTime m_MeasuredDate;


		private double m_MeasuredBsePercent;


		private double m_CalibratedBsePercent;
	}
}
