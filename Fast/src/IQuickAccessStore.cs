namespace Fast;

/// <summary>Where the quick-access launcher keeps its pinned and recent paths.</summary>
public interface IQuickAccessStore
{
    (List<string> Pinned, List<string> Recent) Load();

    void Save(IReadOnlyList<string> pinned, IReadOnlyList<string> recent);
}
