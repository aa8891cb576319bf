namespace QuaraLor
{
    internal enum AppMode { Audio, Video }

    internal enum ConflictChoice { Overwrite, Rename, Skip, Cancel }
}
