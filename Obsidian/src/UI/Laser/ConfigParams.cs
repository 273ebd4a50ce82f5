/*
 * Holds one laser configuration (LED type, overdrive and battery voltage) that can be copied with
 * chosen values overridden and compared against a LedConfig.
 */
using Obrivan.Core;
using Obrivan.Utils;
using Obsidian.Services;
using Obsidian.Solution;
using Obsidian.Utils;
using static Obrivan.Utils.ObjectExtensions ;

namespace Obsidian.UI.Laser
{
	public class ConfigParams : ObservableObject
	{
		private short _VBat;

		public ConfigParams()
		{
		}

		// create a copy, from which it's possible to overwrite some properties
		public ConfigParams(ConfigParams baseParams, LedType ledType = null, short? overdrive = null, short? vbat = null)
		{
			// A null argument keeps the base value, while a given one replaces it.
			LedType = ledType ?? baseParams.IfNotNull(b => b.LedType);

			Overdrive = overdrive ?? baseParams.IfNotNull(b => b.Overdrive);
			VBat = vbat ?? baseParams.IfNotNull(b => b.VBat);
		}

		public LedType LedType { get; private set; }

		public short Overdrive { get; private set; }

		public short VBat
		{
			get { return _VBat; }
			set
			{
				// Values outside 30 to 90 are dropped silently and the field keeps its prior
				// value, so a new copy given vbat 100 ends with VBat 0.
				if(value.Between(30, 90))
				{
					_VBat = value;
				}
			}
		}

		internal bool IsEqual(LedConfig ledConfig)
		{
			// Matches only when the overdrive, the battery voltage and the LED type's UID all
			// agree.
			return ledConfig.Overdrive == Overdrive
				   && ledConfig.VBat == VBat
				   && ledConfig.UID == LedType.IfNotNull(b => b.UID);
		}
	}
}
