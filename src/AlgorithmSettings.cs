/*
 * Attached property of a scripting model that drives its auto-configuration. It holds a text
 * filter, matched case-insensitively against entity descriptions, and the list of algorithm
 * entries that enrich every entity matching that filter.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.ScriptingEngine;
using Lordetro.Em2s.Application.Entities;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.MachineLearning;

[DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.AlgorithmSettings))]
public class AlgorithmSettings : InfluxAttachedProperty<ScriptingModel>
{
    /// <summary>
    /// A null or whitespace filter matches no entity, so the model's extensions are never run.
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.TagFilter))]
    public string TagFilter { get; set; }

    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.AlgorithmExtensions))]
    public IList<AlgorithmEntry> Extensions { get; set; }

    public AlgorithmSettings()
    {
        // Starts as an empty list, so a newly created settings object can be enumerated without a
        // null check.
        Extensions = new List<AlgorithmEntry>();
    }
}
