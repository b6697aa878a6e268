// STAND-IN: plays the analyzer's side of an ASTM E1381 serial line (a device, not rebuilt).
// It sends records as one ASTM message, ACKs the host's ENQ, checks the checksum of every frame
// it receives (frame number through ETX) and prints the records of each message it receives.
using System.IO.Ports;
using System.Text;

namespace ZalneVo.Stubs.Analyzer;

public class SerialAnalyzer : IDisposable
{
    public const char STX = '\x02', ETX = '\x03', EOT = '\x04', ENQ = '\x05', ACK = '\x06', NAK = '\x15';

    private readonly SerialPort _port;
    private readonly object _lock = new();
    private readonly StringBuilder _frame = new();
    private readonly List<string> _records = new();
    private TaskCompletionSource<char>? _reply;
    private bool _receiving;

    /// <summary>Every message received from the host, as its list of records.</summary>
    public List<List<string>> Messages { get; } = new();
    public int EnqReceived { get; private set; }
    public int EotReceived { get; private set; }
    public int NaksSent { get; private set; }
    /// <summary>How many of the next good frames are answered with NAK all the same.</summary>
    public int NakNext { get; set; }
    /// <summary>When false the host's ENQ gets no answer.</summary>
    public bool AnswerEnq { get; set; } = true;
    public event Action<List<string>>? MessageReceived;

    public SerialAnalyzer(string portName)
    {
        _port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One) { Encoding = Encoding.Latin1 };
        _port.DataReceived += (_, _) =>
        {
            try { OnData(_port.ReadExisting()); }
            catch (InvalidOperationException) { }
        };
        _port.Open();
    }

    /// <summary>Builds STX n text CR ETX c1 c2 CR LF; the checksum sums the bytes from n through ETX.</summary>
    public static string BuildFrame(int number, string text)
    {
        var body = $"{number}{text}\r{ETX}";
        var sum = Encoding.Latin1.GetBytes(body).Sum(b => b) % 256;
        return $"{STX}{body}{sum:X2}\r\n";
    }

    /// <summary>Sends the records as one message; false when the host refuses a step.</summary>
    public async Task<bool> SendMessageAsync(IEnumerable<string> records)
    {
        if (await ExchangeAsync(ENQ.ToString()) != ACK) return false;
        var number = 1;
        foreach (var record in records)
        {
            if (await ExchangeAsync(BuildFrame(number, record)) != ACK) return false;
            number = (number + 1) % 8;
        }
        Send(EOT.ToString());
        return true;
    }

    /// <summary>Writes raw text and returns the host's ACK, NAK or EOT ('\0' after 5 s).</summary>
    public async Task<char> ExchangeAsync(string text)
    {
        var reply = new TaskCompletionSource<char>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock) _reply = reply;
        Send(text);
        return await Task.WhenAny(reply.Task, Task.Delay(5000)) == reply.Task ? reply.Task.Result : '\0';
    }

    public void Send(string text) => _port.Write(text);

    /// <summary>Waits until the host has sent `count` messages.</summary>
    public async Task<List<string>?> WaitMessageAsync(int count = 1, int timeoutMs = 15000)
    {
        for (var waited = 0; waited < timeoutMs; waited += 50)
        {
            lock (_lock) if (Messages.Count >= count) return Messages[count - 1];
            await Task.Delay(50);
        }
        return null;
    }

    private void OnData(string data)
    {
        lock (_lock)
        {
            foreach (var c in data) OnChar(c);
        }
    }

    private void OnChar(char c)
    {
        if (!_receiving && _reply != null && c is ACK or NAK or EOT)
        {
            var reply = _reply;
            _reply = null;
            reply.TrySetResult(c);
            return;
        }
        if (c == ENQ)
        {
            EnqReceived++;
            _receiving = true;
            _records.Clear();
            if (AnswerEnq) Send(ACK.ToString());
            return;
        }
        if (c == EOT)
        {
            EotReceived++;
            _receiving = false;
            if (_records.Count == 0) return;
            var message = new List<string>(_records);
            Messages.Add(message);
            foreach (var record in message) Console.WriteLine(record);
            MessageReceived?.Invoke(message);
            return;
        }
        if (c == STX) _frame.Clear();
        _frame.Append(c);
        if (c != '\n' || _frame[0] != STX) return;

        var frame = _frame.ToString();
        _frame.Clear();
        var etx = frame.IndexOf(ETX);
        var sum = etx < 0 ? -1 : Encoding.Latin1.GetBytes(frame[1..(etx + 1)]).Sum(b => b) % 256;
        if (etx < 0 || frame.Length < etx + 3 || frame.Substring(etx + 1, 2) != sum.ToString("X2") || NakNext-- > 0)
        {
            NaksSent++;
            Send(NAK.ToString());
            return;
        }
        _records.Add(frame[2..etx].TrimEnd('\r'));
        Send(ACK.ToString());
    }

    public void Dispose()
    {
        if (_port.IsOpen) _port.Close();
        _port.Dispose();
    }
}
