/*
 * Backs a dialog that edits one LED's channel intensities. Channels pairs each entry of
 * Intensities with a channel of LedType and reads its starting byte through IntensityGetter. The
 * caller must set LedType, Intensities, IntensityGetter and IntensitySetter before Channels is
 * first read, because that list is built once and cached. ApplyColor previews the edited bytes on
 * the device through LedConfigurator, and PickColor fills them from a color dialog. Ok and Cancel
 * both switch the preview off and close the dialog, but only Ok passes the values to
 * IntensitySetter.
 */
using Obrivan.Core;
using Obrivan.UIComposition.Commanding;
using Obsidian.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Obsidian.Utils;
using Obrivan.Utils;
using Obrivan.CAL.Services;
using Obsidian.Solution;

namespace Obsidian.UI.ColorConfig
{
	internal class ColorConfigViewModel : ObservableObject, IColorConfigViewModel, IDialogViewModel
	{
		#region LedConfigurator

		/// <summary>
		/// Every command that sends bytes to the device goes through this, so it must be set before
		/// any of them runs.
		/// </summary>
		[Service]
		public LedConfigurator LedConfigurator { get; set; }

		#endregion

		public ColorConfigViewModel( IObjectInitializationService initSvc)
		{
			initSvc.Initialize(this);
		}

		#region Channels

		private IEnumerable<ChannelValue> _Channels;

		void OnChannelValueChanged(ChannelValue c)
			=> IntensitySetter(c.Intensity, c.Value);

		public IEnumerable<ChannelValue> Channels
		{
			get
			{
				if (_Channels != null)
					return _Channels;

				// Zip stops at the shorter sequence, so with 4 intensities and 3 channels only 3
				// rows exist and the fourth intensity is never edited.
				_Channels = Intensities.Zip(LedType.Channels, (i, c) => new ChannelValue
																		{
																			ConfigChannel = c,
																			Intensity = i,
																			Value = IntensityGetter(i)
																		})
									   .ToList();

				return _Channels;
			}
		}

		#endregion Channels

		public bool IsColorFidelity { get; set; } = false;

		public LedType LedType { get; set; }

		public LedConfig LedConfig { get; set; }

		public IEnumerable<LedIntensity> Intensities { get; set; }

		public Func<LedIntensity, byte> IntensityGetter { get; set; }

		public Action<LedIntensity, byte> IntensitySetter { get; set; }

		/// <summary>
		/// Each read of this property builds a new command object.
		/// </summary>
		public IManagedCommand Ok
			=> new ManagedCommand
			   {
				   CanExecuteHandler = _ => true,
				   ExecuteHandler = async _ =>
				   {
					   // The edited bytes are written back only here; Cancel skips this step, so
					   // the caller's stored values stay unchanged.
					   Channels.ForEach(OnChannelValueChanged);
					   // One zero per channel turns the preview off before the dialog closes.
					   await LedConfigurator.SetColor(LedType.Channels.Select(c => (byte) 0));
					   EventInvokers.RaiseIfExits(RequestCloseEvent, this, new RequestCloseEventArgs(true));
				   }
			   };

		public IManagedCommand Cancel
			=> new ManagedCommand
			   {
				   CanExecuteHandler = _ => true,
				   ExecuteHandler = async _ =>
				   {
					   await LedConfigurator.SetColor(LedType.Channels.Select(c => (byte) 0));
					   EventInvokers.RaiseIfExits(RequestCloseEvent, this, new RequestCloseEventArgs(false));
				   }
			   };

		public IManagedCommand PickColor
			=> new ManagedCommand
			   {
				   CanExecuteHandler = _ => LedType.Channels.Count() >= 3,
				   ExecuteHandler = _ =>
				                    {
					                    // The dialog opens on the color that the current bytes
					                    // produce at the configured battery voltage.
					                    var color = LedType.GetColor(Channels.Select(c => c.Value),
					                                                 LedConfigurator.ConfiguredVBat,
					                                                 IsColorFidelity);

					                    var dialog = new System.Windows.Forms.ColorDialog { Color = color.ToWinFormsColor() };
					                    // Closing the dialog in any way other than OK leaves every
					                    // channel byte as it was.
					                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
						                    return;

					                    // One setter per row, in Channels order, lets
					                    // LedType.SetColor write each channel's byte, and the
					                    // Value setter raises a change notification for bound
					                    // controls.
					                    var colorSetters = Channels.Select(c => new Action<byte>(v => c.Value = v));
					                    LedType.SetColor(dialog.Color.ToWpfColor(), colorSetters, LedConfigurator.ConfiguredVBat, IsColorFidelity);
				                    }
			   };

		public IManagedCommand ApplyColor
			=> new ManagedCommand
			   {
				   CanExecuteHandler = x => true,
				   ExecuteHandler = async x =>
				                    {
					                    // Sends the current bytes to the device without storing
					                    // them, since only Ok stores them.
					                    await LedConfigurator.SetColor(Channels.Select(b => b.Value));
				                    }
			   };

		public bool DoCancelValidation()
			=> true;

		public bool DoValidation()
			=> true;

		public event EventHandler<RequestCloseEventArgs> RequestCloseEvent;
		public Func<bool> Validate { get; set; }
	}

	public class ChannelValue : ObservableObject
	{
		private byte _Value;

		/// <summary>
		/// Built once and shared by every instance to raise the Value change notification.
		/// </summary>
		public static PropertyChangedEventArgs ValueEventArgs = ReflectionUtils.GetPropertyChangedEventArgs<ChannelValue, byte>(_ => _.Value);

		public Channel ConfigChannel { get; set; }

		public byte Value
		{
			get { return _Value; }
			set { SetProperty(ref _Value, value, ValueEventArgs); }
		}

		public LedIntensity Intensity { get; set; }
	}
}
