// Stand-in for the maker's ScadaCommunicator library (not served here): sets a PLC device's value with one
// text message "<device> <name>=<value>" and waits for the PLC to answer the same text.
using System;
using System.Text;
using System.Threading.Tasks;

namespace ScadaCommunicator
{
    /// <summary>
    /// A device's address on the PLC: its address and the sub-address behind it
    /// </summary>
    public record CascadingDevice(int Address, int SubAddress)
    {
        public override string ToString() => $"{Address},{SubAddress}";
    }

    public class UpperCommunicator
    {
        readonly Action<byte[]> send;
        string expected;
        TaskCompletionSource<bool> answer;

        /// <param name="send">sends one message to the PLC</param>
        public UpperCommunicator(Action<byte[]> send) => this.send = send;

        public void SetProperty(CascadingDevice device, string name, object value, int timeout)
        {
            var text = $"{device} {name}={value}";
            var waiting = answer = new TaskCompletionSource<bool>();
            expected = text;
            send(Encoding.UTF8.GetBytes(text));
            if (!waiting.Task.Wait(timeout))
                throw new TimeoutException($"PLC未在{timeout}毫秒内应答：{text}");
        }

        /// <summary>
        /// Feeds in a message received from the PLC
        /// </summary>
        public void OnMessageReveived(byte[] data)
        {
            if (Encoding.UTF8.GetString(data) == expected)
                answer.TrySetResult(true);
        }
    }
}
