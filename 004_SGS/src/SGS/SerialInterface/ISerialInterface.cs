namespace Obrinex.SGS.SerialInterface
{
    /// <summary>
    /// Byte channel to a device; all device protocols move their bytes through it.
    /// </summary>
    public interface ISerialInterface
    {
        /// <summary>
        /// RemoteSerialInterfaceClient ignores the serial, because the sharing side already holds
        /// the port open.
        /// </summary>
        void OpenBySerialNumber(string serial);

        void Close();

        void ResetDevice();

        void Purge();

        void SetLatency();

        void SetTimeouts();

        void SetTimeouts(int read_timeout, int write_timeout);

        uint Write(byte[] data);

        /// <summary>
        /// Returns the number of bytes placed in data. The remote client returns data.Length.
        /// </summary>
        uint Read(out byte[] data);

        uint Read(out byte[] data, uint size);

        byte[] ReadBlocking(uint len, int timeout, IdleTaskHandler idle_task = null);

        DriverType DriverType { get; }
    }
}
