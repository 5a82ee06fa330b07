// Stands in for the SMS gateway (an outside service that can't be had here): it sends nothing and
// keeps each message it would have sent, with the log rows it was given, where a caller can see it.
using System.Collections.Generic;
using System.Data;

namespace Torvoza.Sms
{
    public static class SmsUtils
    {
        public static readonly List<KeyValuePair<string, string>> Sent = new List<KeyValuePair<string, string>>();

        public static readonly List<DataTable> Logs = new List<DataTable>();

        public static void SendMessage(string mobile, string message, DataTable log)
        {
            lock (Sent)
            {
                Sent.Add(new KeyValuePair<string, string>(mobile, message));
                Logs.Add(log);
            }
        }
    }
}
