using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Dravidor.Core.Collections;
using Dravidor.Core.Tools;
using ObroVex.Interfaces;

internal class EvaluationModelServiceDriver : IChatServiceDriver, LocalDriverInfo, IDisposable
{
    public static string ServerHostOverride;

    public string ServiceName => "(Evaluation models)";

    public string DisplayName => "com.dravidor.model-evaluation";
    public string BaseUrl => null;
    public string ApiKeyUrl => null;

    public ChatCompletionServiceDriverFlags Flags => ChatCompletionServiceDriverFlags.None;
    public IChatCompletionClient CreateClient(ChatClientContext a_Context, ChatCompletionServiceParameters a_Params) => new GenericLLMClient(this, a_Context, a_Params, AcquireConnection());

    LinkedList<ModelServerConnection> m_ActiveSessions = new LinkedList<ModelServerConnection>();

    private readonly byte[] m_PublicKeyX;
    private RSACryptoServiceProvider m_Key;
    private readonly LicenseEngine m_License;

    public EvaluationModelServiceDriver(LicenseEngine a_License)
    {
        m_Key = ClientAuthentication.GetOrCreatePrivateKey("com.dravidor.chattp", 2048, storeToPermanentStorage: true);
        m_PublicKeyX = m_Key.ExportParameters(false).Modulus;
        m_License = a_License ?? throw new ArgumentNullException();
    }

    public PooledConnection AcquireConnection()
    {
        for (var i = m_ActiveSessions.First; i != null; )
        {
            var next = i.Next;
            if (i.Value.CheckAlive())
            {
                m_ActiveSessions.Remove(i);
                return new PooledConnection(this, i.Value);
            }

            m_ActiveSessions.Remove(i);
            i = next;
        }

        return new PooledConnection(this, new ModelServerConnection(m_Key, m_PublicKeyX, m_License));
    }

    public void Dispose()
    {
        foreach (var s in m_ActiveSessions)
            try { s.Dispose(); } catch { }
    }

    public class PooledConnection : IResourceHandle, IDisposable
    {
        private ModelServerConnection m_Session;
        private EvaluationModelServiceDriver m_Owner;

        internal PooledConnection(EvaluationModelServiceDriver owner, ModelServerConnection session)
        {
            m_Session = session;
            this.m_Owner = owner;
        }

        public ModelServerConnection Session => m_Session;

        public void Dispose()
        {
            m_Owner.m_ActiveSessions.AddLast(m_Session);
        }
    }
}

/// <summary>
/// Encrypted connection to the model evaluation server.
/// </summary>
public class ModelServerConnection : IDisposable
{
    TcpClient m_Client;
    NetworkStream m_Stream;
    const int k_Key = 0x44E098EE;


    private readonly EncryptedChannel m_Channel;
    private RandomNumberGenerator m_RNG;

    public bool CheckAlive()
    {
        try
        {
            var testRequest = new byte[16];
            m_RNG.GetBytes(testRequest);
            testRequest[0] = (byte)RequestKind.Kind3;
            m_Channel.Send(testRequest);
            var oldTimeout = m_Client.ReceiveTimeout;
            m_Client.ReceiveTimeout = 1000;
            var reply = m_Channel.Receive();
            m_Client.ReceiveTimeout = oldTimeout;
            if(reply[0] != 0)
                return false;
            for(int i=16;i<reply.Length;i++)
                if(reply[i] != ~testRequest[i])
                    return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        m_Client.Close();
    }

    public ModelServerConnection(RSACryptoServiceProvider a_Key, byte[] a_ServerKey, LicenseEngine a_License)
    {
        m_RNG = RandomNumberGenerator.Create();
        m_Client = new TcpClient();
        m_Client.Connect(EvaluationModelServiceDriver.ServerHostOverride ?? "llm-backend.example", 11777);
        m_Stream = m_Client.GetStream();

        var handshakeSend = new byte[256 + 32 + 32 + 4];
        m_RNG.GetBytes(handshakeSend);
        for (int i = 0; i < 256; i++)
            handshakeSend[i] = (byte)(a_ServerKey[i] ^ handshakeSend[256 + i % (EncryptedChannel.BlockSize * 2)]);
        var hash = SHA256.Create().ComputeHash(handshakeSend, 0, 256 + 32);
        if (hash.Length != 32)
            throw new Exception("Invalid hash");
        hash.CopyTo(handshakeSend, 256 + 32);
        BitConverter.GetBytes(k_Key ^ BitConverter.ToInt32(handshakeSend, EncryptedChannel.BlockSize - 3)).CopyTo(handshakeSend, 256 + 32 + 32);

        m_Stream.Write(handshakeSend, 0, handshakeSend.Length);

        var handshakeReply = new byte[256];
        m_Stream.ReadBytes(handshakeReply, 0, handshakeReply.Length);
        var handshakeReply2 = a_Key.Decrypt(handshakeReply, false);

        m_Channel = new EncryptedChannel(m_Stream, handshakeReply2, isClient: false, RNG: m_RNG);

        //Send session setup frame
        var userID = new ClientInformation(null).GetIdentifierPixels();
        var licenseID = a_License.GetLicenseID() ?? new byte[0];
        Array.Resize(ref licenseID, 11);

        var ver = typeof(ModelServerConnection).Assembly.GetName().Version;
        if (userID.Length != 16)
            throw new Exception("Session failed");

        var setupFrame = new byte[EncryptedChannel.BlockSize];
        m_RNG.GetBytes(setupFrame);
        setupFrame[0] = (byte)RequestKind.Kind0;

        setupFrame[1] = (byte)ver.MinorRevision;
        setupFrame[2] = (byte)ver.Minor;
        setupFrame[3] = (byte)ver.MajorRevision;
        setupFrame[4] = (byte)ver.Major;

        licenseID.CopyTo(setupFrame, 5);

        m_Channel.Send(setupFrame);
        m_Channel.Send(userID);

        setupFrame = m_Channel.Receive();
        if (setupFrame[0] != 0)
            throw new Exception("Invalid response from the server");

        var inMessages = BitConverter.ToInt32(setupFrame, 1);
        var outMessages = BitConverter.ToInt32(setupFrame, 5);
    }

    public ModelEntry[] ListModels(out string usage)
    {
        var rq = new byte[EncryptedChannel.BlockSize];
        m_RNG.GetBytes(rq);
        rq[0] = (byte)RequestKind.Kind1;

        m_Channel.Send(rq);
        var reader = m_Channel.ReceiveModelList(out var replyCode);
        var count = reader.ReadInt32();
        if (count < 0 || count > 1024)
            throw new Exception("Invalid model list");
        var models = new ModelEntry[count];
        for (int i = 0; i < models.Length; i++)
            models[i] = new ModelEntry() { Id = reader.ReadString(), Name = reader.ReadString() };

        usage = reader.ReadString();
        return models;
    }

    public ChatResult SendChat(string modelName, ChatMessageBase[] inputMessages, TaskContext progress, Action<ChatChunk> chunkReporter)
    {
        using (progress?.RegisterCancelCallback(Close, false))
        {
            var msb = new MemoryStream();
            var bw = new BinaryWriter(msb);
            bw.Write((byte)RequestKind.Kind2);
            bw.Write(0);
            bw.Write(modelName);
            bw.Write(inputMessages.Length);
            foreach (var _msg in inputMessages)
                if (_msg is TextChatMessage msg)
                {
                    bw.Write((byte)msg.Origin);
                    bw.Write(msg.Text);
                }


            m_Channel.SendFramed(msb.ToArray(), 1);
            var tr = new ChatReplyParser(chunkReporter);
            while (!tr.IsFinished)
            {
                var rp = m_Channel.Receive();
                tr.Feed(rp);
            }
            if (tr.ErrorMessage != null)
                throw new Exception(tr.ErrorMessage);
            return tr.Summary;
        }
    }

    private void Close() => m_Client.Close();

    /// <summary>
    /// AES-CBC block channel over the network stream.
    /// </summary>
    private class EncryptedChannel
    {
        readonly NetworkStream m_Stream;
        readonly RandomNumberGenerator m_RNG;
        ICryptoTransform m_Encryptor, m_Decryptor;
        int m_BytesWritten, m_BytesRead;
        byte[] m_BufferOut = new byte[BlockSize];
        byte[] m_BufferIn = new byte[BlockSize];
        byte[] m_BufferInTmp = new byte[BlockSize];

        public const int BlockSize = 16;
        public EncryptedChannel(NetworkStream stream, byte[] key, bool isClient, RandomNumberGenerator RNG)
        {
            var Aes = System.Security.Cryptography.Aes.Create();
            Aes.Padding = System.Security.Cryptography.PaddingMode.None;
            Aes.KeySize = 256;
            Aes.BlockSize = 128;
            Aes.Mode = CipherMode.CBC;

            if (isClient)
            {
                m_Encryptor = Aes.CreateEncryptor(key.Slice(0, 32), key.Slice(32, BlockSize));
                m_Decryptor = Aes.CreateDecryptor(key.Slice(0, 32), key.Slice(48, BlockSize));
            }
            else
            {
                m_Encryptor = Aes.CreateEncryptor(key.Slice(0, 32), key.Slice(48, BlockSize));
                m_Decryptor = Aes.CreateDecryptor(key.Slice(0, 32), key.Slice(32, BlockSize));
            }

            m_Stream = stream;
            m_RNG = RNG;
        }

        public void Send(byte[] input) => Send(input, 0, input.Length);
        public void Send(byte[] input, int off, int size)
        {
            m_Encryptor.TransformBlock(input, off, size, m_BufferOut, 0);
            m_BytesWritten++;
            m_Stream.Write(m_BufferOut, 0, m_BufferOut.Length);
        }

        public byte[] Receive()
        {
            if (m_Stream.ReadBytes(m_BufferInTmp, 0, m_BufferInTmp.Length) != m_BufferInTmp.Length)
                throw new Exception("The server has unexpectedly closed connection");

            m_Decryptor.TransformBlock(m_BufferInTmp, 0, m_BufferInTmp.Length, m_BufferIn, 0);
            m_BytesRead++;
            return m_BufferIn;
        }

        public void SendFramed(byte[] input, int inputOffsetForLengthWriting)
        {
            int pos = 0;
            BitConverter.GetBytes(input.Length).CopyTo(input, inputOffsetForLengthWriting);
            while (pos < input.Length)
            {
                var toWrite = input.Length - pos;
                if (toWrite >= BlockSize)
                {
                    Send(input, pos, BlockSize);
                    pos += BlockSize;
                    continue;
                }

                var padData = new byte[BlockSize];
                m_RNG.GetBytes(padData);
                Array.Copy(input, pos, padData, 0, toWrite);
                Send(padData);
                pos += toWrite;
            }
        }

        public MemoryChunk ReceiveModelList(out ReplyCode replyCode)
        {
            var reply = Receive();
            var expectedLen = BitConverter.ToInt32(reply, 1);
            if (expectedLen < 0 || expectedLen > 32 * 1024 * 1024)
                throw new Exception("Invalid model list");
            var buffer = new byte[expectedLen];

            int toCopy, totalCopied = 0;
            while (totalCopied < expectedLen)
            {
                toCopy = Math.Min(expectedLen - totalCopied, reply.Length);
                Array.Copy(reply, 0, buffer, totalCopied, toCopy);
                totalCopied += toCopy;
                if (totalCopied >= expectedLen)
                    break;
                reply = Receive();
            }

            replyCode = (ReplyCode)buffer[0];
            return new MemoryChunk(buffer, 5, -1);
        }
    }

    private class ChatReplyParser
    {

        Action<ChatChunk> m_ChunkReporter;


        int m_Position, m_BytesRead;
        ChatResult m_Summary;

        bool m_Complete;
        ParserState m_State;
        string m_ErrorMessage;

        private CompactArray<byte> m_Buffer = new CompactArray<byte>(1024, 4, 3);

        public ChatReplyParser(Action<ChatChunk> a_ChunkReporter)
        {
            this.m_ChunkReporter = a_ChunkReporter;
        }

        public bool IsFinished
        {
            get => m_Complete;
            private set => m_Complete = value;
        }

        public ChatResult Summary => m_Summary;

        private bool ReadByte(ref int a_Position, out byte a_Result)
        {
            if (a_Position >= m_BytesRead)
            {
                a_Result = 0;
                return false;
            }

            a_Result = m_Buffer[a_Position++];
            return true;
        }

        public bool TryReadString(ref int position, int length, out string result)
        {
            if (length < 0 || position < 0)
                throw new Exception("Unsupported model reply.");

            var space = m_BytesRead - position;
            if (length > space)
            {
                result = null;
                return false;
            }

            result = Encoding.UTF8.GetString(m_Buffer.GetUnderlyingBuffer(), position, length);
            position += length;
            return true;
        }

        public bool TryReadVarInt(ref int a_Position, out int a_Result)
        {
            long result = 0;
            int shift = 0;
            a_Result = 0;
            while(true)
            {
                if (!ReadByte(ref a_Position, out var by))
                    return false;

                result |= (by & 0x7fL) << shift;
                if ((by & 0x80) == 0)
                    break;
                shift += 7;
            }

            if((result & (1L << shift + 6)) != 0)
                result |= ~((1L << (shift+6)) - 1);

            a_Result = (int)result;
            return true;
        }

        public void Feed(byte[] input)
        {
            if (input[0] == (byte)ReplyCode.Code2 || input[0] == (byte)ReplyCode.Code3)
            {
                m_Buffer.AddRange(input, 1, input.Length - 1);
                m_BytesRead += input.Length - 1;
                if (input[0] == (byte)ReplyCode.Code2)
                    DoTransform();
                return;
            }
            if (input[0] == (byte)ReplyCode.Code4)
            {
                var length = BitConverter.ToInt32(input, 1);
                if (length > 0)
                {
                    if (length > input.Length)
                        throw new Exception("Unexpected model reply");
                    var adjusted = m_BytesRead - (input.Length - 1) + (length - 1);
                    if (adjusted < m_Position || adjusted > m_BytesRead)
                        throw new Exception("Unexpected model reply");
                    m_BytesRead = adjusted;
                }

                DoTransform();
                return;
            }

            throw new Exception("Unexpected model reply");
        }

        public string ErrorMessage
        {
            get => m_ErrorMessage;
            private set => m_ErrorMessage = value;
        }

        void DoTransform()
        {
            while (m_Position < m_BytesRead)
            {
                int processedStart = m_Position;
                if(m_State == ParserState.Header)
                {
                    if(!TryReadVarInt(ref processedStart, out var len))
                        return;

                    if (len == 0)
                    {
                        m_Position = processedStart;
                        m_State = ParserState.Body;
                        continue;
                    }

                    if (len != 1)
                        throw new Exception("Unsupported model reply.");

                    if(!TryReadVarInt(ref processedStart, out len))
                        return;

                    if (!TryReadString(ref processedStart, len, out var errorText))
                        return;

                    ErrorMessage = errorText;
                    ChunkProcessed(processedStart);
                    continue;
                }

                if(m_State == ParserState.Body)
                {
                    if(!TryReadVarInt(ref processedStart, out var textLen))
                        return;

                    if(textLen > 0)
                    {
                        if(!TryReadString(ref processedStart, textLen, out var chunkText))
                            return;
                        if(!TryReadVarInt(ref processedStart, out var chunkIndex))
                            return;

                        m_Position = processedStart;
                        m_ChunkReporter?.Invoke(new ChatChunk() { Text = chunkText, Index = chunkIndex });
                        continue;
                    }

                    int errorSize;
                    if(!TryReadVarInt(ref processedStart, out errorSize))
                        return;
                    if (errorSize != 0)
                    {
                        if (!TryReadVarInt(ref processedStart, out textLen))
                            return;
                        if (!TryReadString(ref processedStart, textLen, out var errorText))
                            return;
                        throw new Exception(errorText);
                    }
                    if(!TryReadVarInt(ref processedStart, out textLen))
                        return;
                    if(!TryReadString(ref processedStart, textLen, out m_Summary.Usage.UsageSummary))
                        return;
                    if (!TryReadVarInt(ref processedStart, out m_Summary.Usage.PromptTokens))
                        return;
                    if (!TryReadVarInt(ref processedStart, out m_Summary.Usage.ResponseTokens))
                        return;
                    if (!TryReadVarInt(ref processedStart, out m_Summary.Usage.PromptBytes))
                        return;
                    if (!TryReadVarInt(ref processedStart, out m_Summary.Usage.ResponseBytes))
                        return;
                    if (!TryReadVarInt(ref processedStart, out m_Summary.Usage.TotalMilliseconds))
                        return;
                    if (!TryReadVarInt(ref processedStart, out m_Summary.StopReason))
                        return;
                    if (!TryReadVarInt(ref processedStart, out m_Summary.ExtraFlags))
                        return;

                    ChunkProcessed(processedStart);
                    continue;
                }
            }
        }

        enum ParserState
        {
            Header,
            Body,
        }

        void ChunkProcessed(int a_Position)
        {
            m_Position = a_Position;
            if (m_Position != m_BytesRead)
                throw new Exception("Model reply was not terminated properly");
            IsFinished = true;
        }
    }

    public struct ModelEntry
    {
        public string Id;
        public string Name;

        public override string ToString() => Name;
    }

    private enum RequestKind
    {
        Kind0,
        Kind1,
        Kind2,
        Kind3,
    }

    private enum ReplyCode
    {
        Code0,
        Code1,
        Code2,
        Code3,
        Code4,
    }

    public struct ChatResult
    {
        public ModelRunSummary Usage;
        public int StopReason;
        public int ExtraFlags;
    }

    public struct ChatChunk
    {
        public string Text;
        public int Index;
    }
}
