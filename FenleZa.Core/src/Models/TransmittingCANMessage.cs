/*
 * Extends a J1939 message with editable text fields and with derived flags for periodic sending,
 * the button label and whether the message may be edited.
 */
using FenleZa.Core.ViewModels;
using SOLMEDEX;
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Timers;
using System.Xml.Serialization;

namespace FenleZa.Core.Models
{
    [Serializable]
    public class TransmittingCANMessage : J1939Msg
    {
        /// <summary>
        /// Matches exactly eight hex digits and nothing else.
        /// </summary>
        private Regex rgx = new Regex(@"^([a-f]|\d|[A-F]){8}$");
        public TransmittingCANMessage()
        {
            SendingPeriodic = false;
        }

        public string CanData { get; set; }
        public int Count { get; set; }
        public uint? Period { get; set; }
        public string TextCANID { get; set; }
        /// <summary>
        /// TextCANID must not be null, since Regex.IsMatch throws on null; 0000ABCD is valid, ABC
        /// is not.
        /// </summary>
        public bool ValidCANID => rgx.IsMatch(TextCANID);
        public string Comment { get; set; }
        public string MappedFKey { get; set; }

        /// <summary>
        /// A Period of 100 with SendingPeriodic false gives Start, and with it true gives Stop; a
        /// null or zero Period gives Send.
        /// </summary>
        public string ButtonText => IsPeriodic ? SendingPeriodic ? "Stop" : "Start" : "Send";
        public bool IsPeriodic => Period != null && Period != 0u;

        public bool SendingPeriodic { get; set; }
        public bool CanEditOrDelete => !SendingPeriodic;

        /// <summary>
        /// XmlIgnore keeps the timer out of the serialized output.
        /// </summary>
        [XmlIgnore]
        public Timer PeriodicTimer { get; set; }
        public ObservableCollection<FKeyPair> FKeyMap { get; set; }
    }
}
