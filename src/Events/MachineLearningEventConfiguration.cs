/*
 * Holds the settings of one machine learning event as a data contract: a name, a quantity, two
 * quantification methods, a minimal detection duration, an auto-close duration and an event type.
 * Each persisted member has DataMember and ConfigurationPersistable and a localized display name.
 * The event type is stored as a private EntityReference serialized under the name "EventType", and
 * the public EventType property reads and writes its Instance. EventCategory is computed and not
 * serialized.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Events;
using System.Runtime.Serialization;

namespace FendaVia.Influx.MachineLearning.Events
{
    [DataContract(Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.EventConfiguration))]
    public class MachineLearningEventConfiguration
    {
        public MachineLearningEventConfiguration()
        {
            // Creating the reference here lets EventType be set on a new object without a null
            // reference.
            this.EventTypeReference = new EntityReference<EventType>();

            // Both quantification methods start as DetectionCount until a caller changes them.
            OccurenceQuantificationMethod = EventConfigurationQuantificationMethod.DetectionCount;
            EventQuantificationMethod = EventConfigurationQuantificationMethod.DetectionCount;
        }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Name))]
        public string Name { get; set; }

        [DataMember(Name = "Quantity")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.Quantity))]
        public StandardQuantities Quantity { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.OccurenceQuantificationMethod))]
        public EventConfigurationQuantificationMethod OccurenceQuantificationMethod { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.EventQuantificationMethod))]
        public EventConfigurationQuantificationMethod EventQuantificationMethod { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [Em2s.Configuration.PositiveValue(validateZeroValue: true)]
        [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.MinimalDetectionDuration))]
        public TimeSpan MinimalDetectionDuration { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [Em2s.Configuration.PositiveValue(validateZeroValue:true)]
        [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.AutoCloseDuration))]
        public TimeSpan AutoCloseDuration { get; set; }

        /// <summary>
        /// Not a DataMember, so it is never persisted and always reads Unknown.
        /// </summary>
        public EventCategory EventCategory => EventCategory.Unknown;

        public EventType EventType
        {
            // The null-forgiving operator only hides nullability, so an unresolved reference still
            // returns null here.
            get => EventTypeReference.Instance!;
            set => EventTypeReference.Instance = value;
        }

        /// <summary>
        /// The private reference is serialized as "EventType", so the persisted key carries the
        /// public property's name.
        /// </summary>
        [DataMember(Name = "EventType")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.EventType))]
        EntityReference<EventType> EventTypeReference { get; set; }

        /// <summary>
        /// The persisted event quantification method.
        /// </summary>
        public EventConfigurationQuantificationMethod GetEventQuantificationMethod() => EventQuantificationMethod;

        /// <summary>
        /// The persisted occurrence quantification method.
        /// </summary>
        public EventConfigurationQuantificationMethod GetOccurrenceQuantificationMethod() => OccurenceQuantificationMethod;
    }
}
