/// <summary>
/// Plain data for one client release: version code, version text, download URL, SHA-256, byte size
/// and notes.
/// </summary>
internal sealed class ClientRelease
{
    internal int VersionCode;
    internal string Version;
    internal string Url;
    internal string Sha256;
    internal int Bytes;
    internal string Notes;
}
