using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLMEDEX
{
    /// <summary>
    /// Collects the frames an adapter sends and receives while Logging is on. Adapters add from
    /// their send and receive threads, so every access is locked.
    /// </summary>
    public class J1939Logger
    {
        private readonly List<J1939Log> log = new List<J1939Log>();
        private bool logging;

        /// <summary>
        /// Turning logging on starts a new log.
        /// </summary>
        public bool Logging
        {
            get { return logging; }
            set
            {
                lock (log)
                {
                    if (value && !logging)
                    {
                        log.Clear();
                    }
                    logging = value;
                }
            }
        }

        public void AddLog(J1939Msg msg, string direction)
        {
            lock (log)
            {
                log.Add(new J1939Log { Timestamp = DateTime.Now, Direction = direction, CANID = msg.CANID, Data = msg.Payload.ToArray() });
            }
        }

        public List<J1939Log> GetMessageLog()
        {
            lock (log)
            {
                return new List<J1939Log>(log);
            }
        }
    }

    /// <summary>
    /// One logged frame. The data bytes are copied when logged, because senders reuse their
    /// messages.
    /// </summary>
    public class J1939Log
    {
        public DateTime Timestamp { get; set; }
        public string Direction { get; set; }
        public uint CANID { get; set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// One line: time, direction, identifier and data bytes in hex.
        /// </summary>
        public override string ToString()
        {
            return $"{Timestamp:HH:mm:ss.fff} {Direction} {CANID:X8} {string.Join(" ", Data.Select(b => b.ToString("X2")))}";
        }
    }
}
