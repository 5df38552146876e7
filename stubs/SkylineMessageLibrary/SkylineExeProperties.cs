// Stand-in for NI's NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects.SkylineExeProperties,
// written from its callers in src/.
namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    /// <summary>
    /// The keys of a service group's properties that a Skyline executable reads.
    /// </summary>
    public enum SkylineExeProperties
    {
        /// <summary>
        /// The user account that the service runs under.
        /// </summary>
        Username,

        /// <summary>
        /// The DPAPI-encrypted password of that user account.
        /// </summary>
        DPAPIEncryptedPassword,
    }
}
