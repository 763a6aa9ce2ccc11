namespace CaldeDor.Trace.Emit
{
    /// <summary>
    /// The IL values of the two call forms a rewritten call site can have.
    /// </summary>
    public enum OpCodeValue : short
    {
        Call = 0x28,
        Callvirt = 0x6F
    }
}
