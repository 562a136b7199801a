namespace CatPatchspace
{
    /// <summary>
    /// The upload body: the image's bytes in base64, whatever their format.
    /// </summary>
    internal sealed class ZaldetiaSprayUploadRequest
    {
        public string png_base64 = "";
    }

    /// <summary>
    /// The upload answer: the id the spray is downloaded by.
    /// </summary>
    internal sealed class ZaldetiaSprayUploadResponse
    {
        public string spray_id = "";
    }
}
