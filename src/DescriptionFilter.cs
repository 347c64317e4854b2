using System;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Influx.MachineLearning;

/// <summary>
/// Class DescriptionFilter.
/// </summary>
/// <seealso cref="FendaVia.Influx.MachineLearning.EntityFilter" />
[DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.DescriptionFilter))]
public class DescriptionFilter : EntityFilter, IContextualValidatableObject
{
    /// <summary>
    ///     Gets or sets the description of assets.
    /// </summary>
    [DataMember]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Description))]
    [ConfigurationPersistable]
    public string Description { get; set; }

    #region Overrides of EntityFilter

    /// <inheritdoc />
    public override bool Filter(IEntityBase entity)
    {
        // Matching is a case-insensitive substring test, so "pump" matches "Feed Pump 2"; an asset
        // with no description is rejected.
        return entity.Description?.Contains(Description, StringComparison.InvariantCultureIgnoreCase) == true;
    }

    #endregion

    #region Implementation of IValidatableObject

    /// <inheritdoc />
    public void Validate(IObjectValidationContext context)
    {
        // Whitespace-only descriptions are rejected because an empty substring would match every
        // asset.
        if(string.IsNullOrWhiteSpace(Description))
        {
            context.AddError(MachineLearningResources.EmptyDescription);
        }
    }

    #endregion
}
