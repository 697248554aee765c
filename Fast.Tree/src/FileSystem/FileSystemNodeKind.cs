/*
 * Lists the node kinds a file-system tree can hold, from sections to folders.
 */
namespace Fast.Tree.FileSystem;

public enum FileSystemNodeKind
{
    Section,
    ThisPc,
    Drive,
    Network,
    Folder,
}
