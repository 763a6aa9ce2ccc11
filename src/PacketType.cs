namespace CaldeDor.Trace
{
    /// <summary>
    /// The kind of a step, as the written transaction reports it.
    /// </summary>
    public enum PacketType
    {
        Httpc,
        Msg,
        Method,
        DBSql,
        Error
    }
}
