namespace FenleZa.Core.Models.TruckConfig
{
    public class RxCanMessage
    {
        /// <summary>
        /// The states a received-message row is coloured by.
        /// </summary>
        public enum RxCanState
        {
            Idle,
            Disabled,
            WaitingForResponse,
            ComparingData,
            SendingReply,
            SendingWrongResponse,
            UnexpectedResponse
        }
    }
}
