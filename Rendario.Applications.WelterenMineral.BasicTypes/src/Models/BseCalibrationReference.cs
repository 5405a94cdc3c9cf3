/*
 * Describes a calibration reference material by name, chemical formula, mean atomic number and
 * calibrated BSE percentage, and exposes that percentage through a DoubleEncodedPercentage view.
 * All property setters are private, so values come either from the persistence layer or from the
 * test factory. Each setter raises a change notification only when the value differs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
	[Table("BseCalibrationReferences")]
	public class BseCalibrationReference : DataModelValidationBase
	{
		[Obsolete]
		public BseCalibrationReference()
		{
			// The setter delegate ignores its argument, so writes through Value leave
			// CalibratedBsePercent unchanged, while reads always see the current property.
			_bse = new DoubleEncodedPercentage(() => CalibratedBsePercent, val => { });
		}

		/// <summary>
		/// The object initializer can reach the private setters only because this factory is a
		/// member of the class itself.
		/// </summary>
		[Obsolete]
		public static BseCalibrationReference CreateForUnitTestsAndDontUseDirectlyBecauseThisIsSupposedToBeImmutable(string name, string formula, double meanZ, double calibratedPercent)
	    {
		    return new BseCalibrationReference
		    {
			    Name = name,
			    ChemicalFormula = formula,
			    MeanAtomicNumber = meanZ,
			    CalibratedBsePercent = calibratedPercent
		    };
	    }

		public virtual string Name
		{
			get => m_Name;
			private set
			{
				var self = this;
				// Ordinal comparison means that a change of letter case alone counts as a new
				// value and raises the notification.
				if (string.Equals(m_Name, value, StringComparison.Ordinal)) return;
				m_Name = value;
				self.RaisePropertyChanged();
			}
		}

		public virtual string ChemicalFormula
		{
			get => m_ChemicalFormula;
			private set
			{
				var self = this;
				if (string.Equals(m_ChemicalFormula, value, StringComparison.Ordinal)) return;
				m_ChemicalFormula = value;
				self.RaisePropertyChanged();
			}
		}

		public virtual double MeanAtomicNumber
		{
			get => m_MeanAtomicNumber;
			private set
			{
				var self = this;
				if (m_MeanAtomicNumber == value) return;
				m_MeanAtomicNumber = value;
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
		public DoubleEncodedPercentage Value => _bse;

		public override string ToString()
		{
			return $"{Name}: {ChemicalFormula} - [{Value.As8Bit}]";
		}

		[NotMapped]
		private readonly DoubleEncodedPercentage _bse;

		private string m_Name;
		private string m_ChemicalFormula;
		private double m_MeanAtomicNumber;
		private double m_CalibratedBsePercent;
	}
}
