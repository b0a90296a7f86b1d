namespace WelriLix.Services
{
    /// <summary>Connection state of a timing transport. Disconnected is the zero value.</summary>
    public enum SerialConnectionState
    {
        Disconnected,
        Connected,
        Reconnecting,
    }

    /// <summary>The link to the timing console: serial (<see cref="SerialPortService"/>) or TCP (<see cref="TcpTimingTransport"/>).</summary>
    public interface ITimingTransport : IDisposable
    {
        /// <summary>One CR-terminated frame, checksum already checked.</summary>
        event Action<byte[]>? DataReceived;
        /// <summary>Bytes as they arrive, before framing.</summary>
        event Action<byte[]>? RawDataReceived;
        event Action<byte[]>? DataSent;
        event Action<string>? Error;
        event Action<SerialConnectionState>? ConnectionStateChanged;
        bool IsOpen { get; }
        SerialConnectionState ConnectionState { get; }
        /// <summary>COM port or host:port.</summary>
        string EndpointName { get; }
        bool Open(string endpoint);
        void Close();
        void Write(byte[] data);
    }
}
