/*
 * Reports a dewar's refrigerant level, remaining time and DewarId through IDewar. Each getter runs
 * inside COMUtils.Try with DewarException and an OverrideCOMMessage callback that names the
 * member. Subclasses call RaiseRefrigerantLevelChanged when they have a new level. The event is
 * then handed to the platform's event dispatcher rather than raised directly on the caller.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.IOM4;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Base
{
	public abstract class DewarBase<TIOMILevelDewar> : DisposableObjectBase, IDewar
		where TIOMILevelDewar : class
	{
		protected abstract double RefrigerantLevel { get; }

	protected abstract double RemainingTime { get; }

	protected abstract DewarId Type { get; }

		/// <summary>
		/// Private backing event; outside code subscribes only through the explicit
		/// IDewar.OnRefrigerantLevelChanged accessors further down.
		/// </summary>
		private event EventHandler<Rendario.EventArgs<double>> OnRefrigerantLevelChanged;

		protected IPlatformAccess PlatformAccess { get; }
		protected IInstrument Instrument { get; }
		protected TIOMILevelDewar IOMLevelDewar { get; }

		protected DewarBase(IDisposeStack disposeStack,
			IPlatformAccess platformAccess, IInstrument instrument, TIOMILevelDewar iomLevelDewar)
			: base(disposeStack)
		{
			PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
			Instrument = instrument.ThrowWhenNull(nameof(instrument));
			IOMLevelDewar = iomLevelDewar.ThrowWhenNull(nameof(iomLevelDewar));
		}

		protected void RaiseRefrigerantLevelChanged(double value)
		{
			// The value is captured at the time of posting, but the handler list is read only when
			// the dispatcher runs the lambda. Handlers that are added or removed in between
			// therefore decide who is notified.
			PlatformAccess.EventDispatcher.Post(() => OnRefrigerantLevelChanged?.Invoke(this, new Rendario.EventArgs<double>(value)));
		}

		event EventHandler<Rendario.EventArgs<double>> IDewar.OnRefrigerantLevelChanged
		{
			add => OnRefrigerantLevelChanged += value;
			remove => OnRefrigerantLevelChanged -= value;
		}

		double IDewar.RefrigerantLevel =>
			COMUtils.Try(() => RefrigerantLevel, typeof(DewarException), x => x.OverrideCOMMessage(nameof(IDewar.RefrigerantLevel)));

		double IDewar.RemainingTime =>
			COMUtils.Try(() => RemainingTime, typeof(DewarException), x => x.OverrideCOMMessage(nameof(IDewar.RemainingTime)));

		DewarId IDewar.Type =>
			COMUtils.Try(() => Type, typeof(DewarException), x => x.OverrideCOMMessage(nameof(IDewar.Type)));
	}
}
