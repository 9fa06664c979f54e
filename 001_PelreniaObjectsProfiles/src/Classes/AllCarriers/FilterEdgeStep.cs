/*
 * An immutable value record holding a filter edge's LambdaK, height and width.
 */
namespace Pelrenia.Objects.AllCarriers
{
    public readonly record struct FilterEdgeStep(double LambdaK, double Height, double Width);
}
