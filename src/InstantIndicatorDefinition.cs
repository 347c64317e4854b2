/*
 * Adds a third stage, a result computer, after the samples and series computers that the base
 * class configures. For each resolved CLR type it creates an InstantIndicator whose callback runs
 * InitializeComputer and then AssignResultComputer. The callback computes through the
 * IInstantIndicatorComputer taken from the service provider and returns the value as a single
 * named value labelled with Name.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.MachineLearning.Indicators.Computation;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.MachineLearning;

[DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.InstantIndicatorDefinition))]
public class InstantIndicatorDefinition : IndicatorDefinition
{
	/// <summary>
	/// The computer used to computed the instant result
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.ResultComputer))]
	[ConfigurationPersistable]
	[Required]
	public ComputationBase ResultComputer { get; set; }

	/// <summary>
	/// As an iterator, this method runs lazily: an unknown entity type only throws when the
	/// sequence is enumerated.
	/// </summary>
	public override IEnumerable<Indicator> ToIndicators(IModelMetadata modelMetadata)
	{
		var clrTypes = GetClrTypes(modelMetadata);

		foreach (var clrType in clrTypes)
		{
			var indicator = InstantIndicator.Create(clrType, Identifier, LocalizableString.FromString(Name), Quantity, async (instance, context) =>
			{
				// Only InfluxEntity instances can be computed; any other instance throws at
				// compute time.
				if (instance is not InfluxEntity entity)
				{
					throw new NotSupportedException();
				}

				var builder = InstantIndicatorContextBuilder.Create(context);
				var newBuilder = InitializeComputer(builder, context, entity);

				var indicatorContext = AssignResultComputer(newBuilder).BuildIndicatorContext();

				var sample = await context.ServiceProvider.GetService<IInstantIndicatorComputer>().ComputeAsync(indicatorContext);

				return DoubleNamedValue.Create(Name, sample).AsEnumerable();
			});

			// Each indicator gets the definition's period, the one-hour default unless it has been
			// configured.
			indicator.DefaultAggregationPeriod = base.DefaultAggregationPeriod;
			yield return indicator;
		}
	}

	/// <summary>
	/// Called inside the compute callback, so an unsupported ResultComputer surfaces only when an
	/// indicator is computed, not when indicators are created.
	/// </summary>
	private InstantIndicatorContextBuilder AssignResultComputer(InstantIndicatorContextBuilder indicatorBuilder)
	{
		if (this.ResultComputer is StandardAggregation aggregation)
		{
			return indicatorBuilder.UseResultsComputer(aggregation.AggregationFunction);
		}
		else if (this.ResultComputer is CountAggregation count)
		{
			return indicatorBuilder.UseResultsComputer(count.GetComputeMethod());
		}

		throw new NotSupportedException("This result computer is not supported");
	}
}
