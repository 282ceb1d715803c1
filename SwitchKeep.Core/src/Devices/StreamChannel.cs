using System.Text;

namespace SwitchKeep.Core.Devices;

/// <summary>
/// An open SSH shell or Telnet connection. A reader thread collects what the device sends, so a receive only
/// waits for the next text or the quiet spell; over Telnet it also answers the option negotiation and keeps
/// those bytes out of the text.
/// </summary>
internal sealed class StreamChannel : IShellChannel
{
    private const byte Iac = 255, Sb = 250, Se = 240, Will = 251, Wont = 252, Do = 253, Dont = 254, Echo = 1, SuppressGoAhead = 3;

    private readonly Stream _stream;
    private readonly IDisposable _owner;
    private readonly string _where;
    private readonly bool _telnet;
    private readonly StringBuilder _arrived = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly object _writeLock = new();
    private bool _ended;
    // Telnet parser: 0 text, 1 after IAC, 2 inside a subnegotiation, 3 IAC inside it, Will..Dont the option byte next.
    private int _state;

    public string? HostKeySha256 { get; }

    public StreamChannel(Stream stream, IDisposable owner, string where, string? hostKeySha256, bool telnet)
    {
        _stream = stream;
        _owner = owner;
        _where = where;
        _telnet = telnet;
        HostKeySha256 = hostKeySha256;
        new Thread(Pump) { IsBackground = true, Name = "Device reader " + where }.Start();
    }

    public Task SendAsync(string text, CancellationToken ct)
    {
        Write(Encoding.UTF8.GetBytes(text));
        return Task.CompletedTask;
    }

    public async Task<string> ReceiveAsync(TimeSpan idle, CancellationToken ct)
    {
        var text = new StringBuilder();
        while (true)
        {
            bool ended;
            lock (_arrived)
            {
                text.Append(_arrived);
                ended = _ended && _arrived.Length == 0;
                _arrived.Clear();
            }
            if (ended)
            {
                // What came before the end is handed out first; the next receive reports the closed connection.
                if (text.Length > 0)
                    return text.ToString();
                throw new DeviceException("The connection to " + _where + " was closed by the device.");
            }
            if (!await _signal.WaitAsync(idle, ct))
                return text.ToString();
        }
    }

    public ValueTask DisposeAsync()
    {
        _stream.Dispose();
        _owner.Dispose();
        return default;
    }

    private void Write(byte[] bytes)
    {
        try
        {
            lock (_writeLock)
            {
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }
        catch (Exception e)
        {
            throw new DeviceException("The connection to " + _where + " was closed while sending to the device.", e);
        }
    }

    private void Pump()
    {
        var buffer = new byte[16384];
        var chars = new char[16384];
        var decoder = Encoding.UTF8.GetDecoder();
        try
        {
            int n;
            while ((n = _stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var length = _telnet ? Negotiate(buffer, n) : n;
                var count = decoder.GetChars(buffer, 0, length, chars, 0);
                lock (_arrived)
                    _arrived.Append(chars, 0, count);
                _signal.Release();
            }
        }
        catch (Exception) { /* a broken or disposed connection ends the session like a closed one */ }
        lock (_arrived)
            _ended = true;
        _signal.Release();
    }

    /// <summary>
    /// Takes the Telnet commands out of <paramref name="buffer"/> and answers them: the device may echo and
    /// suppress go-ahead, nothing else is agreed to. Returns how many text bytes are left at its front.
    /// </summary>
    private int Negotiate(byte[] buffer, int count)
    {
        var kept = 0;
        for (var i = 0; i < count; i++)
        {
            var b = buffer[i];
            switch (_state)
            {
                case 0 when b == Iac: _state = 1; break;
                case 0: buffer[kept++] = b; break;
                case 1:
                    if (b == Iac)
                        buffer[kept++] = b;
                    _state = b is >= Will and <= Dont ? b : b == Sb ? 2 : 0;
                    break;
                case 2: _state = b == Iac ? 3 : 2; break;
                case 3: _state = b == Se ? 0 : 2; break;
                default:
                    if (_state == Will)
                        Write([Iac, b is Echo or SuppressGoAhead ? Do : Dont, b]);
                    else if (_state == Do)
                        Write([Iac, Wont, b]);
                    _state = 0;
                    break;
            }
        }
        return kept;
    }
}
