/*
 * Keeps binary per-node data for tree directories, with one entry per directory path held in
 * memory and saved as a file in that directory. A CacheSession hands out stores: in create mode a
 * fresh in-memory store, otherwise one loaded from the existing file on first use, falling back to
 * a fresh store when loading fails or the cache was invalidated. Each store returned is wrapped so
 * that mode Off makes lookups return nothing. The file holds a signature and header, then node
 * payloads, then one 8-byte offset per node; offset zero means the node has no data.
 */
using Dravidor.Core.Collections;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal class TreeCacheStore
{
	const string Signature = "LARGETREECACHE";
	/// <summary>
	/// Header after the 14-byte ASCII signature: int version, long dataEnd, int count, which is 4 +
	/// 8 + 4 = 16 bytes.
	/// </summary>
	const int HeaderSize = 16;
	const int FormatVersion = 1;

	public CacheSession CreateSession(Toggle mode)
	{
		return new CacheSession(this, mode);
	}

	public void Clear()
	{
		_Entries.Clear();
	}

	public void SaveDirty()
	{
		foreach (var kv in _Entries)
		{
			try
			{
				// An exception from one entry is swallowed so the remaining entries are still
				// saved.
				if (kv.Value.IsDirty)
					kv.Value.Save();
			}
			catch (Exception)
			{
			}
		}
	}

	public string TotalSize => Pluralizer.FormatSize(_Entries.Sum(kv => kv.Value.Size), true);

	readonly Dictionary<string, CacheEntry> _Entries = new Dictionary<string, CacheEntry>();

	public class CacheSession
	{
		readonly TreeCacheStore _Owner;
		bool _CreateEnabled;
		public readonly Toggle Mode;

		public CacheSession(TreeCacheStore owner, Toggle mode)
		{
			_Owner = owner;
			Mode = mode;
		}

		public string TotalSize => _Owner.TotalSize;

		public IBinaryStore GetStore(string directory)
		{
			try
			{
				// The entry is created on the first request for a directory; any exception gives
				// null, which callers get as "no cache".
				var store = DataExtensions.GetOrInsert(_Owner._Entries, directory, dir => new CacheEntry(dir)).GetStore(Mode, _CreateEnabled);
				if (store == null)
					return null;
				return new ModeGuardedStore(store, Mode);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// After this call, later GetStore calls on this session return fresh stores instead of
		/// loading files.
		/// </summary>
		public void EnableCreate()
		{
			_CreateEnabled = true;
		}

		public void InvalidateAll()
		{
			// Reaches every directory in the owner, not only those fetched through this session.
			foreach (var kv in _Owner._Entries)
				kv.Value.Invalidate();
		}

		class ModeGuardedStore : IBinaryStore
		{
			readonly IBinaryStore _Store;
			readonly Toggle _Mode;
			readonly bool _IsEmpty;

			public ModeGuardedStore(IBinaryStore store, Toggle mode)
			{
				_Store = store;
				_Mode = mode;
				_IsEmpty = store.IsEmpty;
			}

			public bool IsEmpty => _IsEmpty;

			public MemoryChunk Resolve(DocumentPath path, int nodeId, out bool isOutdated)
			{
				// With mode Off nothing is read from the cache: the result is an empty chunk
				// marked not outdated.
				if (_Mode == Toggle.Off)
				{
					isOutdated = false;
					return default(MemoryChunk);
				}
				return _Store.Resolve(path, nodeId, out isOutdated);
			}

			public BinaryWriter OpenWriter(int nodeId)
			{
				// A store loaded from a file reports IsEmpty, so through this wrapper it refuses
				// writes (null) and node allocation (-1).
				if (_IsEmpty)
					return null;
				return _Store.OpenWriter(nodeId);
			}

			public int Count()
			{
				if (_IsEmpty)
					return -1;
				return _Store.Count();
			}
		}
	}

	class CacheEntry
	{
		const string CacheFileName = "TreeCache.bin";

		MemoryTreeStore _LoadedStore;
		MemoryTreeStore _NewStore;
		bool _LoadAttempted;
		bool _Invalidated;
		bool _FileExisted;
		readonly string _Directory;

		public long Size
		{
			get
			{
				// Counts the new store when there is one, otherwise the loaded one.
				var store = _NewStore ?? _LoadedStore;
				if (store == null)
					return 0;
				return store.EstimatedSize;
			}
		}

		public bool IsDirty => _NewStore?.IsModified ?? false;

		string CacheFilePath => Path.Combine(_Directory, CacheFileName);

		public CacheEntry(string directory)
		{
			_Directory = directory;
			try
			{
				_FileExisted = File.Exists(CacheFilePath);
			}
			catch
			{
			}
		}

		public IBinaryStore GetStore(Toggle mode, bool create)
		{
			// Create mode always uses the new store, and a later save writes only that store.
			if (create)
			{
				if (_NewStore == null)
					_NewStore = new MemoryTreeStore();
				return _NewStore;
			}

			if (_NewStore != null && _Invalidated)
				return _NewStore;

			// With mode Off and no load attempt yet, no store is returned, so nothing is loaded.
			if (mode == Toggle.Off && !_LoadAttempted)
				return null;

			// The load is tried once, only if the file existed when the entry was made and still
			// exists; read errors leave _LoadedStore null.
			if (!_LoadAttempted && !_Invalidated)
			{
				_LoadAttempted = true;
				if (_FileExisted)
				{
					try
					{
						if (File.Exists(CacheFilePath))
						{
							using (var stream = new FileStream(CacheFilePath, FileMode.Open))
								_LoadedStore = new MemoryTreeStore(stream);
						}
					}
					catch
					{
					}
				}
			}

			if (_LoadedStore != null)
				return _LoadedStore;

			// With nothing loaded, the entry is marked invalidated so later calls return this new
			// store without trying the file again.
			_Invalidated = true;
			if (_NewStore == null)
				_NewStore = new MemoryTreeStore();
			return _NewStore;
		}

		public void Invalidate()
		{
			_Invalidated = true;
			_LoadedStore = null;
		}

		public void Save()
		{
			Directory.CreateDirectory(_Directory);
			// Only the new store is written; a loaded store is never written back.
			_NewStore?.SaveTo(CacheFilePath);
		}
	}

	class MemoryTreeStore : IBinaryStore
	{
		bool _IsModified;
		readonly bool _IsEmpty;

		public long EstimatedSize => _Data.Length + _Offsets.Length * 8 + Signature.Length + HeaderSize;

		public bool IsModified
		{
			get => _IsModified;
			private set => _IsModified = value;
		}

		public bool IsEmpty => _IsEmpty;

		readonly MemoryStream _Data = new MemoryStream();
		readonly CompactArray<long> _Offsets = new CompactArray<long>(1024, 4, 3);

		public MemoryTreeStore()
		{
			_Offsets.ProvideSlot(0);
			// Reserves space for the signature and header at the start, so payload offsets equal
			// file positions and are never zero; SaveTo fills in those bytes.
			_Data.Write(new byte[Signature.Length + HeaderSize], 0, Signature.Length + HeaderSize);
		}

		public MemoryTreeStore(Stream stream) : this()
		{
			var signature = new byte[Signature.Length];
			if (stream.Read(signature, 0, signature.Length) != signature.Length)
				throw new Exception("Invalid cache block signature");
			if (!signature.SequenceEqual(Encoding.ASCII.GetBytes(Signature)))
				throw new Exception("Invalid cache block");

			var reader = new BinaryReader(stream);
			int version = reader.ReadInt32();
			if (version != FormatVersion)
				throw new Exception("Unsupported cache format: " + version);

			long dataEnd = reader.ReadInt64();
			int count = reader.ReadInt32();
			// Example: dataEnd 1000 and count 10 require a file of exactly 1080 bytes.
			if (dataEnd + count * 8 != stream.Length)
				throw new Exception("Mismatching cache block size");

			// The payload runs from the end of the header to dataEnd and is appended after the
			// reserved header bytes, so the stored offsets stay valid.
			var payload = new byte[dataEnd - stream.Position];
			if (stream.Read(payload, 0, payload.Length) != payload.Length)
				throw new Exception("Failed to read cache payload");

			StreamHelper.WriteBytes(_Data, payload);
			_Offsets.ProvideSlot(count - 1);

			var offsetReader = new BinaryReader(stream);
			for (int i = 0; i < count; i++)
				_Offsets[i] = offsetReader.ReadInt64();

			// A store read from a file is marked empty, which the session wrapper treats as
			// read-only.
			_IsEmpty = true;
		}

		public BinaryWriter OpenWriter(int nodeId)
		{
			if (nodeId < 0)
				return null;
			// Data is committed to the store only when the writer is disposed, through
			// NodeWriteStream.
			return new BinaryWriter(new NodeWriteStream(this, nodeId));
		}

		public int Count()
		{
			// The current length becomes the new node id, and its slot is reserved.
			int index = _Offsets.Length;
			_Offsets.ProvideSlot(index);
			return index;
		}

		public MemoryChunk Resolve(DocumentPath path, int nodeId, out bool isOutdated)
		{
			isOutdated = false;
			if (nodeId < 0 || nodeId >= _Offsets.Length)
				throw new Exception("Invalid node ID: " + nodeId);

			long offset = _Offsets[nodeId];
			if (offset == 0)
				return default(MemoryChunk);
			if (offset < 0 || offset > _Data.Length)
				throw new Exception("Invalid location for node #" + nodeId);

			// isOutdated is always false here.
			return new MemoryChunk(_Data.GetBuffer(), (int)offset, -1);
		}

		public void SaveTo(string path)
		{
			using (var stream = new FileStream(path, FileMode.Create))
			{
				stream.Write(_Data.GetBuffer(), 0, (int)_Data.Length);
				long dataEnd = _Data.Length;
				var writer = new BinaryWriter(stream);
				foreach (long offset in _Offsets)
					writer.Write(offset);

				// Goes back to the start and writes the real header over the reserved bytes, now
				// that dataEnd and the count are known.
				stream.Position = 0;
				stream.Write(Encoding.ASCII.GetBytes(Signature), 0, Signature.Length);
				writer.Write(FormatVersion);
				writer.Write(dataEnd);
				writer.Write(_Offsets.Length);
			}
		}

		class NodeWriteStream : MemoryStream
		{
			readonly MemoryTreeStore _Owner;
			readonly int _NodeId;

			public NodeWriteStream(MemoryTreeStore owner, int nodeId)
			{
				_Owner = owner;
				_NodeId = nodeId;
			}

			/// <summary>
			/// If the node already has data and the bytes at its offset match the new record,
			/// nothing is written and the store stays unmodified. Example: for a record at offset
			/// 40, 12 new bytes equal to bytes 40 to 51 are skipped. Otherwise the record is
			/// appended at the end and the offset points to it, and the old bytes stay in place.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					long existingOffset = _Owner._Offsets[_NodeId];
					byte[] newData = GetBuffer();
					byte[] storedData = _Owner._Data.GetBuffer();
					if (existingOffset != 0)
					{
						long available = _Owner._Data.Length - existingOffset;
						long length = Length;
						// If fewer bytes remain after the old offset than the new record holds,
						// the two cannot match.
						bool differs = available < length;
						if (!differs)
						{
							for (int i = 0; i < length; i++)
							{
								if (newData[i] != storedData[i + existingOffset])
								{
									differs = true;
									break;
								}
							}
						}
						if (!differs)
							return;
					}

					// Position is at the end of _Data after earlier writes, so the record is
					// appended there.
					_Owner._Offsets[_NodeId] = _Owner._Data.Position;
					_Owner._Data.Write(newData, 0, (int)Length);
					_Owner.IsModified = true;
				}
				base.Dispose(disposing);
			}
		}
	}
}
