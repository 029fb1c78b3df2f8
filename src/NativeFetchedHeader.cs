namespace ClearpostNative {
    /// <summary>
    /// Raw header bytes with their flag string. Flags starts as "" rather than null.
    /// </summary>
    internal sealed class NativeFetchedHeader {
        public byte[] Header;
        public string Flags = "";
    }
}
