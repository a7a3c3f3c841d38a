/*
 * Client side of a binary request/reply protocol for objects that live on a remote server: it
 * encodes requests to create objects, query interfaces, call methods and release objects, and
 * passes each to a transport. Every operation sends one request through
 * IRemotingEngineTransport.Transact and then, once Transact has returned, reads the reply captured
 * by its callback, checks the leading response code with ValidateResponse and parses the rest.
 * Method calls serialize their arguments with ArgumentBlockBuilder and read results with
 * ReplyBlockReader. ProxyBase binds a handle to its client, and subclasses supply WrapHandle to
 * turn a handle into a typed proxy.
 */
using System;
using System.IO;
using System.Text;

namespace Dravidor.RemotingEngine.Runtime
{
    /// <summary>
    /// Callers read the reply right after Transact returns, so the reply handler must run before
    /// Transact returns; if it never runs, the missing reply is reported as an error.
    /// </summary>
    public interface IRemotingEngineTransport : IDisposable
    {
        void Transact(byte[] message, Action<byte[]> replyHandler);
    }

    public abstract class RemotingEngineClient
    {
        /// <summary>
        /// Shared by every request from this client, including those made through proxies created
        /// by it.
        /// </summary>
        private readonly IRemotingEngineTransport _Channel;
        public RemotingEngineClient(IRemotingEngineTransport channel)
        {
            _Channel = channel;
        }

        const int MessageMagic = 0x55AA0001;
        /// <summary>
        /// Request codes count up from MessageMagic: CreateRemoteObject is 0x55AA0001,
        /// QueryInterface 0x55AA0002, CallObjectMethod 0x55AA0003, ReleaseRemoteObject 0x55AA0004.
        /// The builders write MessageMagic + n literally, so these offsets must stay in step with
        /// them.
        /// </summary>
        enum RemotingEngineRequest
        {
            CreateRemoteObject = MessageMagic,
            QueryInterface,
            CallObjectMethod,
            ReleaseRemoteObject,
        };

        /// <summary>
        /// Error codes have the top bit set: Error_InvalidRequest is 0x80000000 and
        /// Error_HResultAttached 0x80000001. Replies are read as Int32 and cast to this uint enum,
        /// so the reply word with only the top bit set still compares equal to
        /// Error_InvalidRequest.
        /// </summary>
        enum RemotingEngineResponse : uint
        {
            OK = 1,
            ObjectCreated,
            MethodCalled,
            Error_InvalidRequest = (1U << 31),
            Error_HResultAttached,
        };

        /// <summary>
        /// Request is 36 bytes: 4-byte code, 16-byte type GUID at offset 4, 16-byte interface GUID
        /// at offset 20. The reply carries the new handle ID as an Int32 at offset 4.
        /// </summary>
        protected RemoteObjectHandle CreateRemoteObject(Guid typeID, Guid interfaceID)
        {
            byte[] request = new byte[36];
            BitConverter.GetBytes(MessageMagic).CopyTo(request, 0);
            typeID.ToByteArray().CopyTo(request, 4);
            interfaceID.ToByteArray().CopyTo(request, 20);

            var replyReceiver = new SimpleReplyReceiver();
            _Channel.Transact(request, replyReceiver.ReceiveCallback);
            ValidateResponse(replyReceiver.Reply, RemotingEngineResponse.ObjectCreated);
            // ValidateResponse only guarantees the 4-byte code, so the handle field needs its own
            // length check.
            if (replyReceiver.Reply.Length < 8)
                throw new Exception("Incomplete reply to CreateRemoteObject");
            return new RemoteObjectHandle(BitConverter.ToInt32(replyReceiver.Reply, 4));
        }

        /// <summary>
        /// Request is 24 bytes: code, handle ID at offset 4, interface GUID at offset 8. The reply
        /// has the same shape as a creation reply and yields a separate handle.
        /// </summary>
        protected RemoteObjectHandle QueryInterface(RemoteObjectHandle hObject, Guid interfaceID)
        {
            byte[] request = new byte[24];
            BitConverter.GetBytes(MessageMagic + 1).CopyTo(request, 0);
            BitConverter.GetBytes(hObject.ID).CopyTo(request, 4);
            interfaceID.ToByteArray().CopyTo(request, 8);

            var replyReceiver = new SimpleReplyReceiver();
            _Channel.Transact(request, replyReceiver.ReceiveCallback);
            ValidateResponse(replyReceiver.Reply, RemotingEngineResponse.ObjectCreated);
            if (replyReceiver.Reply.Length < 8)
                throw new Exception("Incomplete reply to QueryInterface");
            return new RemoteObjectHandle(BitConverter.ToInt32(replyReceiver.Reply, 4));
        }

        /// <summary>
        /// Wraps the server's integer object ID; IsValid treats only positive IDs as valid, though
        /// nothing in this file consults it.
        /// </summary>
        protected struct RemoteObjectHandle
        {
            public RemoteObjectHandle(int iD)
            {
                ID = iD;
            }

            public int ID;
            public bool IsValid => ID > 0;
        }

        /// <summary>
        /// Keeps whatever the callback last delivered; Reply stays null if the transport never
        /// calls back.
        /// </summary>
        class SimpleReplyReceiver
        {
            public byte[] Reply { get; private set; }
            public void ReceiveCallback(byte[] obj) => Reply = obj;
        }

        /// <summary>
        /// Checks run in order: missing reply, reply shorter than 4 bytes, then the code. A
        /// matching code is returned; every other code throws. With Error_HResultAttached the
        /// HRESULT at offset 4 is shown as eight hex digits.
        /// </summary>
        private RemotingEngineResponse ValidateResponse(byte[] reply, RemotingEngineResponse expectedCode)
        {
            if (reply == null)
                throw new Exception("The remote server did not provide a reply");
            if (reply.Length < 4)
                throw new Exception("Unexpected reply size");
            var code = (RemotingEngineResponse)BitConverter.ToInt32(reply, 0);
            if (code == expectedCode)
                return code;
            if (code == RemotingEngineResponse.Error_InvalidRequest)
                throw new Exception("Invalid request");
            else if (code == RemotingEngineResponse.Error_HResultAttached)
            {
                if (reply.Length < 8)
                    throw new Exception("Unexpected reply size for HRESULT");
                int hr = BitConverter.ToInt32(reply, 4);
                throw new Exception($"Remote server returned HRESULT {hr:x8}");
            }
            throw new Exception($"Unexpected response code {code}, expected {expectedCode}");
        }

        /// <summary>
        /// Subclasses map a handle to an object implementing iface; ProxyBase.Cast returns whatever
        /// this produces.
        /// </summary>
        protected abstract object WrapHandle(Type iface, RemoteObjectHandle handle);

        /// <summary>
        /// Builds a CallObjectMethod request: a 16-byte header of code, object ID, method index and
        /// a caller-chosen ID, followed by the arguments in the order the Write methods are called.
        /// </summary>
        protected class ArgumentBlockBuilder
        {
            readonly BinaryWriter _Writer;
            MemoryStream _Stream = new MemoryStream();

            public ArgumentBlockBuilder(UInt32 randomID)
            {
                _Writer = new BinaryWriter(_Stream);
                // The object ID and method index are zero placeholders here, patched at offsets 4
                // and 8 by BuildMessage.
                _Writer.Write(MessageMagic + 2);
                _Writer.Write(0);
                _Writer.Write(0);
                _Writer.Write(randomID);
            }

            public void WriteBoolean(bool value) => WriteUInt8(value ? (byte)1 : (byte)0);
            public void WriteInt8(sbyte value) => _Writer.Write(value);
            public void WriteUInt8(byte value) => _Writer.Write(value);
            public void WriteInt16(Int16 value) => _Writer.Write(value);
            public void WriteUInt16(UInt16 value) => _Writer.Write(value);
            public void WriteInt32(Int32 value) => _Writer.Write(value);
            public void WriteUInt32(UInt32 value) => _Writer.Write(value);
            public void WriteInt64(Int64 value) => _Writer.Write(value);
            public void WriteUInt64(UInt64 value) => _Writer.Write(value);
            /// <summary>
            /// A handle travels as a plain Int32.
            /// </summary>
            public void WriteObjectHandle(int value) => WriteInt32(value);
            /// <summary>
            /// A char is sent as its 16-bit code unit.
            /// </summary>
            public void WriteWChar(char value) => WriteInt16((short)value);

            /// <summary>
            /// Writes an Int32 count, then each element through the callback. A null array is
            /// written as count 0, the same as an empty array.
            /// </summary>
            public void WriteArray<Ty>(Ty[] array, Action<ArgumentBlockBuilder, Ty> writeElement)
            {
                if (array == null)
                {
                    WriteInt32(0);
                    return;
                }
                WriteInt32(array.Length);
                for (int i = 0; i < array.Length; i++)
                    writeElement(this, array[i]);
            }

            /// <summary>
            /// ToArray copies the stream, and only the copy is patched. Example: objectID 7 and
            /// methodIndex 3 put 7 in bytes 4..7 and 3 in bytes 8..11.
            /// </summary>
            public byte[] BuildMessage(int objectID, int methodIndex)
            {
                var array = _Stream.ToArray();
                BitConverter.GetBytes(objectID).CopyTo(array, 4);
                BitConverter.GetBytes(methodIndex).CopyTo(array, 8);
                return array;
            }

            /// <summary>
            /// The length includes an appended NUL: "ab" is written as length 3 followed by 'a',
            /// 'b', 0. A null string concatenates to "\0" and is written as length 1.
            /// </summary>
            public void WriteString(string str)
            {
                var utf8str = Encoding.UTF8.GetBytes(str + "\0");
                WriteInt32(utf8str.Length);
                _Writer.Write(utf8str);
            }

            /// <summary>
            /// Sends only the element count (0 for null), no contents.
            /// </summary>
            public void WriteBufferLengthInElements<Ty>(Ty[] buffer) => WriteInt32(buffer?.Length ?? 0);
            /// <summary>
            /// Count-prefixed raw bytes; null is sent as count 0 with no data.
            /// </summary>
            public void WriteBuffer(byte[] buffer)
            {
                WriteInt32(buffer?.Length ?? 0);
                if (buffer != null)
                    _Writer.Write(buffer);
            }
        }

        /// <summary>
        /// Reads a reply sequentially. The constructor takes an Int32 at initialOffset as UniqueID
        /// and starts reading after it. Each read checks the bounds against _Length before
        /// advancing _Offset.
        /// </summary>
        protected class ReplyBlockReader
        {
            byte[] _Buffer;
            int _Offset;

            public ReplyBlockReader(byte[] reply, int initialOffset)
            {
                _Buffer = reply;
                UniqueID = BitConverter.ToInt32(reply, initialOffset);
                _Offset = initialOffset + 4;
                _Length = reply.Length;
            }

            /// <summary>
            /// Callers compare it to the ID they expect through ValidateUniqueID.
            /// </summary>
            public readonly int UniqueID;

            public void ValidateUniqueID(int expectedID)
            {
                if (UniqueID != expectedID)
                    throw new Exception($"Unexpected context ID: 0x{UniqueID:x8}; expected 0x{expectedID:X8}");
            }

            int _Length;

            public int ReadObjectHandle() => ReadInt32();

            public int ReadInt32()
            {
                if (_Offset + 4 > _Length)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset})");
                var value = BitConverter.ToInt32(_Buffer, _Offset);
                _Offset += 4;
                return value;
            }
            public sbyte ReadInt8()
            {
                if (_Offset + 1 > _Length)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset})");
                var value = (sbyte)_Buffer[_Offset];
                _Offset += 1;
                return value;
            }
            public bool ReadBoolean() => ReadInt8() != 0;
            public byte ReadUInt8()
            {
                if (_Offset + 1 > _Length)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset})");
                var value = _Buffer[_Offset];
                _Offset += 1;
                return value;
            }
            public Int16 ReadInt16()
            {
                if (_Offset + 2 > _Length)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset})");
                var value = BitConverter.ToInt16(_Buffer, _Offset);
                _Offset += 2;
                return value;
            }
            public UInt16 ReadUInt16()
            {
                if (_Offset + 2 > _Length)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset})");
                var value = BitConverter.ToUInt16(_Buffer, _Offset);
                _Offset += 2;
                return value;
            }
            public UInt32 ReadUInt32()
            {
                if (_Offset + 4 > _Length)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset})");
                var value = BitConverter.ToUInt32(_Buffer, _Offset);
                _Offset += 4;
                return value;
            }
            public Int64 ReadInt64()
            {
                if (_Offset + 8 > _Length)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset})");
                var value = BitConverter.ToInt64(_Buffer, _Offset);
                _Offset += 8;
                return value;
            }
            public UInt64 ReadUInt64()
            {
                if (_Offset + 8 > _Length)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset})");
                var value = BitConverter.ToUInt64(_Buffer, _Offset);
                _Offset += 8;
                return value;
            }
            /// <summary>
            /// The length prefix counts the trailing NUL, so len - 1 bytes are decoded but len are
            /// skipped. Example: len 3 decodes two bytes and advances three.
            /// </summary>
            public string ReadString()
            {
                int len = ReadInt32();
                if (len < 0)
                    throw new Exception($"Invalid string length: {len}");
                if (len > _Length - _Offset)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset}, length={len})");
                var value = Encoding.UTF8.GetString(_Buffer, _Offset, len - 1);
                _Offset += len;
                return value;
            }

            /// <summary>
            /// Rejects a count above the remaining byte count before allocating. That is only a
            /// coarse bound, since an element may take more than one byte, so each element read
            /// still checks its own bounds.
            /// </summary>
            public Ty[] ReadArray<Ty>(Func<ReplyBlockReader, Ty> readElement)
            {
                int len = ReadInt32();
                if (len < 0)
                    throw new Exception($"Invalid array length: {len}");
                if (len > _Length - _Offset)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset}, length={len})");
                var result = new Ty[len];
                for (int i = 0; i < len; i++)
                    result[i] = readElement(this);
                return result;
            }
            /// <summary>
            /// Fills only the first len slots of the caller's array and leaves the rest unchanged.
            /// A count larger than the array throws.
            /// </summary>
            public void FillArray<Ty>(Ty[] array, Func<ReplyBlockReader, Ty> readElement)
            {
                int len = ReadInt32();
                if (len < 0 || len > array.Length)
                    throw new Exception($"Invalid array length: {len}");
                for (int i = 0; i < len; i++)
                    array[i] = readElement(this);
            }

            /// <summary>
            /// Copies len bytes into the start of the caller's buffer. The count must fit both the
            /// buffer and the remaining reply.
            /// </summary>
            public void FillBuffer(byte[] buffer)
            {
                int len = ReadInt32();
                if (len < 0 || len > buffer.Length)
                    throw new Exception($"Invalid buffer length: {len}");
                if (len > _Length - _Offset)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset}, length={len})");
                Array.Copy(_Buffer, _Offset, buffer, 0, len);
                _Offset += len;
            }

            /// <summary>
            /// Unlike FillBuffer, this returns a freshly allocated array sized to the count.
            /// </summary>
            public byte[] ReadBuffer()
            {
                int len = ReadInt32();
                if (len < 0)
                    throw new Exception($"Invalid buffer length: {len}");
                if (len > _Length - _Offset)
                    throw new Exception($"Cannot read past the end of buffer (offset={_Offset}, length={len})");
                var result = new byte[len];
                Array.Copy(_Buffer, _Offset, result, 0, len);
                _Offset += len;
                return result;
            }
        }


        /// <summary>
        /// Patches the object ID and method index into the builder's message and sends it. The
        /// reply is captured by the lambda and validated after Transact returns. The reader starts
        /// at offset 4, past the response code.
        /// </summary>
        protected ReplyBlockReader CallObjectMethod(RemoteObjectHandle hObject, int methodIndex, ArgumentBlockBuilder args)
        {
            var request = args.BuildMessage(hObject.ID, methodIndex);

            byte[] reply = null;
            _Channel.Transact(request, (block) =>
            {
                // Throws inside the transport's callback, so this exception surfaces wherever the
                // transport invokes it.
                if (block.Length < 4)
                    throw new Exception("Unexpected reply size");
                reply = block;
            });
            ValidateResponse(reply, RemotingEngineResponse.MethodCalled);
            return new ReplyBlockReader(reply, 4);
        }

        /// <summary>
        /// Request is 8 bytes: code and handle ID. Only OK is accepted as a reply.
        /// </summary>
        protected void ReleaseRemoteObject(RemoteObjectHandle hObject)
        {
            byte[] request = new byte[8];
            BitConverter.GetBytes(MessageMagic + 3).CopyTo(request, 0);
            BitConverter.GetBytes(hObject.ID).CopyTo(request, 4);

            var replyReceiver = new SimpleReplyReceiver();
            _Channel.Transact(request, replyReceiver.ReceiveCallback);
            ValidateResponse(replyReceiver.Reply, RemotingEngineResponse.OK);
        }

        /// <summary>
        /// Base for typed proxies: forwards method calls through its client while connected and
        /// releases the remote object once, either explicitly or on finalization.
        /// </summary>
        protected class ProxyBase
        {
            readonly RemotingEngineClient _Client;
            readonly RemoteObjectHandle _Handle;
            /// <summary>
            /// 0 while connected, 1 after Disconnect. It is set with Interlocked.Exchange, so only
            /// the first caller, including the finalizer, sends the release.
            /// </summary>
            int _Disconnected;
            protected ReplyBlockReader CallObjectMethod(int methodIndex, ArgumentBlockBuilder args)
            {
                if (_Disconnected != 0)
                    throw new Exception("The remoting proxy has been disconnected from the remote object");
                return _Client.CallObjectMethod(_Handle, methodIndex, args);
            }

            public ProxyBase(RemotingEngineClient client, RemoteObjectHandle handle)
            {
                _Client = client;
                _Handle = handle;
            }

            /// <summary>
            /// Writes this proxy's handle ID so the proxy can be passed as an argument.
            /// </summary>
            public void Serialize(ArgumentBlockBuilder builder) => builder.WriteObjectHandle(_Handle.ID);

            public void Disconnect()
            {
                if (0 == System.Threading.Interlocked.Exchange(ref _Disconnected, 1))
                    _Client.ReleaseRemoteObject(_Handle);
            }

            /// <summary>
            /// Exceptions are swallowed, because one escaping a finalizer would terminate the
            /// process.
            /// </summary>
            ~ProxyBase()
            {
                try { Disconnect(); }
                catch { }
            }

            /// <summary>
            /// Asks the server for iface by its Type.GUID and wraps the new handle as a separate
            /// proxy. This proxy stays connected, so each one needs its own release.
            /// </summary>
            public object Cast(Type iface)
            {
                var newHandle = _Client.QueryInterface(_Handle, iface.GUID);
                return _Client.WrapHandle(iface, newHandle);
            }
        }

        /// <summary>
        /// Anything other than a ProxyBase, including null, throws instead of being ignored.
        /// </summary>
        public static void ReleaseObject(object obj)
        {
            (obj as ProxyBase ?? throw new Exception($"{obj} is not a remoting proxy")).Disconnect();
        }

        /// <summary>
        /// The cast to Ty throws InvalidCastException if WrapHandle returned an object that does
        /// not implement Ty.
        /// </summary>
        public static Ty Cast<Ty>(object obj)
        {
            return (Ty)(obj as ProxyBase ?? throw new Exception($"{obj} is not a remoting proxy")).Cast(typeof(Ty));
        }
    }

    /// <summary>
    /// Marker attribute with no data; nothing in this file reads it.
    /// </summary>
    public class CppEnumClassAttribute : Attribute { }
    /// <summary>
    /// QualifiedName is null when the constructor argument is omitted.
    /// </summary>
    public class CppExistingEnumAttribute : Attribute
    {
        public readonly string QualifiedName;
        public CppExistingEnumAttribute(string qualifiedName = null) => QualifiedName = qualifiedName;
    }
    /// <summary>
    /// Stores a field name; the attribute has no behaviour in this file.
    /// </summary>
    public class CppDefaultValueField : Attribute
    {
        public readonly string FieldName;
        public CppDefaultValueField(string fieldName) => FieldName = fieldName;
    }

    /// <summary>
    /// params allows no arguments, which gives an empty Types array.
    /// </summary>
    public class AssociatedRemotedTypesAttribute : Attribute
    {
        public readonly Type[] Types;
        public AssociatedRemotedTypesAttribute(params Type[] types) => Types = types;
    }

}
