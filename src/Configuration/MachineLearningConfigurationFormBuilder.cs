using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;
using FendaVia.Influx.ScriptingEngine;
using Lordetro.Em2s.Configuration.Services;

namespace FendaVia.Influx.MachineLearning.Configuration;

[ExcludeFromCodeCoverage]
public class MachineLearningConfigurationFormBuilder : IConfiguratorFormMetadataBuilder
{
    /// <summary>
    /// Adds the AlgorithmSettings attached property to the scripting model form, titled by its
    /// display name.
    /// </summary>
    public void Configure(IConfiguratorFormMetadataService service)
    {
        ValidationHelper.IsNotNull(service);

        service.GetForm<ScriptingModel>()
               .AddAttachedProperty<AlgorithmSettings>(LocalizableString.FromResource(() => MachineLearningResources.AlgorithmSettings));
    }
}
