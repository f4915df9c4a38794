/*
 * Exercises the SGS-NT frame from two sides. Command and Response frames are built and checked
 * directly, and a simulated USB device is opened through the device list and made to tamper with
 * its next response. This shows how the host's checksum check, its re-reading, its errno mapping
 * and its payload-length limit appear to an ordinary device caller. The Frame helper copies a
 * command's header and writes errno, the length field and a matching checksum. Each test gets a
 * fresh simulator from the constructor. Dispose closes the device list before detaching the
 * simulator, and the UsbBus collection keeps these tests from running in parallel with others on
 * the bus.
 */
using System;
using System.Linq;
using System.Text;
using LibUsbDotNet;
using Obrinex.SGS;
using Obrinex.SGS.SgsNt.Protocol;
using SgsSimulator;
using Xunit;
using static Obrinex.SGS.SgsNt.Protocol.BaseProtocol;

namespace Obrinex.Tests.SgsNt
{
    /// <summary>
    /// The rules of the SGS-NT frame (8-byte header, payload, CRC-32 trailer): checksum, errno and payload length,
    /// as BaseProtocol checks them and as they reach a caller of a device from DeviceList.
    /// </summary>
    [Collection("UsbBus")]
    public class SgsNtFrameTests : IDisposable
    {
        /// <summary>
        /// The simulated device; its Firmware is where tests install TamperNextResponse and read
        /// how many bytes are still Available.
        /// </summary>
        readonly SgsNtUsbDevice sim;
        /// <summary>
        /// Host-side handle to the same device, looked up by serial in the constructor.
        /// </summary>
        readonly IDevice dev;

        public SgsNtFrameTests()
        {
            sim = SgsNtUsbDevice.Create(0x00, "NT200101", 1, false);
            // The simulator is attached before the lookup by its serial NT200101 below.
            UsbBus.Attach(sim);
            dev = SgsNtDeviceTests.Find("NT200101");
            // Set before Open; every failing device call below is then expected to throw, with the
            // protocol cause as InnerException.
            dev.DisableInternalExceptionHandling = true;
            dev.Open();
        }

        public void Dispose()
        {
            // The device list is closed before the simulator leaves the bus, so no open handle
            // points at a detached device.
            DeviceList.Close();
            UsbBus.Detach(sim);
        }

        /// <summary>
        /// Response frame to cmd (address and command echoed) with the given errno, length field and payload.
        /// </summary>
        static byte[] Frame(Command cmd, Errno errno, int length, byte[] payload)
        {
            // Sized from the actual payload, not from length, so the length field can be written
            // independently of the bytes that follow.
            var frame = new byte[HEADER_LENGTH + payload.Length + TRAILER_LENGTH];
            // The command's header (address and command letters) becomes the response header;
            // errno and length are overwritten next.
            Array.Copy(cmd.Buffer, frame, HEADER_LENGTH);
            // BitConverter writes in host byte order, and the ushort casts wrap any value above
            // 65535.
            BitConverter.GetBytes((ushort)errno).CopyTo(frame, OFFSET_ERRNO);
            BitConverter.GetBytes((ushort)length).CopyTo(frame, OFFSET_PAYLOAD_LENGTH);
            payload.CopyTo(frame, HEADER_LENGTH);
            // The checksum goes in last, after every other byte is in place; a later write would
            // invalidate it.
            ComputeChecksum(frame).CopyTo(frame, frame.Length - TRAILER_LENGTH);
            return frame;
        }

        /// <summary>
        /// RV to the device address, with no request payload (null type, length 0) and a string
        /// answer. Frame builds its responses against this command.
        /// </summary>
        static readonly Command ReadVersion = new Command(AddressType.DEV_ADDRESS, 'R', 'V', null, 0, typeof(string));

        [Fact]
        public void ResponseCheckVerifiesChecksumAndCommand()
        {
            // Errno NoSuchDevice with a valid checksum: Check returns the errno instead of
            // throwing, and the payload still reads as "1.7".
            var frame = Frame(ReadVersion, Errno.NoSuchDevice, 3, Encoding.ASCII.GetBytes("1.7"));
            Assert.Equal(Errno.NoSuchDevice, new Response(frame, typeof(string)).Check(ReadVersion));
            Assert.Equal("1.7", new Response(frame, typeof(string)).StringValue);

            // Flipping bit 4 of any single byte, whether header, payload or trailer, must fail
            // Check. ThrowsAny accepts any exception type, and only the payload case below pins
            // ChecksumException.
            for (int i = 0; i < frame.Length; i++) {
                var corrupt = (byte[])frame.Clone();
                corrupt[i] ^= 0x10;
                Assert.ThrowsAny<Exception>(() => new Response(corrupt, typeof(string)).Check(ReadVersion));
            }
            var flipped_payload = (byte[])frame.Clone();
            // A payload flip leaves the header matching, so the only failure left is the checksum.
            flipped_payload[HEADER_LENGTH] ^= 0x01;
            Assert.Throws<ChecksumException>(() => new Response(flipped_payload, typeof(string)).Check(ReadVersion));

            // A correct RV frame checked against RM fails with a plain Exception whose message
            // names both commands.
            var other_command = new Command(AddressType.DEV_ADDRESS, 'R', 'M', null, 0, typeof(string));
            var e = Assert.Throws<Exception>(() => new Response(frame, typeof(string)).Check(other_command));
            Assert.Contains("'RV' to command 'RM'", e.Message);
        }

        [Fact]
        public void CommandFrameCarriesHeaderPayloadAndChecksum()
        {
            // Header bytes expected below: 0x01 for Peripheral in byte 0, the letters F and P in
            // bytes 4 and 5, payload length 4 in byte 6, then -3840 as Int32 and the checksum
            // trailer.
            var cmd = new Command(AddressType.Peripheral, 'F', 'P', typeof(int), 4, null) { Int32Value = -3840 };
            // UpdateChecksum comes after Int32Value is set; the trailer is then compared with
            // ComputeChecksum over the finished buffer.
            cmd.UpdateChecksum();
            var frame = cmd.Buffer;

            Assert.Equal(HEADER_LENGTH + 4 + TRAILER_LENGTH, frame.Length);
            Assert.Equal(new byte[] { 0x01, 0, 0, 0, (byte)'F', (byte)'P', 4, 0 }, frame.Take(HEADER_LENGTH));
            Assert.Equal(-3840, BitConverter.ToInt32(frame, HEADER_LENGTH));
            Assert.Equal(ComputeChecksum(frame), frame.Skip(HEADER_LENGTH + 4));
            // The copy keeps the 4-byte payload, so the 8-character string "too long" is refused
            // with ArgumentException.
            Assert.Throws<ArgumentException>(() => new Command(cmd) { StringValue = "too long" });
        }

        [Fact]
        public void BadChecksumIsReadAgain()
        {
            // the device sends the payload and trailer once more after a corrupt frame
            sim.Firmware.TamperNextResponse = frame => {
                // Every bit of the first payload byte is flipped. Then comes only the original
                // payload and trailer, without a header, which the host must read as its second
                // attempt.
                var corrupt = (byte[])frame.Clone();
                corrupt[HEADER_LENGTH] ^= 0xFF;
                return corrupt.Concat(frame.Skip(HEADER_LENGTH)).ToArray();
            };
            // Succeeds only if the host reads once more after the checksum failure and accepts the
            // intact copy.
            Assert.Equal("SGS-NT 2.5 protocol 1.1", dev.ReadVersionString());
        }

        [Fact]
        public void LastingBadChecksumReachesTheCaller()
        {
            // first reading and five retries all corrupt
            sim.Firmware.TamperNextResponse = frame => {
                var corrupt = (byte[])frame.Clone();
                // Only the last trailer byte is flipped, so header and payload parse but the
                // checksum fails.
                corrupt[frame.Length - 1] ^= 0xFF;
                // The corrupt frame plus five corrupt payload-and-trailer copies gives six
                // readings in all.
                return corrupt.Concat(Enumerable.Repeat(corrupt.Skip(HEADER_LENGTH), 5).SelectMany(b => b)).ToArray();
            };
            var e = Assert.ThrowsAny<Exception>(() => dev.ReadVersionString());
            Assert.IsType<ChecksumException>(e.InnerException);
            // Available 0 shows the host read all six copies before giving up.
            Assert.Equal(0, sim.Firmware.Available);
        }

        [Fact]
        public void ErrnoReachesTheCaller()
        {
            // no individual key pad programmed: the device answers 'KR' with an error number
            var e = Assert.ThrowsAny<Exception>(() => dev.ReadIndividualKey(new byte[32]));
            // The errno surfaces as an SgsException whose message names it and whose Device is
            // this same handle.
            var sgs = Assert.IsType<SgsException>(e.InnerException);
            Assert.Contains("NotProgrammed", sgs.Message);
            Assert.Same(dev, sgs.Device);

            // where the caller asks for the error number, it gets it: no finder attached
            Assert.False(dev.IsFinder);
        }

        /// <summary>
        /// Boundary pair: a payload of exactly MAX_PAYLOAD_LENGTH is read back, and one byte more
        /// is refused. The expected message pins the limit at 17408.
        /// </summary>
        [Theory]
        [InlineData(MAX_PAYLOAD_LENGTH, true)]
        [InlineData(MAX_PAYLOAD_LENGTH + 1, false)]
        public void PayloadLengthLimit(int length, bool accepted)
        {
            var text = new string('x', length);
            // The firmware's real answer is replaced by a Success frame whose length field matches
            // the text, so only the length decides.
            sim.Firmware.TamperNextResponse = frame => Frame(ReadVersion, Errno.Success, length, Encoding.ASCII.GetBytes(text));

            if (accepted) {
                Assert.Equal(text, dev.ReadVersionString());
            }
            else {
                var e = Assert.ThrowsAny<Exception>(() => dev.ReadVersionString());
                // 17409 is MAX_PAYLOAD_LENGTH + 1, reported against the limit.
                Assert.Contains("Payload length exceeds transfer limit: 17409 > 17408", e.Message);
            }
        }
    }
}
