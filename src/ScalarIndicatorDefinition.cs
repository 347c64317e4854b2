/*
 * Creates one ScalarIndicator for each configured entity type, throwing on a type the metadata
 * does not know, as GetClrTypes does. Its callback runs the shared InitializeComputer and computes
 * through IScalarIndicatorComputer. The callback then marks every non-missing result sample as
 * valid.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Indicators;
using System.Runtime.Serialization;

namespace FendaVia.Influx.MachineLearning;

[DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.ScalarIndicatorDefinition))]
public class ScalarIndicatorDefinition : IndicatorDefinition
{
	public override IEnumerable<Indicator> ToIndicators(IModelMetadata modelMetadata)
	{
		foreach (var entityType in EntityTypes)
		{
			var typeMetadata = modelMetadata.GetTypeMetadata(entityType);
			if (typeMetadata == null)
			{
				throw new NotSupportedException($"{entityType} has not been found in the application metadata");
			}

			var indicator = ScalarIndicator.Create(typeMetadata.ClrType, Identifier, LocalizableString.FromString(Name), Quantity, async (instance, context) =>
			{
				// Only InfluxEntity instances are handled; others throw when computed.
				if (instance is not InfluxEntity entity)
				{
					throw new NotSupportedException();
				}

				var indicatorBuilder = ScalarIndicatorContextBuilder.Create(context);
				var builder = InitializeComputer(indicatorBuilder, context, entity);

				var resultSample = await context.ServiceProvider.GetService<IScalarIndicatorComputer>().ComputeAsync(builder.BuildIndicatorContext());

				return DuplicateWithValidState(resultSample);
			});

			indicator.DefaultAggregationPeriod = base.DefaultAggregationPeriod;
			yield return indicator;
		}
	}

	/// <summary>
	/// Missing samples pass through unchanged, while each other sample is duplicated with validity
	/// set to true. Results therefore read as valid even when AllowInvalidValuesForComputation let
	/// invalid inputs contribute. The method is lazy, so each enumeration of the result duplicates
	/// the samples again.
	/// </summary>
	private static IEnumerable<DataSample<Double>> DuplicateWithValidState(IEnumerable<DataSample<Double>> samples)
	{
		foreach (var sample in samples)
		{
			if (sample.IsMissing)
			{
				yield return sample;
			}
			else
			{
				yield return sample.DuplicateWithValidity(true);
			}
		}
	}
}
