/*
 * Collects settings through chained setters and passes them unchanged to a new `TreeSyncOperation`
 * on each `Build` call. Source store and subtrees reject null at set time, while destination
 * store, executor and name accept it. `Build` performs no checks of its own: if `SetSubtrees` was
 * never called, the operation's constructor receives null subtrees. Each built operation shares
 * the same stores, subtree sequence and executor instances held here.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Client.CommandsOrdering.Interfaces;
using Sitecore.ZalneVio.Serialization.Client.Execution;
using Sitecore.ZalneVio.Serialization.Client.Query;

namespace Sitecore.ZalneVio.Serialization.Client
{
    public class TreeSyncOperationBuilder : ITreeSyncOperationBuilder
    {
        private readonly ICommandsOrderingProvider _commandsOrderingProvider;
        private readonly ILoggerFactory _loggerFactory;

        private string _name;
        private ITreeDataStore _sourceDataStore;
        private ITreeDataStore _destinationStore;
        private IEnumerable<TreeSpec> _subtrees;
        private ICommandExecutor _commandExecutor;

        public TreeSyncOperationBuilder(ICommandsOrderingProvider commandsOrderingProvider, ILoggerFactory loggerFactory)
        {
            _commandsOrderingProvider = commandsOrderingProvider;
            _loggerFactory = loggerFactory;
        }
        
        public ITreeSyncOperationBuilder SetName(string name)
        {
            _name = name;
            return this;
        }

        public ITreeSyncOperationBuilder SetSourceDataStore(ITreeDataStore sourceDataStore)
        {
            _sourceDataStore = sourceDataStore ?? throw new ArgumentNullException(nameof(sourceDataStore));
            return this;
        }

        /// <summary>
        /// A null destination is allowed and yields an operation that cannot discover commands.
        /// </summary>
        public ITreeSyncOperationBuilder SetDestinationDataStore(ITreeDataStore destinationDataStore)
        {
            _destinationStore = destinationDataStore;
            return this;
        }

        public ITreeSyncOperationBuilder SetSubtrees(IEnumerable<TreeSpec> subtrees)
        {
            _subtrees = subtrees ?? throw new ArgumentNullException(nameof(subtrees));
            return this;
        }

        /// <summary>
        /// A null executor yields an operation whose `ExecuteCommands` throws.
        /// </summary>
        public ITreeSyncOperationBuilder SetCommandExecutor(ICommandExecutor commandExecutor)
        {
            _commandExecutor = commandExecutor;
            return this;
        }

        public TreeSyncOperation Build()
        {
            return new TreeSyncOperation(
                _name,
                _sourceDataStore,
                _destinationStore,
                _subtrees,
                _loggerFactory,
                _commandsOrderingProvider,
                _commandExecutor);
        }
    }
}
