/*
 * Holds a selected category index plus one string key and one int for each of three categories.
 */
namespace RenlaBex;

internal sealed class FavoritesViewState
{
    internal int Category;
    internal string[] Keys = new[] { "", "", "" };
    internal int[] Tops = new int[3];
}
