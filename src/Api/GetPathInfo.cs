/*
 * A path query request, with a result that holds separate file and directory flags.
 */
namespace Headend.Api;

public sealed class GetPathInfo
{
    public string Path { get; set; } = string.Empty;
}

public sealed class PathInfoResult
{
    public bool IsFile { get; set; }

    public bool IsDirectory { get; set; }
}
