/*
 * Decides whether a scalar sample may be used. Missing samples are rejected, and invalid ones too
 * unless AllowInvalidSamples was called. The rest pass when no condition is set or when any
 * condition holds. A filter is made with Create and then set up through AllowInvalidSamples and
 * WithScalarConditions, whose conditions add up across calls.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Indicators.Calculs.Calculator;

namespace FendaVia.Influx.MachineLearning.Indicators.Filters
{
    public class ScalarSampleFilter: IScalarSampleFilter
    {
        readonly IList<ConfigurationCondition> conditions;

        bool allowInvalid = false;

        private ScalarSampleFilter()
        {
            conditions = new List<ConfigurationCondition>();
        }

        public bool CanUseSample(DataSample<double> sample)
        {
            if(sample.IsMissing)
            {
                return false;
            }

            if(allowInvalid == false && sample.IsInvalid())
            {
                return false;
            }

            // With no conditions, every sample that is present (and valid, or allowed) is
            // accepted.
            if(conditions.Count == 0)
            {
                return true;
            }

            // The conditions are joined by OR: with two conditions, a value that meets only the
            // second is still accepted.
            foreach(ConfigurationCondition condition in conditions)
            {
                if(condition.IsConditionVerified(sample.Value))
                {
                    return true;
                }
            }

            return false;
        }

        public static ScalarSampleFilter Create()
        {
            return new ScalarSampleFilter();
        }

        public void AllowInvalidSamples()
        {
            allowInvalid = true;
        }

        public void WithScalarConditions(params ConfigurationCondition[] conditions)
        {
            // These checks run on the parameter, which hides the field of the same name; the field
            // is reached through this.
            conditions.IsNotNull();
            conditions.AllItemsAreNotNull();

            foreach(ConfigurationCondition condition in conditions)
            {
                this.conditions.Add(condition);
            }
        }
    }
}
