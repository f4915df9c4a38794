/*
 * Holds the finder's version data: four hardware bytes (board, reference wheel, light source,
 * casing), protocol and firmware versions as major/minor pairs, and a peripheral type. It is built
 * either from separate bytes or from a byte array whose length decides which parts are filled in.
 * SpectrometerType is derived from the board byte only, and ToArray gives back just the four
 * hardware bytes.
 */
using Obrinex.SGS.Common;
using Version = Obrinex.SGS.Common.Version;

namespace Obrinex.SGS.Benchtop.FinderSetup
{
    public class FinderVersion
    {
        public byte Board
        {
            get;
            private set;
        }

        public byte ReferenceWheel
        {
            get;
            private set;
        }

        public byte LightSource
        {
            get;
            private set;
        }

        public byte Casing
        {
            get;
            private set;
        }

        public Version ProtocolVersion
        {
            get;
            private set;
        }

        public Version FirmwareVersion
        {
            get;
            private set;
        }

        public FinderPeripheralType Peripheral
        {
            get;
            private set;
        }

        /// <summary>
        /// Sets the peripheral to None, since this overload has no byte for it.
        /// </summary>
        public FinderVersion(byte board, byte reference_wheel, byte light_source, byte housing, byte protocol_major, byte protocol_minor, byte firmware_major, byte firmware_minor)
        {
            this.Board = board;
            this.ReferenceWheel = reference_wheel;
            this.LightSource = light_source;
            this.Casing = housing;
            this.ProtocolVersion = new Version(protocol_major, protocol_minor);
            this.FirmwareVersion = new Version(firmware_major, firmware_minor);
            this.Peripheral = FinderPeripheralType.None;
        }


        /// <summary>
        /// Runs the eight-byte constructor first and then replaces its None peripheral with the
        /// given byte, cast without any range check.
        /// </summary>
        public FinderVersion(byte board, byte reference_wheel, byte light_source, byte housing, byte protocol_major, byte protocol_minor, byte firmware_major, byte firmware_minor, byte peripheral)
            : this(board,reference_wheel,light_source, housing, protocol_major, protocol_minor, firmware_major, firmware_minor)
        {
            this.Peripheral = (FinderPeripheralType)peripheral;
        }
        /// <summary>
        /// Every part is zero and the peripheral is None.
        /// </summary>
        public FinderVersion()
            : this(0, 0, 0, 0, 0, 0, 0, 0)
        {

        }


        /// <summary>
        /// Expected array layout: [0..3] board, reference wheel, light source, casing; [4],[5]
        /// protocol major/minor; [6],[7] firmware major/minor; [8] peripheral. A shorter array
        /// fills what it can and zeroes the versions. On the null, under-4 and under-8 paths
        /// Peripheral is never assigned and keeps the enum's default value.
        /// </summary>
        public FinderVersion(byte[] versions)
        {
            if (versions == null || versions.Length < 4)
            {
                this.Board = 0;
                this.ReferenceWheel = 0;
                this.LightSource = 0;
                this.Casing = 0;
                this.ProtocolVersion = new Version(0, 0);
                this.FirmwareVersion = new Version(0, 0);
                return;
            }

            this.Board = versions[0];
            this.ReferenceWheel = versions[1];
            this.LightSource = versions[2];
            this.Casing = versions[3];

            // An array of 4 to 7 bytes keeps the hardware bytes and sets both versions to 0.0. A
            // result of ToArray falls into this case.
            if (versions == null || versions.Length < 8)
            {
                this.ProtocolVersion = new Version(0, 0);
                this.FirmwareVersion = new Version(0, 0);
                return;
            }

            this.ProtocolVersion = new Version(versions[4], versions[5]);
            this.FirmwareVersion = new Version(versions[6], versions[7]);

            // An array of exactly 8 bytes has no peripheral byte, so the peripheral is set to
            // None.
            if (versions == null || versions.Length < 9)
            {
                this.Peripheral = FinderPeripheralType.None;
                return;
            }

            this.Peripheral = (FinderPeripheralType)versions[8];
        }

        /// <summary>
        /// Returns only the four hardware bytes. Passing the result back to the array constructor
        /// gives 0.0 versions.
        /// </summary>
        public byte[] ToArray()
        {
            return new[] { this.Board, this.ReferenceWheel, this.LightSource, this.Casing };
        }

        /// <summary>
        /// Board 0x07 maps to ES20 and any other board value maps to SGS, so Unknown is never
        /// returned.
        /// </summary>
        public SpectrometerType SpectrometerType
        {
            get
            {
                SpectrometerType spectrometerType = SpectrometerType.Unknown;

                if(this.Board == 0x07)
                {
                    spectrometerType = SpectrometerType.ES20;
                }
                else
                {
                    spectrometerType = SpectrometerType.SGS;
                }

                return spectrometerType;
            }
        }
    }


}
