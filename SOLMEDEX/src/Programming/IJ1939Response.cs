namespace SOLMEDEX.Programming
{
    /// <summary>
    /// A reply from a device that fills its fields from one received frame.
    /// </summary>
    public interface IJ1939Response
    {
        void Parse(J1939Msg msg);
    }
}
