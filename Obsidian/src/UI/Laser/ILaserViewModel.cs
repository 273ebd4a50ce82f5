using System.Collections.Generic;
using Obrivan.UIComposition.Commanding;
using Obsidian.Services;
using Obsidian.Solution;

namespace Obsidian.UI.Laser
{
	/// <summary>
	/// The LED driver screen: LED type, overdrive and battery voltage, and the idle and impact pulses
	/// with their colours.
	/// </summary>
	public interface ILaserViewModel
	{
		IEnumerable<LedType> AllLedTypes { get; }

		LedType SelectedLedType { get; set; }

		LedType CurrentLedType { get; }

		short Overderive { get; set; }

		double VBat { get; set; }

		string MustApplyTemplate { get; }

		LedPulses Idle { get; }

		LedPulses Impact { get; }

		System.Windows.Media.Color IdleColorLow { get; }

		System.Windows.Media.Color IdleColorHigh { get; }

		System.Windows.Media.Color ImpactColorLow { get; }

		System.Windows.Media.Color ImpactColorHigh { get; }

		IManagedCommand SetIdleHigh { get; }

		IManagedCommand SetIdleLow { get; }

		IManagedCommand SetImpactHigh { get; }

		IManagedCommand ApplyIdle { get; }

		IManagedCommand ApplyImpact { get; }

		IManagedCommand WriteLEDConfiguration { get; }
	}

	public interface ILaserView
	{
	}
}
