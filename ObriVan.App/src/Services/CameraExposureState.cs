/*
 * Camera exposure with its range and auto flag; Time shows Value as power-of-two seconds, 3 as
 * "8", -5 as "1/32".
 */
using System.Globalization;
using ObriVan.Core.Models;

namespace ObriVan.App.Services;

readonly record struct CameraExposureState(int Value, bool Automatic, int Minimum, int Maximum)
{
    public string Time =>
        Value >= 0 ? (1 << Value).ToString(CultureInfo.InvariantCulture) : "1/" + (1 << -Value);
}
