/*
 * Translates vacuum-system values from the vendor COM interop enums into the application's
 * interface enums, and the dewar id in both directions. Every method is a single switch: listed
 * values map to a fixed result, and anything else throws ArgumentOutOfRangeException instead of
 * falling back to a default. ToOmpVacuumStatus is the only method that takes a second input. For
 * an Off vacuum it reads the holder insertion cycle's state and passes it to MapVacuumOffState.
 * The class has no fields, so the methods share no state and can be called in any order.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;
using IomVacuumRCW;

namespace TemApp.OneOmp.IOM4.Extensions
{
	public static class VacuumConversions
	{
		/// <summary>
		/// Unlisted dewar ids throw ArgumentOutOfRangeException.
		/// </summary>
		public static DewarId ToOmpDewarId(this enDewarId dewarId)
		{
		    // Unknown is an accepted input that maps to DewarId.Unknown rather than an error; only
		    // values outside these five throw. For example, enDewarId_Camera_Secondary returns
		    // DewarId.Camera_Secondary.
		    switch (dewarId)
		    {
                case enDewarId.enDewarId_Unknown:
                {
                    return DewarId.Unknown;
                }

                case enDewarId.enDewarId_Column_Single:
                {
                    return DewarId.Column_Single;
                }

                case enDewarId.enDewarId_Camera_Primary:
                {
                    return DewarId.Camera_Primary;
                }

                case enDewarId.enDewarId_Column_DualTop:
                {
                    return DewarId.Column_DualTop;
                }

                case enDewarId.enDewarId_Camera_Secondary:
                {
                    return DewarId.Camera_Secondary;
                }

                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(dewarId), dewarId, null);
                }
            }
		}

		/// <summary>
		/// Inverse of ToOmpDewarId for the same five values; unlisted ids throw.
		/// </summary>
		public static enDewarId ToIomDewarId(this DewarId dewarId)
		{
		    // The cases mirror ToOmpDewarId one for one, so converting any of the five ids there
		    // and back returns the starting value. DewarId.Unknown converts back to the vendor
		    // Unknown rather than throwing.
		    switch (dewarId)
		    {
                case DewarId.Unknown:
                {
                    return enDewarId.enDewarId_Unknown;
                }

                case DewarId.Column_Single:
                {
                    return enDewarId.enDewarId_Column_Single;
                }

                case DewarId.Camera_Primary:
                {
                    return enDewarId.enDewarId_Camera_Primary;
                }

                case DewarId.Column_DualTop:
                {
                    return enDewarId.enDewarId_Column_DualTop;
                }

                case DewarId.Camera_Secondary:
                {
                    return enDewarId.enDewarId_Camera_Secondary;
                }

                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(dewarId), dewarId, null);
                }
            }
		}

		/// <summary>
		/// The column level always maps to the single column dewar, never to the dual top one;
		/// unlisted levels throw.
		/// </summary>
		public static enDewarId ToIomDewarId(this RefrigerantLevels refrigerantLevel)
		{
			// Only three levels are listed. No refrigerant level produces enDewarId_Unknown or
			// enDewarId_Column_DualTop, so a dewar id derived here and passed to ToOmpDewarId
			// never yields those two values.
			switch (refrigerantLevel)
			{
				case RefrigerantLevels.Level_Column:
				{
					return enDewarId.enDewarId_Column_Single;
				}

				case RefrigerantLevels.Level_Camera_Primary:
				{
					return enDewarId.enDewarId_Camera_Primary;
				}

				case RefrigerantLevels.Level_Camera_Secondary:
				{
					return enDewarId.enDewarId_Camera_Secondary;
				}

				default:
				{
					throw new ArgumentOutOfRangeException(nameof(refrigerantLevel), refrigerantLevel, null);
				}
			}
		}

		/// <summary>
		/// Off is refined by the holder insertion cycle when there is one; Backup and Vent count as
		/// Off, all On states as On, and Unknown as Unavailable.
		/// </summary>
		public static VacuumStatus ToOmpVacuumStatus(this enVacuumState vacuumState, coHolderInsertionCycle iomHolderInsertionCycle)
		{
		    switch (vacuumState)
		    {
                // This is the only case whose result depends on the second argument. For example,
                // Off with a cycle in ChangingHolder returns On through MapVacuumOffState. Off
                // with a cycle in any other state returns Off.
                case enVacuumState.enVacuumState_Off:
                {
                    // With no insertion cycle object the vacuum is simply Off.
                    return iomHolderInsertionCycle is null
                        ? VacuumStatus.Off
                        : MapVacuumOffState(iomHolderInsertionCycle.State);
                }

                // Backup and Vent return Off without reading the insertion cycle. A holder change
                // during these states is therefore still reported as Off, unlike the plain Off
                // case above.
                case enVacuumState.enVacuumState_Backup:
                case enVacuumState.enVacuumState_Vent:
                {
                    return VacuumStatus.Off;
                }

                // The three On variants collapse into one status, so callers cannot tell from the
                // result whether or which pumps are running.
                case enVacuumState.enVacuumState_On_Pumps:
                case enVacuumState.enVacuumState_On_NoPump:
                case enVacuumState.enVacuumState_On_Turbo:
                {
                    return VacuumStatus.On;
                }

                // Unknown maps to Unavailable instead of throwing, so a vacuum that cannot report
                // its state still yields a usable status. Only values missing from this switch
                // throw.
                case enVacuumState.enVacuumState_Unknown:
                {
                    return VacuumStatus.Unavailable;
                }

                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(vacuumState), vacuumState, null);
                }
            }
		}

		/// <summary>
		/// While a holder is being changed, an Off vacuum state is reported as On; any other
		/// insertion state stays Off.
		/// </summary>
		public static VacuumStatus MapVacuumOffState(this enHolderInsertionState state)
		{
			// Only the exact ChangingHolder value counts. Every other insertion state, listed or
			// not, gives Off without throwing, unlike the switch-based methods in this class.
			var isChangingHolder = state == enHolderInsertionState.enHolderInsertionState_ChangingHolder;

			return isChangingHolder
				? VacuumStatus.On
				: VacuumStatus.Off;
		}

		/// <summary>
		/// Unlisted valve states throw ArgumentOutOfRangeException.
		/// </summary>
		public static ValveState ToOmpValveState(this enColumnValvesState valvesState)
		{
		    // CloseByUser stays separate from Close, so callers can still tell a valve closed by
		    // the user from one closed otherwise.
		    switch (valvesState)
		    {
                case enColumnValvesState.enColumnValvesState_Close:
                {
                    return ValveState.Close;
                }

                case enColumnValvesState.enColumnValvesState_Open:
                {
                    return ValveState.Open;
                }

                case enColumnValvesState.enColumnValvesState_CloseByUser:
                {
                    return ValveState.CloseByUser;
                }

                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(valvesState), valvesState, null);
                }
            }
		}

		/// <summary>
		/// The mapping is not name for name: PendingAuto becomes Cancelled and User becomes Ready.
		/// </summary>
		public static BufferCycleState ToOmpBufferCycleState(this enBufferCycleState bufferCycleState)
		{
            // Finalising, Locked and Running map by name. Only PendingAuto and User are renamed,
            // and any other value throws.
            switch (bufferCycleState)
            {
                case enBufferCycleState.enBufferCycleState_Finalising:
                {
                    return BufferCycleState.Finalising;
                }

                case enBufferCycleState.enBufferCycleState_Locked:
                {
                    return BufferCycleState.Locked;
                }

                case enBufferCycleState.enBufferCycleState_PendingAuto:
                {
                    return BufferCycleState.Cancelled;
                }

                case enBufferCycleState.enBufferCycleState_User:
                {
                    return BufferCycleState.Ready;
                }

                case enBufferCycleState.enBufferCycleState_Running:
                {
                    return BufferCycleState.Running;
                }

                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(bufferCycleState), bufferCycleState, null);
                }
            }
		}

		/// <summary>
		/// Unlisted gauge states throw ArgumentOutOfRangeException.
		/// </summary>
		public static GaugeState ToOmpGaugeState(this enGaugeState gaugeState)
		{
		    // The five gauge states map by name. NoReading and Off stay distinct results, so a
		    // gauge that is on but has no reading is not reported as off.
		    switch (gaugeState)
		    {
		        case enGaugeState.enGaugeState_Initializing:
		        {
		            return GaugeState.Initializing;
		        }

		        case enGaugeState.enGaugeState_NoReading:
		        {
		            return GaugeState.NoReading;
		        }

		        case enGaugeState.enGaugeState_Off:
		        {
		            return GaugeState.Off;
		        }

		        case enGaugeState.enGaugeState_TooHigh:
		        {
		            return GaugeState.TooHigh;
		        }

		        case enGaugeState.enGaugeState_On:
		        {
		            return GaugeState.On;
		        }

                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(gaugeState), gaugeState, null);
                }
            }
		}

		/// <summary>
		/// Unlisted trip intervals throw ArgumentOutOfRangeException.
		/// </summary>
		public static TripInterval ToOmpTripInterval(this enTripInterval tripInterval)
		{
            // Off and Manual are separate inputs and stay separate outputs. Hour, Day and Week map
            // by name.
            switch (tripInterval)
            {
                case enTripInterval.enTripInterval_Manual:
                {
                    return TripInterval.Manual;
                }

                case enTripInterval.enTripInterval_Hour:
                {
                    return TripInterval.Hour;
                }

                case enTripInterval.enTripInterval_Day:
                {
                    return TripInterval.Day;
                }

                case enTripInterval.enTripInterval_Week:
                {
                    return TripInterval.Week;
                }

                case enTripInterval.enTripInterval_Off:
                {
                    return TripInterval.Off;
                }

                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(tripInterval), tripInterval, null);
                }
            }
		}

		/// <summary>
		/// Null and Unknown stay separate states; unlisted values throw.
		/// </summary>
		public static AirlockTMPState ToOmpAirlockTMPState(this enAirlockTMPState airlockTMPState)
		{
            // Each of the five states maps to the value of the same name. Null is an accepted
            // input here, not a missing value, so it does not throw.
            switch (airlockTMPState)
            {
                case enAirlockTMPState.enAirlockTMPState_Null:
                {
                    return AirlockTMPState.Null;
                }

                case enAirlockTMPState.enAirlockTMPState_Off:
                {
                    return AirlockTMPState.Off;
                }

                case enAirlockTMPState.enAirlockTMPState_Up:
                {
                    return AirlockTMPState.Up;
                }

                case enAirlockTMPState.enAirlockTMPState_Running:
                {
                    return AirlockTMPState.Running;
                }

                case enAirlockTMPState.enAirlockTMPState_Unknown:
                {
                    return AirlockTMPState.Unknown;
                }

                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(airlockTMPState), airlockTMPState, null);
                }
            }
		}
	}
}
