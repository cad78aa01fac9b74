/*
 * Wraps cached `LoggerMessage` delegates in `ILogger` extension methods that record filesystem
 * item writes, recycles and moves. Each operation has a pair: a `Begin…` method opens a logging
 * scope, and a matching method writes a Trace entry with the item's display identifier and
 * physical path. The single-letter tags in the templates mark the kind of change: A for added, U
 * for updated, D for deleted and M for moved. Each delegate is built once in a static field and
 * reused on every call.
 */
using System;
using Microsoft.Extensions.Logging;
using Sitecore.ZalneVio.Serialization.Logging;
using Sitecore.ZalneVio.Serialization.Models;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Execution
{
	internal static class CommandLoggingExtensions
	{
		/// <summary>
		/// Scope delegate; the `IDisposable` it returns must be disposed to close the scope, so
		/// callers are expected to wrap the write in a using block.
		/// </summary>
		private static readonly Func<ILogger, char, string, IDisposable> _writeItemScopeMessage = LoggerMessage.DefineScope<char, string>("[{cmd}] {itemSpec}");
		/// <summary>
		/// The `creating` flag picks the tag: true gives 'A' and false gives 'U'.
		/// </summary>
		public static IDisposable BeginWriteItem(this ILogger logger, bool creating, IItemData item)
		{
			return _writeItemScopeMessage(logger, creating ? 'A' : 'U', item.GetDisplayIdentifier());
		}

		/// <summary>
		/// Defined at Trace, so the delegate checks whether Trace is enabled before it builds any
		/// message text; the final `Exception` argument is always passed as null by the wrapper.
		/// </summary>
		private static readonly Action<ILogger, string, string, Exception> _createdItemMessage = LoggerMessage.Define<string, string>(
			LogLevel.Trace,
			SerializationEventIds.Created,
			"[A] {item} ({physicalPath})");
		public static void CreateItem(this ILogger logger, IItemMetadata item, string physicalPath)
		{
			_createdItemMessage(logger, item.GetDisplayIdentifier(), physicalPath, null);
		}

		private static readonly Action<ILogger, string, string, Exception> _updatedItemMessage = LoggerMessage.Define<string, string>(
			LogLevel.Trace,
			SerializationEventIds.Updated,
			"[U] {item} ({physicalPath})");
		public static void UpdateItem(this ILogger logger, IItemMetadata item, string physicalPath)
		{
			_updatedItemMessage(logger, item.GetDisplayIdentifier(), physicalPath, null);
		}

		private static readonly Func<ILogger, string, IDisposable> _deleteItemScopeMessage = LoggerMessage.DefineScope<string>("[D] {item}");
		/// <summary>
		/// Opens the "[D]" scope around a recycle, which `RecycleItem` then logs with its physical
		/// path.
		/// </summary>
		public static IDisposable BeginRecycleItem(this ILogger logger, IItemMetadata item)
		{
			return _deleteItemScopeMessage(logger, item.GetDisplayIdentifier());
		}

		private static readonly Action<ILogger, string, string, Exception> _deletedItemMessage = LoggerMessage.Define<string, string>(
			LogLevel.Trace,
			SerializationEventIds.Recycled,
			"[D] {item} ({physicalPath})");
		public static void RecycleItem(this ILogger logger, IItemMetadata item, string physicalPath)
		{
			_deletedItemMessage(logger, item.GetDisplayIdentifier(), physicalPath, null);
		}

		private static readonly Func<ILogger, string, string, IDisposable> _moveItemScopeMessage = LoggerMessage.DefineScope<string, string>("[M] {destinationTreePath} to {sourceTreePath}");
		public static IDisposable BeginMoveItem(this ILogger logger, ItemPath originalPath, ItemPath newPath)
		{
			return _moveItemScopeMessage(logger, originalPath.ToPathString(), newPath.ToPathString());
		}

		/// <summary>
		/// Written when the moved item is stored at its new location; it uses the "[A]" text but
		/// the `Moved` event id, not `Created`.
		/// </summary>
		private static readonly Action<ILogger, string, string, Exception> _writeMovedItemMessage = LoggerMessage.Define<string, string>(
			LogLevel.Trace,
			SerializationEventIds.Moved,
			"[A] {item} ({physicalPath})");
		public static void WriteMovedItem(this ILogger logger, IItemMetadata item, string physicalPath)
		{
			_writeMovedItemMessage(logger, item.GetDisplayIdentifier(), physicalPath, null);
		}

		private static readonly Action<ILogger, string, Exception> _deleteMovedItemMessage = LoggerMessage.Define<string>(
			LogLevel.Trace,
			SerializationEventIds.Moved,
			"[D] {physicalPath}");
		/// <summary>
		/// Logs only the physical path, with no item metadata, for the file removed from the old
		/// location during a move.
		/// </summary>
		public static void RecycleMovedItem(this ILogger logger, string physicalPath)
		{
			_deleteMovedItemMessage(logger, physicalPath, null);
		}

		private static readonly Action<ILogger, string, string, Exception> _finishMoveMessage = LoggerMessage.Define<string, string>(
			LogLevel.Trace,
			SerializationEventIds.Moved,
			"[M] {destinationTreePath} to {sourceTreePath}");
		/// <summary>
		/// Logs the completed move under the same "[M]" template as the `BeginMoveItem` scope.
		/// </summary>
		public static void FinishMovingItem(this ILogger logger, ItemPath originalPath, ItemPath newPath)
		{
			_finishMoveMessage(logger, originalPath.ToPathString(), newPath.ToPathString(), null);
		}
	}
}
