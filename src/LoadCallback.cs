namespace AFEngine
{
    /// <summary>
    /// Called with the loaded data, or null on failure, and the request's Param.
    /// </summary>
    public delegate void LoadCallback(object obj, object param);
}
