/*
 * Adds a container node for machine-learning synchronizable entities directly under the
 * configuration tree's system node. The node's display name is resolved from a resource, and its
 * name is that resource's current text.
 */
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using FendaVia.Influx.Configuration;

namespace FendaVia.Influx.MachineLearning;

[ExcludeFromCodeCoverage]
public class MachineLearningConfigurationTreeBuilder : IConfigurationTreeServiceBuilder
{

    public void Configure(IConfigurationTreeService service)
    {
        ValidationHelper.IsNotNull(service);

        // The system node's id becomes the parent of the new container node.
        NodeContainerNode rootNode = service.GetSystemNode();

        // ML entities
        var containerNode =
            EntityContainerNode.Create<MachineLearningSynchronizableEntity>()
                .WithDisplayName(LocalizableString.FromResource(() => MachineLearningResources.LabelMachineLearningEntity))
                .WithName(MachineLearningResources.LabelMachineLearningEntity)
                .Build();

        service.AddNode(containerNode, rootNode.Id);
    }
}
