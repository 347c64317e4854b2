// Stand-in of the host platform: the data sources of rain areas.
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.Em2sExtensions.DataSources;

/// <summary>
/// Series of rain areas.
/// </summary>
public static class RainAreaExtensions
{
    public static ScalarTimeSeries? GetRawRainTimeSeries(this RainArea rainArea) => rainArea.RawRain.Instance;
}
