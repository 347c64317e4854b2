/*
 * Holds the persisted configuration of an indicator and the setup shared by its derived kinds for
 * turning that configuration into a computation. Derived classes implement ToIndicators by
 * resolving each configured entity type through the model metadata, as GetClrTypes does, and
 * registering an indicator whose compute callback calls InitializeComputer. InitializeComputer
 * first collects scalar time series from the entity's descendants, narrowed by the entity filters
 * and the configured property name. It then configures a sample filter and the samples and series
 * computers on the builder. The builder that the series computer step returns is what callers keep
 * building on.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Indicators;
using FendaVia.Influx.MachineLearning.Indicators.Filters;
using FendaVia.Influx.MachineLearning.Indicators.Computation;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.MachineLearning;

[DataContract(Name = "IndicatorDefinition", Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.IndicatorDefinition))]
public abstract class IndicatorDefinition
{
	/// <summary>
	/// The entity types.
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.EntityType))]
	[ConfigurationPersistable]
	public IList<string> EntityTypes { get; set; }

	/// <summary>
	/// The indicator Identifier
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Identifier))]
	[ConfigurationPersistable]
	public String Identifier { get; set; }

	/// <summary>
	/// The indicator Name
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Name))]
	[ConfigurationPersistable]
	public String Name { get; set; }

	/// <summary>
	/// The entity filters
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.EntityFilters))]
	[ConfigurationPersistable]
	public IList<EntityFilter> EntityFilters { get; set; }

	/// <summary>
	/// The scalar time series filters
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.ScalarValueFilters))]
	[ConfigurationPersistable]
	public IList<ConfigurationCondition> ScalarValueFilters { get; set; }

	/// <summary>
	/// True to consider all the sample for computation even the invalid ones
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.AllowInvalidValuesForComputation))]
	[ConfigurationPersistable]
	public Boolean AllowInvalidValuesForComputation { get; set; }

	/// <summary>
	/// The scalar time series name
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.TimeSeriesPropertyName))]
	[ConfigurationPersistable]
	public String TimeSeriesPropertyName { get; set; }

	/// <summary>
	/// The quantity
	/// </summary>
	public Quantity Quantity
	{
		// Quantity is not serialized itself; it reads and writes through QuantityReference, which
		// the constructor creates.
		get => this.QuantityReference.Instance;
		set => this.QuantityReference.Instance = value;
	}

	/// <summary>
	/// A private property persisted under the data member name "Quantity", so the reference is
	/// stored under the same name that the public property exposes.
	/// </summary>
	[DataMember(Name = "Quantity")]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Quantity))]
	[ConfigurationPersistable]
	private EntityReference<Quantity> QuantityReference { get; set; }

	/// <summary>
	/// The computer that is used to compute the time series sample
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.SamplesComputer))]
	[ConfigurationPersistable]
	[Required]
	public ComputationBase SamplesComputer { get; set; }

	/// <summary>
	/// The computer that is used to compute a scalar time series final value
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.SeriesComputer))]
	[ConfigurationPersistable]
	[Required]
	public ComputationBase SeriesComputer { get; set; }

	/// <summary>
	/// The default aggregation period to be used for any indicator computation
	/// </summary>
	[DataMember]
	[LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.DefaultAggregationPeriod))]
	[ConfigurationPersistable]
	[PositiveTimeSpan(AllowZero = false)]
	public TimeSpan DefaultAggregationPeriod { get; set; }

	/// <summary>
	/// Starts with empty lists and a one hour aggregation period, a value that passes the
	/// PositiveTimeSpan check with AllowZero set to false.
	/// </summary>
	protected IndicatorDefinition()
	{
		this.EntityFilters = new List<EntityFilter>();
		this.ScalarValueFilters = new List<ConfigurationCondition>();
		this.QuantityReference = new EntityReference<Quantity>();
		this.DefaultAggregationPeriod = TimeSpan.FromHours(1);
		this.EntityTypes = new List<string>();
	}

	/// <summary>
	/// Create the indicators that must be registered to the application
	/// </summary>
	/// <param name="modelMetadata">The model metadata</param>
	/// <returns>A collection of <see cref="Indicator"/></returns>
	public abstract IEnumerable<Indicator> ToIndicators(IModelMetadata modelMetadata);

	/// <summary>
	/// Returns CLR types in the same order as EntityTypes; an empty list gives an empty array.
	/// </summary>
	protected Type[] GetClrTypes(IModelMetadata modelMetadata)
	{
		var types = new List<Type>();
		foreach (var entityType in this.EntityTypes)
		{
			var typeMetadata = modelMetadata.GetTypeMetadata(entityType);
			// The first unknown type name aborts the whole lookup, so no partial array is
			// returned.
			if (typeMetadata == null)
			{
				throw new NotSupportedException($"{entityType} has not been found in the application metadata");
			}

			types.Add(typeMetadata.ClrType);
		}

		return types.ToArray();
	}

	/// <summary>
	/// Precondition: SeriesComputer must be a StandardAggregation or a CountAggregation. Otherwise
	/// the method throws after the time series and sample filter have already been registered on
	/// the builder.
	/// </summary>
	protected TContextBuilder InitializeComputer<TContextBuilder>(IndicatorContextBuilder<TContextBuilder> builder, IIndicatorComputeContext context, EntityBase entity)
	{
		var series = GetSeriesForComputation(context, entity);
		builder.RegisterTimeSeries(series);

		var scalarSampleFilter = ScalarSampleFilter.Create();
		// When the flag is false, no call is made here, so the filter keeps whatever validity
		// handling ScalarSampleFilter.Create sets up.
		if (this.AllowInvalidValuesForComputation)
		{
			scalarSampleFilter.AllowInvalidSamples();
		}

		// A null or empty condition list adds no scalar conditions to the filter.
		if (this.ScalarValueFilters?.Any() == true)
		{
			scalarSampleFilter.WithScalarConditions(this.ScalarValueFilters.ToArray());
		}
		builder.UseSampleFilter(scalarSampleFilter);

		// Only these two computer kinds are mapped. Any other SamplesComputer value leaves the
		// builder without a samples computer call. StandardAggregation supplies its function
		// directly, while CountAggregation builds one through GetComputeMethod.
		if (this.SamplesComputer is StandardAggregation samplesAggregation)
		{
			builder.UseSamplesComputer(samplesAggregation.AggregationFunction);
		}
		else if (this.SamplesComputer is CountAggregation samplesCount)
		{
			builder.UseSamplesComputer(samplesCount.GetComputeMethod());
		}

		// The builder returned by UseSeriesComputer is passed back as TContextBuilder, so a
		// derived class can chain further steps, such as a result computer.
		if (this.SeriesComputer is StandardAggregation seriesAggregation)
		{
			return builder.UseSeriesComputer(seriesAggregation.AggregationFunction);
		}
		else if (this.SeriesComputer is CountAggregation seriesCount)
		{
			return builder.UseSeriesComputer(seriesCount.GetComputeMethod());
		}

		throw new NotSupportedException("The series computer is not handled");
	}

	private ScalarTimeSeries[] GetSeriesForComputation(IIndicatorComputeContext context, EntityBase entity)
	{
		var entities = GetDescendantEntities(context, entity);

		// OfType drops entities that are not InfluxEntity, and SelectNonNull drops entities whose
		// property lookup by TimeSeriesPropertyName gives null.
		return FilterEntities(entities).OfType<InfluxEntity>().SelectNonNull(n => n.GetScalarTimeSeriesByPropertyName(this.TimeSeriesPropertyName)).ToArray();
	}

	/// <summary>
	/// Applies the filters as a union: an entity is kept if any filter accepts it. For example, if
	/// filter A matches e1 and e2 and filter B matches e2 and e3, the result is e1, e2, e3, with
	/// Distinct removing the second e2.
	/// </summary>
	private IEntityBase[] FilterEntities(IEntityBase[] entities)
	{
		// A null or empty filter list returns the input array unchanged rather than filtering
		// everything out.
		if (this.EntityFilters?.Any() != true)
		{
			return entities;
		}

		var filteredEntities = new List<IEntityBase>();
		foreach (var filter in this.EntityFilters)
		{
			var result = entities.Where(entity => filter.Filter(entity));
			filteredEntities.AddRange(result);
		}

		return filteredEntities.Distinct().ToArray();
	}

	private IEntityBase[] GetDescendantEntities(IIndicatorComputeContext context, EntityBase entity)
	{
		// The hierarchy service applies the default hierarchy and the rights filter; each returned
		// node is cast to EntityBase.
		return context.HierarchyService.GetDescendantsUsingDefaultHierarchyAndRightsFilter(entity.Id).SelectNonNull(n => (EntityBase)n).ToArray();
	}
}
