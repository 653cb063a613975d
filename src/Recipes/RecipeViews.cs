// How the crafting list shows its recipes, in the order the view button cycles them.
namespace ZalraRia.Kindle.Recipes
{
    public enum RecipeView
    {
        List,
        Compact,
        Small,
        Medium,
        Large
    }

    public static class RecipeViews
    {
        private const int Count = 5;

        public static RecipeView Next(RecipeView view) => (RecipeView)(((int)view + 1) % Count);

        public static RecipeView Previous(RecipeView view) => (RecipeView)(((int)view + Count - 1) % Count);

        /// <summary>The tile views, where rows hide their labels.</summary>
        public static bool IsGrid(RecipeView view) =>
            view == RecipeView.Small || view == RecipeView.Medium || view == RecipeView.Large;
    }
}
