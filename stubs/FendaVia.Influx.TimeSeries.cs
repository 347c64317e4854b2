// Stand-in of the host platform: the model data source.
using System.Runtime.Serialization;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.TimeSeries;

/// <summary>
/// A series fed by a model.
/// </summary>
[DataContract]
public class ModelScalarDataSource : ScalarDataSource
{
}
