/*
 * The kinds of resource that the economy tells apart.
 */
namespace JalteRio.ChefKnight.Economy
{
    public enum ResourceType
    {
        Gold,
        Ingredient,
        SecondaryCurrency,
        Tickets,
        Feild
    }
}
