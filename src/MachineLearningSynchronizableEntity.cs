/*
 * Imports a text file of "Guid;tag" lines and appends each tag to the description of the matching
 * entity in the current configuration version. SynchronizeAsync first rejects content that is too
 * short. It then parses the whole file with ReadContentAsync and turns any exception into one
 * error entry. After that it loads every listed entity in a single repository query, then clones,
 * tags and returns each match as an updated entity. Identifiers with no matching entity add a
 * warning and do not stop the import.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using Lordetro.Em2s.Configuration.Services;
using System.Runtime.Serialization;

namespace FendaVia.Influx.MachineLearning
{
    [DataContract(Name = "MachineLearningSynchronizableEntity", Namespace = "http://schemas.fendavia.com/configuration/1.0.0")]
    [LocalizableDisplayName(typeof(MachineLearningResources), nameof(MachineLearningResources.MachineLearningAssetConnectorProvider))]
    public class MachineLearningSynchronizableEntity : EntityBase, IAssetSynchronizationEntity
    {
        readonly bool requiresInput = true;

        /// <summary>
        /// Always true, because the readonly field is only set by its initializer.
        /// </summary>
        public bool RequiresInput => requiresInput;

        public async Task<AssetProviderSynchronizationResult> SynchronizeAsync(AssetConnectorContext context)
        {
            AssetProviderSynchronizationResultBuilder builder = AssetProviderSynchronizationResultBuilder.Create();

            // A valid line has a 36-character Guid, ";" and at least one tag character, which
            // makes 38 characters, so content under 10 bytes cannot hold a valid line.
            if (context.AssetConnectorFileContent == null ||
                context.AssetConnectorFileContent.Length < 10)
            {
                return builder.AddLogEntry(
                        Severity.Error,
                        LocalizableString.FromResource(typeof(MachineLearningResources), nameof(MachineLearningResources.MissingFileContent)))
                    .Build();
            }

            IdentifierWithTag[] identifiers;

            try
            {
                // One malformed line aborts the whole import with its message, so no entity from a
                // partly valid file is updated.
                identifiers = await ReadContentAsync(context);
            }
            catch (Exception exception)
            {
                return builder.AddLogEntry(
                        Severity.Error,
                        LocalizableString.FromString(exception.Message))
                    .Build();
            }

            ObjectCriteria criteria = new ObjectCriteria();

            // All identifiers go into one criteria, so the repository is queried once and not once
            // per line.
            criteria.ObjectIds.AddRange(identifiers.Select(identifier => identifier.Identifier));

            using IConfigurationRepository repository = ServiceProvider.GetService<IConfigurationRepositoriesFactory>().CreateConfigurationRepositoryFromCurrentVersion();

            IEntityBase[] entities = repository.Get(criteria);

            foreach (IdentifierWithTag identifierWithTag in identifiers)
            {
                // SingleOrDefault throws if the result holds two entities with the same Id.
                EntityBase? entity = entities.OfType<EntityBase>().SingleOrDefault(entity => entity.Id == identifierWithTag.Identifier);

                if (entity == null)
                {
                    builder.AddLogEntry(Severity.Warning, LocalizableString.FromResource(typeof(MachineLearningResources), nameof(MachineLearningResources.MissingEntity)));

                    continue;
                }

                // The change is made on a clone, so the entity returned by the repository stays as
                // loaded.
                EntityBase modification = EntityCloner.DeepCloneByPreservingReferences(entity, null);

                // Sets the clone's Id to the file's identifier, which is the Id the entity was
                // matched on.
                modification.Id = identifierWithTag.Identifier;

                // The check is case-sensitive, and it also matches when the tag is only part of a
                // longer word. This keeps a repeated import from appending the same tag twice. A
                // file listing the same pair twice can still append the tag twice, because each
                // pass checks a fresh clone. An entity with no description is always tagged.
                if (modification.Description?.Contains(identifierWithTag.Tag) != true)
                {
                    modification.AppendToDescription(identifierWithTag.Tag);

                    // Only clones that were actually changed are added, so entities that already
                    // carry the tag are left out of the result.
                    builder.WithUpdatedEntity(modification);
                }
            }

            return builder.Build();
        }

        static async Task<IdentifierWithTag[]> ReadContentAsync(AssetConnectorContext context)
        {
            List<IdentifierWithTag> identifiersWithTags = new List<IdentifierWithTag>();

            // SynchronizeAsync has already returned early on null content, so this array is
            // present.
            using (MemoryStream memoryStream = new MemoryStream(context.AssetConnectorFileContent!))
            {
                using (StreamReader reader = new StreamReader(memoryStream))
                {
                    while (reader.EndOfStream == false)
                    {
                        string? line = await reader.ReadLineAsync();

                        // Blank or whitespace-only lines are skipped rather than rejected.
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        // The separator is ";", as in the expected "EntityId;TagValue" format. A
                        // line with a ";" inside the tag splits into more than two parts and is
                        // rejected. For example "id;a;b" gives three parts.
                        string[] content = line.Split(';');

                        if (content.Length != 2)
                        {
                            throw new NotSupportedException(MachineLearningResources.InvalidFileContent);
                        }

                        Guid identifier;

                        if (Guid.TryParse(content[0], out identifier) == false)
                        {
                            throw new NotSupportedException(MachineLearningResources.InvalidFileContent);
                        }

                        // The tag is kept as written, spaces included, so "id; pump" stores "
                        // pump".
                        string tag = content[1];

                        if (string.IsNullOrWhiteSpace(tag))
                        {
                            // A tag of only whitespace fails the whole file, unlike a blank line,
                            // which is skipped.
                            throw new NotSupportedException(MachineLearningResources.EmptyTag);
                        }

                        identifiersWithTags.Add(new IdentifierWithTag(identifier, tag));
                    }
                }

                // The entries follow file order, and duplicate pairs are kept.
                return identifiersWithTags.ToArray();
            }
        }

        /// <summary>
        /// Pairs one entity identifier from the file with the tag to append to that entity's
        /// description.
        /// </summary>
        private record IdentifierWithTag(Guid Identifier, string Tag);
    }
}
