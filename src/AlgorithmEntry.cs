/*
 * Base for the algorithm extensions attached to a scripting model. Each entry must enrich the
 * entities it receives during auto-configuration. By default an entry neither generates, defines
 * nor registers events, so event-producing subclasses override CanGenerateEvent,
 * CreateEventDefinition and RegisterEvent together.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FendaVia.Influx.Events;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.MachineLearning;

[DataContract(Name = "AlgorithmEntry", Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.AlgorithmEntry))]
public abstract class AlgorithmEntry
{
    public abstract void EnrichEntities(EntityBase[] entities,
                                        IAutoConfigurationVersionContext autoConfigurationVersionContext);

    public virtual bool CanGenerateEvent => false;

    public virtual IEnumerable<EventDefinition> CreateEventDefinition()
    {
        return Array.Empty<EventDefinition>();
    }

    public virtual void RegisterEvent(EntityBase entity, IExecutionEntityStore store, IEnumerable<EventDefinition> eventDefinitions, IEntityEventDependencies dependencies)
    {
    }
}
