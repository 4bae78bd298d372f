namespace Fds.IFAPI
{
    /// <summary>
    /// Named by a `using static` directive in the older app; no member of it is read.
    /// </summary>
    public static class APIMobileAirplaneState
    {
    }
}
