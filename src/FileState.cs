namespace SourceControl
{
    /// <summary>
    /// State of a file under source control, as GetFileState reports it and the cache file stores it.
    /// </summary>
    public enum FileState
    {
        Unchecked = 0,
        CheckedOut = 1,
        Added = 2,
        Deleted = 3,
        Unmaped = 4
    }
}
