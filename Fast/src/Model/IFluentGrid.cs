namespace Fast.Model;

/// <summary>A grid that the <see cref="GridModelFluent"/> extensions can build: it holds a model and repaints.</summary>
public interface IFluentGrid<T> where T : class, IFluentGrid<T>
{
    GridModel Model { get; }

    void Refresh();
}
