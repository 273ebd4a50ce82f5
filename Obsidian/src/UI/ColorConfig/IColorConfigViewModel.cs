/*
 * View model for the color configuration dialog. It holds the LED type, the configuration and a
 * list of intensities.
 */
using Obrivan.Core;
using Obsidian.Services;
using Obsidian.Solution;
using System;
using System.Collections.Generic;

namespace Obsidian.UI.ColorConfig
{
    public interface IColorConfigViewModel : IDialogViewModel
    {
        LedType LedType { get; set; }

        LedConfig LedConfig { get; set; }

        IEnumerable<LedIntensity> Intensities { get; set; }

        /// <summary>
        /// This getter and setter pair lets the dialog read and write one chosen byte of each
        /// LedIntensity.
        /// </summary>
        Func<LedIntensity, byte> IntensityGetter { get; set; }
        Action<LedIntensity, byte> IntensitySetter { get; set; }
        bool IsColorFidelity { get; set; }
    }
}
