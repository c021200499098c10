/*
 * Declares shared enums, delegates, a struct and an interface used across the mod's namespaces;
 * the file contains no logic. Numeric values matter for the byte-backed enums and for the enums
 * with explicit numbers, because their values are written or compared as numbers. For the other
 * enums, the first member is what default(T) gives.
 */
using System;
using System.Collections.Generic;
using Obladex.Net;
using Obladex.Pure;

namespace Obladex.Commands
{
	public enum CommandTarget
	{
		Local,
		Server
	}
}
namespace Obladex.Compat
{
	public enum ServerModState
	{
		Unknown,
		Present,
		Absent
	}
}
namespace Obladex.Core
{
	public enum PatchKind
	{
		Prefix,
		Postfix,
		Finalizer
	}
}
namespace Obladex.Input
{
	public enum HotkeyTrigger
	{
		Pressed,
		Released,
		Held
	}
}
namespace Obladex.Net
{
	public enum ChannelDirection
	{
		ClientToServer,
		ServerToClient,
		Both
	}

	/// <summary>
	/// Signature of a one-way message callback, which gets the sending peer and the package.
	/// </summary>
	public delegate void MessageHandler(NetPeer from, ZPackage message);

	/// <summary>
	/// Plain counters for one peer. Only OutboxBytes, PendingMessages and PendingBytes read like
	/// current amounts rather than running totals.
	/// </summary>
	public struct NetPeerStats
	{
		public long MessagesSent;

		public long BytesSent;

		public long MessagesReceived;

		public long BytesReceived;

		public long Refused;

		public long OutboxBytes;

		public int PendingMessages;

		public long PendingBytes;
	}

	/// <summary>
	/// Handles a request and returns the reply package. AdminQueries.OnRequest is one such handler,
	/// and it returns null in several cases.
	/// </summary>
	public delegate ZPackage RequestHandler(NetPeer from, ZPackage request);
}
namespace Obladex.Pure
{
	/// <summary>
	/// Ok must stay 0, because AdminQueries.Ask compares the status against 0 directly.
	/// </summary>
	internal enum AdminReplyStatus : byte
	{
		Ok,
		UnknownKind,
		BadProtocol,
		NotServer
	}

	/// <summary>
	/// Starts at 1, so a zero byte does not name any kind. The values travel as a single byte.
	/// </summary>
	internal enum AdminRequestKind : byte
	{
		Overview = 1,
		ConfigView,
		ServerReport
	}
	public enum AcceptStatus
	{
		Incomplete,
		Complete,
		Rejected
	}

	public enum CommandAccess
	{
		Anyone,
		AdminOnly
	}

	/// <summary>
	/// The first member is RefusedDuplicate, so an unset CommandAdmission reads as a refusal.
	/// </summary>
	public enum CommandAdmission
	{
		RefusedDuplicate,
		Queued,
		Accept,
		RefusedGame
	}

	public enum ConfigEditResult
	{
		Applied,
		Unchanged,
		UnknownMod,
		UnknownEntry,
		ServerOnly,
		BadValue,
		OutOfRange,
		NotAdmin,
		NoAnswer,
		NotConnected,
		Ended,
		ServerTooOld
	}

	public enum ConfigValueKind
	{
		Text,
		Bool,
		Integer,
		Decimal,
		Choice,
		Other
	}

	public enum ContentKind : byte
	{
		Prefab,
		Item,
		Piece,
		Recipe,
		StatusEffect,
		Conversion,
		Skill
	}
	public enum ContentMismatchPolicy
	{
		Warn,
		Refuse
	}

	public enum ContentState
	{
		Unknown,
		Same,
		Different
	}

	internal enum DeltaFit
	{
		AlreadyHave,
		Apply,
		Gap,
		Ignored
	}
	/// <summary>
	/// The values are powers of two so they can be combined. For example, Compressed | Response is
	/// 5.
	/// </summary>
	[Flags]
	public enum FrameFlags : byte
	{
		None = 0,
		Compressed = 1,
		Request = 2,
		Response = 4
	}
	public enum HelloExtKind : byte
	{
		Offer,
		Announce
	}
	internal interface IOwnershipWorld
	{
		long LocalPeer { get; }

		bool Exists(ObjectKey key);

		bool IsOwner(ObjectKey key);

		long OwnerOf(ObjectKey key);

		void Claim(ObjectKey key);

		void GiveTo(ObjectKey key, long peer);

		void SendRequest(long toPeer, ObjectKey key, long playerId, long requestId);

		void SendReply(long toPeer, long requestId, OwnershipResult result);

		OwnershipResult Check(ObjectKey key, long fromPeer, long playerId);
	}

	public enum KvLoadStatus
	{
		Missing,
		Loaded,
		Unreadable,
		ReadFailed
	}

	/// <summary>
	/// Its inputs are a channel hash, the frame flags, the bytes sent and the original bytes; it
	/// returns a string.
	/// </summary>
	public delegate string MessageAdmission(int channelHash, FrameFlags flags, int sentBytes, int originalBytes);
	internal enum MessageSlot
	{
		Center,
		TopLeft
	}
	public enum ModRequirement
	{
		EveryoneMustHave,
		ClientMustHave,
		ServerMustHave,
		VersionCheckOnly,
		NotChecked
	}

	/// <summary>
	/// Pairs a 64-bit hash with a count.
	/// </summary>
	public struct OwnerHash
	{
		public ulong Hash;

		public int Count;
	}

	internal enum OwnerMessageAction
	{
		Deliver,
		Forward,
		Wait,
		Drop
	}

	/// <summary>
	/// Granted is 0, so default(OwnershipResult) reads as Granted.
	/// </summary>
	public enum OwnershipResult
	{
		Granted,
		NotOwner,
		Held,
		InUse,
		NoAccess,
		Refused,
		NoAnswer,
		Gone,
		Ended
	}

	internal enum PanelHotkeyAction
	{
		None,
		Open,
		Close
	}

	internal enum PersistLoad
	{
		Fresh,
		Loaded,
		Migrated,
		NewerSchema,
		MigrateFailed
	}

	public enum ProblemAction
	{
		Other,
		Install,
		Remove,
		ChangeVersion,
		Update,
		ServerUpdate,
		ContentDiffers
	}

	internal enum SetEntryState
	{
		NotWanted,
		Mine,
		Asking,
		Waiting,
		Skipped
	}

	// What a change or a resync came back with.
	public enum StateResult
	{
		/// <summary>
		/// Sent as a 32-bit integer in ChangeReply and ResyncReply; ReadResult refuses any integer
		/// not declared here, so both sides have to know a value before it can be sent.
		/// </summary>
		Applied,
		/// <summary>
		/// StateStoreCore.Check returns Unchanged when the new value equals the held one, and
		/// Conflict when the expected value differs from the held one.
		/// </summary>
		Unchanged,
		NotAllowed,
		Refused,
		Conflict,
		/// <summary>
		/// Check returns this for the entry limit, the store's byte limit or the shared budget.
		/// </summary>
		TooLarge,
		BadKey,
		NotServer,
		NoSession,
		NoServerState,
		Failed,
		ModuleOff,
		Malformed,
		NotReady
	}

	internal enum StateSource
	{
		Local,
		Waiting,
		NoServer,
		Live
	}

	public enum StateWriteAccess
	{
		None,
		AdminOnly,
		Anyone
	}

	public enum VersionMatch
	{
		Exact,
		Minor,
		Major,
		Any
	}
}
namespace Obladex.Shared
{
    public delegate OwnershipResult OwnershipGuard(ZNetView view, ZDO zdo, long fromPeer, long playerId);
    /// <summary>
    /// Has the same members in the same order as SetEntryState, so their numeric values line up.
    /// </summary>
    public enum OwnershipSetState
    {
        NotWanted,
        Mine,
        Asking,
        Waiting,
        Skipped
    }
}
namespace Obladex.State
{
    /// <summary>
    /// Gets the saved version number and the stored key/value pairs.
    /// </summary>
    public delegate void StateMigration(int savedVersion, IDictionary<string, string> values);
    public delegate StateVerdict StateValidator(NetPeer from, StateChange change);
}
namespace Obladex.Sync
{
	/// <summary>
	/// ServerEnforced is 0 and therefore the default.
	/// </summary>
	public enum SyncMode
	{
		ServerEnforced,
		ServerOnly
	}
}
namespace Obladex.UI
{
	public enum GameFont
	{
		Norse,
		Averia
	}
}
