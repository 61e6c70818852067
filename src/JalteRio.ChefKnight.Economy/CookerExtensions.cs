/*
 * Asks RecipeExtensions whether the cooker's Input holds enough of one ingredient for its
 * CurrentRecipe, returning neededStacks.
 */
namespace JalteRio.ChefKnight.Economy
{
    public static class CookerExtensions
    {
        public static bool HasEnoughOfIngredient(this Cooker cooker, Resource ingredient, out ulong neededStacks)
        {
            return RecipeExtensions.HasEnoughOfIngredientForRecipe(cooker.CurrentRecipe, ingredient, cooker.Input, out neededStacks);
        }

    }
}
