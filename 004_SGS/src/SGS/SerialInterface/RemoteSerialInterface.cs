/*
 * Lets one computer share the serial interface of an opened device over TCP, and lets another use
 * it through the ISerialInterface calls. Add registers a listener per TCP port in a locked table
 * and starts a background thread that serves one client at a time. For each request frame, Execute
 * runs the operation on the local interface, and the result or exception goes back as a status
 * frame. RemoteSerialInterfaceClient first sends an Info request to learn the device identity and
 * versions, then sends one request per interface call and turns the status codes back into
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Obrinex.SGS.Common;

namespace Obrinex.SGS.SerialInterface
{
    /// <summary>
    /// Shares the serial interface of an opened device over TCP (see <see cref="RemoteSerialInterfaceClient"/>).
    /// A request is [op:byte][length:int32][payload], the answer [status:byte][length:int32][payload];
    /// status 0 is success, 1 an exception (payload: message), 2 a timeout.
    /// </summary>
    public static class RemoteSerialInterface
    {
        /// <summary>
        /// Each operation's byte value is its position in this list, from 0 (Info) to 10
        /// (ReadBlocking). Both ends cast it to and from a byte, so reordering or inserting members
        /// changes the wire format.
        /// </summary>
        internal enum Op : byte
        {
            Info, Open, Close, Reset, Purge, SetLatency, SetTimeouts, Write, Read, ReadSize, ReadBlocking
        }

        internal const byte STATUS_OK      = 0;
        internal const byte STATUS_ERROR   = 1;
        internal const byte STATUS_TIMEOUT = 2;

        /// <summary>
        /// Pairs a shared device with the interface that serves it; Add sets the listener.
        /// </summary>
        public class InterfaceInfo
        {
            public InterfaceInfo(IDevice device, ISerialInterface serial_interface)
            {
                Device = device;
                SerialInterface = serial_interface;
            }

            public IDevice Device { get; }
            public ISerialInterface SerialInterface { get; }

            internal TcpListener Listener { get; set; }
        }

        /// <summary>
        /// Keyed by TCP port. Every access in this class locks the dictionary itself.
        /// </summary>
        static readonly Dictionary<uint, InterfaceInfo> servers = new Dictionary<uint, InterfaceInfo>();

        /// <summary>
        /// Start sharing the interface on the given TCP port.
        /// </summary>
        public static void Add(uint port, InterfaceInfo info)
        {
            lock (servers) {
                // A port already in the table throws before any listener is created, so the
                // existing share keeps running.
                if (servers.ContainsKey(port)) {
                    throw new InvalidOperationException(string.Format(Unix.Catalog.GetString("The TCP port {0} is already in use."), port));
                }

                // Listens on all local addresses. If Start throws, the entry is not added and no
                // thread starts.
                info.Listener = new TcpListener(IPAddress.Any, (int)port);
                info.Listener.Start();
                servers.Add(port, info);
            }

            // Started outside the lock. As a background thread it does not keep the process alive.
            var thread = new Thread(() => Serve(info)) { IsBackground = true, Name = "RemoteSerialInterface" };
            thread.Start();
        }

        /// <summary>
        /// Stop sharing the interface on the given TCP port.
        /// </summary>
        public static void Remove(uint port)
        {
            lock (servers) {
                if (servers.TryGetValue(port, out var info)) {
                    // Stopping the listener makes the next AcceptTcpClient in Serve throw, which
                    // ends that thread. A client that is already connected is served until it
                    // disconnects.
                    info.Listener.Stop();
                    servers.Remove(port);
                }
            }
        }

        public static uint GetTcpPort(IDevice device)
        {
            lock (servers) {
                // Compares devices by reference and returns the first port that shares the given
                // device.
                foreach (var server in servers) {
                    if (server.Value.Device == device) {
                        return server.Key;
                    }
                }
            }

            // Reached only when no entry holds the device; thrown after the lock is released.
            throw new ArgumentException(Unix.Catalog.GetString("The device is not shared."));
        }

        static void Serve(InterfaceInfo info)
        {
            while (true) {
                TcpClient client;
                try {
                    // Blocks until a client connects. Later clients wait in the listener until the
                    // current one has gone.
                    client = info.Listener.AcceptTcpClient();
                }
                catch (Exception) {
                    return; // listener stopped
                }

                using (client)
                using (var stream = client.GetStream()) {
                    var reader = new BinaryReader(stream);
                    var writer = new BinaryWriter(stream);
                    try {
                        while (true) {
                            var op = (Op)reader.ReadByte();
                            // Request frame: one op byte, an Int32 length, then that many payload
                            // bytes.
                            var request = reader.ReadBytes(reader.ReadInt32());
                            byte status = STATUS_OK;
                            byte[] answer;
                            try {
                                // TimeoutException is caught before the general handler so the
                                // client can rethrow it as a timeout. Any other exception,
                                // including NotSupportedException for an unknown op, becomes
                                // status 1 with its message as UTF-8 payload.
                                answer = Execute(info, op, request);
                            }
                            catch (TimeoutException ex) {
                                status = STATUS_TIMEOUT;
                                answer = Encoding.UTF8.GetBytes(ex.Message);
                            }
                            catch (Exception ex) {
                                status = STATUS_ERROR;
                                answer = Encoding.UTF8.GetBytes(ex.Message);
                            }
                            // The answer mirrors the request: status byte, Int32 length, payload.
                            // Flush sends it before the next request is read.
                            writer.Write(status);
                            writer.Write(answer.Length);
                            writer.Write(answer);
                            writer.Flush();
                        }
                    }
                    catch (Exception) {
                        // client has gone: wait for the next one
                    }
                }
            }
        }

        static byte[] Execute(InterfaceInfo info, Op op, byte[] request)
        {
            var port = info.SerialInterface;
            byte[] data;

            switch (op) {
                // Info payload, read back in the same order by the client constructor: three
                // length-prefixed strings (null sent as empty), vendor and product id as UInt32,
                // then four version ids as Int32, with a missing version sent as 0.
                case Op.Info: {
                    var dev = info.Device;
                    var stream = new MemoryStream();
                    var writer = new BinaryWriter(stream);
                    writer.Write(dev.Info.Manufacturer ?? string.Empty);
                    writer.Write(dev.Info.SerialNumber ?? string.Empty);
                    writer.Write(dev.Info.Product ?? string.Empty);
                    writer.Write(dev.Info.VendorId);
                    writer.Write(dev.Info.ProductId);
                    foreach (var v in new[] { dev.VersionInfo.ProtocolVersion, dev.VersionInfo.FirmwareVersion,
                                              dev.VersionInfo.ScanEngineVersion, dev.VersionInfo.HardwareVersion }) {
                        writer.Write(v?.Id ?? 0);
                    }
                    writer.Flush();
                    return stream.ToArray();
                }

                // the device that shares the interface keeps it open
                case Op.Open:
                case Op.Close:
                    return Array.Empty<byte>();

                case Op.Reset:       port.ResetDevice(); return Array.Empty<byte>();
                case Op.Purge:       port.Purge(); return Array.Empty<byte>();
                case Op.SetLatency:  port.SetLatency(); return Array.Empty<byte>();
                case Op.SetTimeouts:
                    // An empty payload selects the interface's default timeouts. Otherwise the
                    // first eight bytes are the read and write timeouts, as packed by the client's
                    // SetTimeouts(500, 1000).
                    if (request.Length == 0) {
                        port.SetTimeouts();
                    }
                    else {
                        port.SetTimeouts(BitConverter.ToInt32(request, 0), BitConverter.ToInt32(request, 4));
                    }
                    return Array.Empty<byte>();
                // The written byte count goes back as four BitConverter bytes, which the client
                // decodes.
                case Op.Write:       return BitConverter.GetBytes(port.Write(request));
                case Op.Read:        port.Read(out data); return data;
                case Op.ReadSize:    port.Read(out data, BitConverter.ToUInt32(request, 0)); return data;
                case Op.ReadBlocking:
                    // Only length and timeout cross the wire, so the server reads without an idle
                    // task.
                    return port.ReadBlocking(BitConverter.ToUInt32(request, 0), BitConverter.ToInt32(request, 4));

                default:
                    throw new NotSupportedException(op.ToString());
            }
        }
    }

    /// <summary>
    /// Serial interface of a device shared by <see cref="RemoteSerialInterface"/> on another computer.
    /// </summary>
    public class RemoteSerialInterfaceClient : ISerialInterface
    {
        readonly TcpClient client;
        readonly BinaryReader reader;
        readonly BinaryWriter writer;

        public RemoteSerialInterfaceClient(string server, uint port)
        {
            try {
                // A failed connection surfaces as RpcException with status Unavailable, the same
                // as a transport failure during a call.
                client = new TcpClient(server, (int)port);
            }
            catch (SocketException ex) {
                throw CommunicationError(ex);
            }

            var stream = client.GetStream();
            reader = new BinaryReader(stream);
            writer = new BinaryWriter(stream);

            // The first request after connecting fetches identity and versions. Setting the client
            // on the DeviceInfo makes its IsRemote true.
            var info = new BinaryReader(new MemoryStream(Call(RemoteSerialInterface.Op.Info)));
            DeviceInfo = new DeviceInfo(info.ReadString(), info.ReadString(), info.ReadString(), info.ReadUInt32(), info.ReadUInt32()) {
                RemoteSerialInterfaceClient = this
            };
            // A version the server sent as 0 becomes 0.0.
            VersionInfo = new VersionInfo(new Common.Version(info.ReadInt32()), new Common.Version(info.ReadInt32()),
                                          new Common.Version(info.ReadInt32()), new Common.Version(info.ReadInt32()));
        }

        public DeviceInfo DeviceInfo { get; }

        public VersionInfo VersionInfo { get; }

        public void Disconnect()
        {
            client.Close();
        }

        static Grpc.Core.RpcException CommunicationError(Exception ex)
        {
            return new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.Unavailable, ex.Message, ex));
        }

        byte[] Call(RemoteSerialInterface.Op op, params byte[][] payload)
        {
            // Payload parts are joined in order, so two four-byte values give one eight-byte
            // payload.
            var request = payload.SelectMany(p => p).ToArray();
            byte status;
            byte[] answer;

            // The lock keeps each request together with its answer when several threads share the
            // client, so no caller receives another caller's answer.
            lock (client) {
                try {
                    writer.Write((byte)op);
                    writer.Write(request.Length);
                    writer.Write(request);
                    writer.Flush();

                    status = reader.ReadByte();
                    answer = reader.ReadBytes(reader.ReadInt32());
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException) {
                    throw CommunicationError(ex);
                }
            }

            // Status 2 becomes TimeoutException, and any value other than 0 or 2 becomes
            // IOException, both carrying the server's message.
            switch (status) {
                case RemoteSerialInterface.STATUS_OK:      return answer;
                case RemoteSerialInterface.STATUS_TIMEOUT: throw new TimeoutException(Encoding.UTF8.GetString(answer));
                default:                                   throw new IOException(Encoding.UTF8.GetString(answer));
            }
        }

        /// <summary>
        /// The serial number is not sent. The shared device is already open on the server, where
        /// Open and Close do nothing.
        /// </summary>
        public void OpenBySerialNumber(string serial) => Call(RemoteSerialInterface.Op.Open);

        public void Close() => Call(RemoteSerialInterface.Op.Close);

        public void ResetDevice() => Call(RemoteSerialInterface.Op.Reset);

        public void Purge() => Call(RemoteSerialInterface.Op.Purge);

        public void SetLatency() => Call(RemoteSerialInterface.Op.SetLatency);

        public void SetTimeouts() => Call(RemoteSerialInterface.Op.SetTimeouts);

        public void SetTimeouts(int read_timeout, int write_timeout)
        {
            Call(RemoteSerialInterface.Op.SetTimeouts, BitConverter.GetBytes(read_timeout), BitConverter.GetBytes(write_timeout));
        }

        public uint Write(byte[] data)
        {
            // Decodes the four-byte count returned by the server's Write.
            return BitConverter.ToUInt32(Call(RemoteSerialInterface.Op.Write, data), 0);
        }

        public uint Read(out byte[] data)
        {
            data = Call(RemoteSerialInterface.Op.Read);
            return (uint)data.Length;
        }

        public uint Read(out byte[] data, uint size)
        {
            data = Call(RemoteSerialInterface.Op.ReadSize, BitConverter.GetBytes(size));
            return (uint)data.Length;
        }

        public byte[] ReadBlocking(uint len, int timeout, IdleTaskHandler idle_task = null)
        {
            // The idle task is not sent; the call blocks until the server answers.
            return Call(RemoteSerialInterface.Op.ReadBlocking, BitConverter.GetBytes(len), BitConverter.GetBytes(timeout));
        }

        public DriverType DriverType {
            get { return DriverType.None; }
        }
    }
}
