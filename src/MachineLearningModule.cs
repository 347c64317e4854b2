/*
 * Wires the machine learning feature into the application, depending on the Influx core and
 * scripting engine modules. OnInitialize registers configuration objects, a singleton entity, a
 * scripting auto configurator, AlgorithmSettings as an attached property of ScriptingModel, and
 * the configurator tree and form builders. Starting enables the machine learning indicators and
 * adds an entity event factory. Closing stops the custom services and the task manager, then
 * clears custom event definitions produced by algorithm extensions.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Module;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;
using FendaVia.Influx.MachineLearning.Events;
using FendaVia.Influx.MachineLearning.Indicators.Computation;
using FendaVia.Influx.Module;
using FendaVia.Influx.ScriptingEngine;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.Modularity;
using System.Diagnostics.CodeAnalysis;

namespace FendaVia.Influx.MachineLearning;

[ModuleDependency(typeof(InfluxCoreModule))]
[ModuleDependency(typeof(ScriptingEngineModule))]
[IgnoreLicenseCheck]
[ExcludeFromCodeCoverage]
public class MachineLearningModule : InfluxModule
{
	protected override void OnInitialize(RuntimeInitializationContext context)
	{
		base.OnInitialize(context);

		context.Features.Configurator(_ =>
		{
			// Entities found in this assembly are registered first, followed by the object types
			// listed by name.
			_.RegisterObjectEntitiesFromAssembly(GetType().Assembly);

			_.RegisterObject<AlgorithmEntry>();
			_.RegisterObject<TimeSeriesEntry>();
			_.RegisterObject<RawRainTimeSeriesEntry>();
			_.RegisterObject<ClosestEntityEntry>();
			_.RegisterObject<AdvancedScalarTimeSeriesEntry>();
			_.RegisterObject<ResourceLevelMeterFilter>();
			_.RegisterObject<MachineLearningSynchronizableEntity>();
			_.RegisterObject<ScalarIndicatorDefinition>();
			_.RegisterObject<InstantIndicatorDefinition>();
			_.RegisterObject<ComputationBase>();
			_.RegisterObject<StandardAggregation>();
			_.RegisterObject<CountAggregation>();
			_.RegisterObject<EntityFilter>();
			_.RegisterObject<DescriptionFilter>();

			_.RegisterSingletonEntity<Entities.MachineLearningIndicators>();
			_.RegisterAutoConfigurator<ScriptingAutoConfigurator>();
			// Closing relies on this attachment to read AlgorithmSettings back from each
			// ScriptingModel.
			_.RegisterAttachedProperty<ScriptingModel, AlgorithmSettings>();

			_.RegisterConfiguratorTreeBuilder<MachineLearningConfigurationTreeBuilder>();

			_.RegisterConfiguratorFormMetadataBuilder<Configuration.MachineLearningConfigurationFormBuilder>();
		});
	}

	public override void Starting(IExecutionApplicationModuleStartingContext context)
	{
		base.Starting(context);

		context.WithMachineLearningIndicators();

		// Extend the event manager capabilities
		context.GetService<IEventManagerConfiguration>().RegisterEntityEventFactory(new MachineLearningEvent());
	}


	public override void Closing(IExecutionApplicationModuleClosingContext context)
	{
		base.Closing(context);

		// Stops the services
		context.GetService<Influx.Em2sExtensions.Lifecycle.ICustomServicesManager>().StopAll();

		// Stops the task manager
		context.GetService<ITaskManager>().Stop();


		// Unregister the custom special events
		var allCustomEvents = new List<Guid>();
		// Scripts without AlgorithmSettings are dropped by SelectNonNull.
		var allAlgorithms = context.EntityStore.GetEntities<ScriptingModel>().SelectNonNull(script => script.GetAttachedProperty<AlgorithmSettings>())
			.ToArray();
		foreach (var algorithmSettings in allAlgorithms)
		{
			// The Where is deferred, so it is evaluated once by Any and again by the foreach.
			var extensions = algorithmSettings.Extensions.Where(extension => extension.CanGenerateEvent);
			if (extensions.Any())
			{
				foreach (var extension in extensions)
				{
					var definitions = extension.CreateEventDefinition();
					allCustomEvents.AddRange(definitions.Select(definition => definition.Id));
				}

				// The list accumulates across algorithms, so each call passes ids gathered so far.
				// For example, with algorithm A yielding a1 and B yielding b1, the calls receive
				// {a1} and then {a1, b1}. No call is made if no extension can generate events.
				EventDefinition.ClearCustomEventDefinitionRegistration(allCustomEvents);
			}
		}
	}
}
