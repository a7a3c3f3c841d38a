namespace Dravidor.GUI.Portable.Controls.Specialized
{
    /// <summary>A command of a category-based filter that applies to all its categories (such as "show all").</summary>
    public interface ICategoryBasedFilterCommand
    {
        string Name { get; }
        void Execute();
    }
}
