/*
 * Declares publishing a content path on an environment in given languages, optionally limited to
 * item IDs and with a republish flag, answering a long; one overload takes an optional single
 * target, the other a list of targets, and the available targets can be listed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.ZalneVio.Configuration.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Publishing
{
    public interface IContentPublisher
    {
        Task<long> PublishContent(EnvironmentConfiguration environmentConfig, IEnumerable<string> languagesToPublish, string pathToPublish, CancellationToken cancellationToken = default, IEnumerable<string> itemIds = null, bool republish = false, string target = null);

        Task<long> PublishContent(EnvironmentConfiguration environmentConfig, IEnumerable<string> languagesToPublish, string pathToPublish, IEnumerable<string> targets, CancellationToken cancellationToken = default, IEnumerable<string> itemIds = null, bool republish = false);

        Task<IEnumerable<string>> GetListOfTargetsAsync(EnvironmentConfiguration environmentConfig, CancellationToken cancellationToken = default);
    }
}
