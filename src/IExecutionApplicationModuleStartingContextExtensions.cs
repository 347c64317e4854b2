/*
 * Registers, at module start, the indicators produced by the machine learning indicator
 * definitions kept in the entity store's singleton. Each definition is expanded into indicators
 * with the model metadata service, and every indicator it yields is handed to the indicator
 * manager.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.MachineLearning.Entities;

namespace FendaVia.Influx.MachineLearning
{
    /// <summary>
    /// Context extensions methods for <see cref="IExecutionApplicationModuleStartingContext"/>.
    /// </summary>
    public static class IExecutionApplicationModuleStartingContextExtensions
    {
        /// <summary>
        /// Sets the machine learning indicator from the indicator definition.
        /// </summary>
        /// <param name="context">The context.</param>
        public static void WithMachineLearningIndicators(this IExecutionApplicationModuleStartingContext context)
        {
            MachineLearningIndicators machineLearningIndicators = context.EntityStore.GetSingleton<MachineLearningIndicators>();
            IIndicatorManager indicatorManager = context.GetService<IIndicatorManager>();

            var modelMetadata = context.GetService<IModelMetadata>();
            foreach(IndicatorDefinition indicatorDefinition in machineLearningIndicators.Definitions)
            {
                // A single definition can yield several indicators or none, and they are
                // registered in the order the definitions appear.
                foreach(Indicator indicator in indicatorDefinition.ToIndicators(modelMetadata))
                {
                    indicatorManager.Register(indicator);
                }
            }
        }
    }
}
