using System.Globalization;
using Vortice;

namespace ObriVan.App.Gpu;

/// <summary>
/// The commands the parent writes to standard input, one a line (see GpuRecorderProcess.Send and
/// ContinuousRecorder's GPU lines): "crop l t r b", "rotate 0|1", "main brightness contrast
/// sharpness", "label visible l t r b brightness contrast", "remark 0|1", "stamp 0|1" and "quit".
/// </summary>
internal sealed partial class GpuRecorder
{
    void ReadCommands()
    {
        while (Console.In.ReadLine() is { } line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            var values = new float[words.Length - 1];
            var numbers = true;
            for (var i = 0; i < values.Length; i++)
                numbers &= float.TryParse(words[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
            if (!numbers || !Apply(words[0], values)) Report("ignored command: " + line);
        }
        // "quit", or the parent closed the input: the loops stop and Run returns.
        _stopping = true;
    }

    bool Apply(string command, float[] v)
    {
        lock (_settingsLock)
        {
            switch (command, v.Length)
            {
                case ("crop", 4):
                    _settings.Crop = new RawRect((int)v[0], (int)v[1], (int)v[2], (int)v[3]);
                    return true;
                case ("rotate", 1):
                    _settings.Rotated = v[0] != 0;
                    return true;
                case ("main", 3):
                    (_settings.Brightness, _settings.Gain, _settings.Sharpness) = (v[0], v[1], v[2]);
                    return true;
                case ("label", 7):
                    _settings.LabelVisible = v[0] != 0;
                    _settings.LabelRect = new RawRect((int)v[1], (int)v[2], (int)v[3], (int)v[4]);
                    (_settings.LabelBrightness, _settings.LabelGain) = (v[5], v[6]);
                    return true;
                case ("remark", 1):
                    _settings.RemarkVisible = v[0] != 0;
                    return true;
                case ("stamp", 1):
                    _settings.StampVisible = v[0] != 0;
                    return true;
                default:
                    return false;
            }
        }
    }
}
