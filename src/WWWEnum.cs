namespace AFEngine
{
    /// <summary>
    /// what a load hands to its callback
    /// </summary>
    public enum WWWEnum
    {
        TEXT,
        BYTES,
        TEXTURE,
        ASSETBUNDLE,
        MAIN_ASSET
    }
}
