using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Dravidor.RemotingEngine.Runtime;
using Xunit;

namespace DravidorRemotingEngineRuntime.Tests
{
    [Guid("2B0E8E61-8D7C-4C43-9B7E-3E3D2A1B0C01")]
    public interface IGreeter { string Greet(string name); }

    // A generated-style proxy client, as the code generator would write one, over an in-memory server.
    class GreeterClient : RemotingEngineClient
    {
        public GreeterClient(IRemotingEngineTransport channel) : base(channel) { }

        public IGreeter Create() => (IGreeter)WrapHandle(typeof(IGreeter), CreateRemoteObject(Guid.NewGuid(), typeof(IGreeter).GUID));

        protected override object WrapHandle(Type iface, RemoteObjectHandle handle) => new GreeterProxy(this, handle);

        class GreeterProxy : ProxyBase, IGreeter
        {
            public GreeterProxy(RemotingEngineClient client, RemoteObjectHandle handle) : base(client, handle) { }

            public string Greet(string name)
            {
                var args = new ArgumentBlockBuilder(0x1234);
                args.WriteString(name);
                var reply = CallObjectMethod(0, args);
                reply.ValidateUniqueID(0x1234);
                return reply.ReadString();
            }
        }
    }

    class InMemoryServer : IRemotingEngineTransport
    {
        public readonly List<int> Released = new List<int>();
        public int? FailWithHResult;
        int _NextHandle = 1;

        public void Transact(byte[] message, Action<byte[]> replyHandler)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            int code = reader.ReadInt32() - 0x55AA0001;
            var reply = new BinaryWriter(new MemoryStream());
            if (FailWithHResult is int hr)
            {
                reply.Write(0x80000001);
                reply.Write(hr);
            }
            else if (code == 0)
            {
                reply.Write(2);
                reply.Write(_NextHandle++);
            }
            else if (code == 2)
            {
                reader.ReadInt32();
                reader.ReadInt32();
                int uniqueID = reader.ReadInt32();
                int len = reader.ReadInt32();
                var name = Encoding.UTF8.GetString(reader.ReadBytes(len - 1));
                var text = Encoding.UTF8.GetBytes("Hello, " + name + "\0");
                reply.Write(3);
                reply.Write(uniqueID);
                reply.Write(text.Length);
                reply.Write(text);
            }
            else if (code == 3)
            {
                Released.Add(reader.ReadInt32());
                reply.Write(1);
            }
            replyHandler(((MemoryStream)reply.BaseStream).ToArray());
        }

        public void Dispose() { }
    }

    public class RemotingEngineClientTests
    {
        [Fact]
        public void ProxyCallsRemoteMethodAndReleasesItsHandleOnce()
        {
            var server = new InMemoryServer();
            var greeter = new GreeterClient(server).Create();

            Assert.Equal("Hello, world", greeter.Greet("world"));

            RemotingEngineClient.ReleaseObject(greeter);
            RemotingEngineClient.ReleaseObject(greeter);
            Assert.Equal(new[] { 1 }, server.Released);
            Assert.Throws<Exception>(() => greeter.Greet("again"));
        }

        [Fact]
        public void ServerErrorsBecomeExceptions()
        {
            var server = new InMemoryServer { FailWithHResult = unchecked((int)0x80004005) };
            var ex = Assert.Throws<Exception>(() => new GreeterClient(server).Create());
            Assert.Contains("80004005", ex.Message);
            Assert.Throws<Exception>(() => RemotingEngineClient.ReleaseObject("not a proxy"));
        }
    }
}
