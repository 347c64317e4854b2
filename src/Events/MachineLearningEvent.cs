/*
 * For every scripting model in the store that carries an AlgorithmSettings property, this takes
 * the extensions that can generate events. It registers the event definitions each one creates,
 * then has that extension bind its events to every entity whose description contains the settings'
 * tag filter. Settings without event-capable extensions are skipped, and so are extensions that
 * return no definitions.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Events;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.MachineLearning.Events
{
    public class MachineLearningEvent : IEntityEventFactory
    {
        public void InitializeEventDependencies(IExecutionEntityStore store, IEntityEventDependencies dependencies)
        {
            IEnumerable<AlgorithmSettings> allSettings = store.GetEntities<ScriptingEngine.ScriptingModel>().SelectNonNull(script => script.GetAttachedProperty<AlgorithmSettings>());

            foreach (AlgorithmSettings settings in allSettings)
            {
                IEnumerable<AlgorithmEntry> entries = settings.Extensions.Where(extension => extension.CanGenerateEvent);

                // Any and the later foreach both run the Where filter, so CanGenerateEvent is read
                // on each pass.
                if (entries.Any() == false)
                {
                    continue;
                }

                // The query is lazy, so store.Entities is scanned again for every entry that
                // reaches the inner foreach.
                IEnumerable<EntityBase> entities = GetAssociatedEntities(store, settings.TagFilter);

                foreach (AlgorithmEntry entry in entries)
                {
                    IEnumerable<EventDefinition>? eventDefinitions = entry.CreateEventDefinition();

                    // When an entry returns null or an empty set, nothing is registered for it and
                    // no entity is bound to it.
                    if (eventDefinitions == null || eventDefinitions.Any() == false)
                    {
                        continue;
                    }

                    foreach (EventDefinition definition in eventDefinitions)
                    {
                        // Every definition of the entry is registered before any entity is bound
                        // through RegisterEvent.
                        definition.Register();
                    }

                    foreach (EntityBase entity in entities)
                    {
                        entry.RegisterEvent(entity, store, eventDefinitions, dependencies);
                    }
                }
            }
        }

        static IEnumerable<EntityBase> GetAssociatedEntities(IExecutionEntityStore store, string tag)
        {
            foreach (EntityBase entity in store.Entities)
            {
                if (HasTagFilterInDescription(entity, tag))
                {
                    yield return entity;
                }
            }
        }

        static bool HasTagFilterInDescription(EntityBase entity, string tag)
        {
            // A blank tag filter matches no entity, so settings without a tag bind nothing.
            if (string.IsNullOrWhiteSpace(tag))
            {
                return false;
            }

            if (entity == null)
            {
                return false;
            }

            // The match ignores case and a null description fails it. For example, the tag "pump"
            // matches the description "Main PUMP 3".
            return entity.Description?.Contains(tag, StringComparison.InvariantCultureIgnoreCase) == true;
        }
    }
}
